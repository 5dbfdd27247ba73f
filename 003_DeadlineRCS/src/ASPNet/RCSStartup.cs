using System;
using System.Linq;
using System.Reflection;
using Deadline.ASPNet.CommonMiddleware;
using DeadlineRCS.Formatters;
using DeadlineRCS.Middleware;
using FranticX.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;

namespace DeadlineRCS.ASPNet
{
    public class RCSStartup
    {
        public static bool IsInTest { get; set; } = false;
        /// <summary>
        /// Both values are read once per startup instance, so ConfigureServices and Configure agree
        /// on whether compression is on.
        /// </summary>
        bool isNetworkCompressionEnabledServer = Deadline.Configuration.DeadlineConfig.IsNetworkCompressionEnabledServer();
        string networkCompressionProvider = Deadline.Configuration.DeadlineConfig.GetNetworkCompressionProvider();
        public RCSStartup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get;  }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            if (isNetworkCompressionEnabledServer)
            {
                services.AddResponseCompression(options =>
                {
                    options.EnableForHttps = true; // Enable compression for HTTPS
                    // Only an exact, case-sensitive "gzip" selects gzip; every other value,
                    // including "br", falls through to Brotli.
                    if (networkCompressionProvider.CompareTo("gzip") == 0)
                    {
                        options.Providers.Add<GzipCompressionProvider>();
                    }
                    else
                    {
                        options.Providers.Add<BrotliCompressionProvider>();
                        // Brotli is still added for unrecognised names, so this only decides
                        // whether to log a warning. A null provider name would throw here or
                        // above.
                        if (networkCompressionProvider.CompareTo("br") != 0)
                        {
                            Trace2.LogMessage($"Network compression provider : {networkCompressionProvider} is not recognised.\n Defaulting to Brotli (br) compression provider for response compression", TraceLogLevel.Warning);
                        }
                    }
                });
                Trace2.LogMessage($"The RCS is capable of sending responses compressed with :{networkCompressionProvider}", TraceLogLevel.Info);
            }
            IMvcBuilder mvcBuilder = services.AddControllers(options => {
                // This flag is to indicate that the input body can be empty.
                // Without this everytime a body is missed in a request,
                // the model validation would fail and we can't differentiate that from a validation error
                // This introduces a scenario where invalid input can be sent to the server and it will process it
                options.AllowEmptyInputInBodyModelBinding = true;

                // The default formatters are removed so that only the Deadline formatters handle
                // request and response bodies.
                options.OutputFormatters.Clear();
                options.OutputFormatters.Add(new DeadlineOutputFormatter());

                options.InputFormatters.Clear();
                options.InputFormatters.Add(new DeadlineInputFormatter());
            });
            // IsInTest must be set before ConfigureServices runs; setting it later does not add
            // the test controllers.
            if (IsInTest)
            {
                mvcBuilder.AddApplicationPart(Assembly.Load(new AssemblyName("DeadlineIntegrationTests")));
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseHttpsRedirection();

            app.UseDeadlineCounters();
            app.UseDeadlineClientVersionValidationMiddleware();

            // Response compression is only registered in ConfigureServices when this flag is set,
            // so the middleware must be guarded by the same field or it would run without its
            // services.
            if (this.isNetworkCompressionEnabledServer)
                app.UseResponseCompression();

            app.UseDeadlineAPICallLogger();

            app.UseDeadlineCleanPathMiddleware();

            // Routing runs after path cleaning, so endpoints are matched on the cleaned path, and
            // before security and idempotency, which follow the route match.
            app.UseRouting();

            app.UseDeadlineSecurity();

            app.UseIdempotencyMiddleware();

            app.UseEndpoints(builder =>
            {
                builder.MapControllers();
            });
        }
    }
}
