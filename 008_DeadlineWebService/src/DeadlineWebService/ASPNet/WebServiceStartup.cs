using Deadline.ASPNet.CommonMiddleware;
using DeadlineWebService.Middleware;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DeadlineWebService.ASPNet
{
    public class WebServiceStartup
    {
        /// <summary>
        /// The scheme behind the controllers' [Authorize]: HTTP Basic with the users' web service passwords.
        /// </summary>
        public const string AuthenticationScheme = "BasicAuthentication";

        public WebServiceStartup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddAuthentication(AuthenticationScheme)
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(AuthenticationScheme, null);
            services.AddAuthorization();
            services.AddControllers();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app)
        {
            app.UseDeadlineCounters();
            app.UseDeadlineAPICallLogger();

            // Clients that the network filters refuse get no further than this.
            app.UseDeadlineWebServiceSecurityMiddleware();
            app.UseFormToJsonRequestConversionMiddlewareMiddleware();

            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(builder =>
            {
                builder.MapControllers();
            });
        }
    }
}
