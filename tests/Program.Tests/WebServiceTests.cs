using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

using Deadline.Applications;
using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.LimitGroups;
using Deadline.Pulses;
using Deadline.Slaves;
using Deadline.Users;
using Deadline.WebService;
using FranticX.Net;
using Newtonsoft.Json.Linq;

using Xunit;

namespace Program.Tests
{
    public class WebServiceTests : TestEnvironment
    {
        private readonly HttpClient m_client = new HttpClient();
        private Process m_service;
        private int m_port;

        public WebServiceTests()
        {
            UseRepository();
        }

        private HttpResponseMessage m_response;

        /// <summary>
        /// Sends the request (as the user, "name:password", when given) and checks its status; gives the body.
        /// </summary>
        private string Expect( HttpStatusCode status, string path, string user = null, string method = "GET" )
        {
            HttpRequestMessage request = new HttpRequestMessage( new HttpMethod( method ), "http://127.0.0.1:" + m_port + path );
            if( user != null )
            {
                // Basic authentication sends "name:password" as UTF-8, Base64-encoded.
                request.Headers.Authorization = new AuthenticationHeaderValue( "Basic", Convert.ToBase64String( Encoding.UTF8.GetBytes( user ) ) );
            }
            // The response is kept so a test can read its headers after Expect returns.
            m_response = m_client.Send( request );
            Assert.Equal( status, m_response.StatusCode );
            return m_response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Starts bin/deadlinewebservice on a free port and waits until it answers.
        /// </summary>
        private void StartWebService()
        {
            m_port = FreePort();
            m_service = Process.Start( new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinewebservice" ), "-httpport " + m_port ) { RedirectStandardOutput = true } );
            // Polls every 200 ms, up to 20 seconds, until the port is taken. If it never opens the
            // loop just ends, and the first request fails instead.
            for( int i = 0; i < 100 && !SocketUtils.IsSocketInUse( m_port ); i++ )
            {
                Thread.Sleep( 200 );
            }
        }

        [Fact]
        public void ServesScriptsAndApiAndStopsOnSigterm()
        {
            string scripts = Path.Combine( RepositoryFolder, "scripts", "WebService" );
            Directory.CreateDirectory( scripts );
            // The script returns body, status and a "Name=Value" header as a list; the asserts
            // below check each of the three.
            File.WriteAllText( Path.Combine( scripts, "hello.py" ), "def __main__(ctx, query):\n    return ['hi ' + query['name'], '201', 'X-A=1']\n" );
            // A script with no __main__ gives 500, not 404.
            File.WriteAllText( Path.Combine( scripts, "nomain.py" ), "x = 1\n" );
            StartWebService();

            Assert.StartsWith( "Deadline Web Service ", Expect( HttpStatusCode.OK, "/" ) );
            Assert.Equal( "hi x", Expect( (HttpStatusCode)201, "/hello?name=x" ) );
            Assert.Equal( "1", m_response.Headers.GetValues( "X-A" ).Single() );
            Expect( HttpStatusCode.InternalServerError, "/nomain" );
            Assert.Equal( "Script not found: nosuch", Expect( HttpStatusCode.NotFound, "/nosuch" ) );
            Assert.Equal( "Not a valid api method", Expect( HttpStatusCode.NotFound, "/api/nosuch" ) );
            // The Slaves resource has no PUT, so this gives 405.
            Expect( HttpStatusCode.MethodNotAllowed, "/api/Slaves", null, "PUT" );
            Assert.Equal( "[]", Expect( HttpStatusCode.OK, "/api/jobs" ) );
            // A JSON body posted as a form, as curl -d sends it, keeps its values whole.
            string job = "{'JobInfo':{'Plugin':'CommandLine','Frames':'1','Name':'a&b=c+d'},'PluginInfo':{'Executable':'/bin/true'}}";
            Assert.Equal( HttpStatusCode.OK, m_client.PostAsync( "http://127.0.0.1:" + m_port + "/api/jobs", new StringContent( job, Encoding.UTF8, "application/x-www-form-urlencoded" ) ).Result.StatusCode );
            Assert.Equal( "a&b=c+d", (string)JArray.Parse( Expect( HttpStatusCode.OK, "/api/jobs" ) ).Single()["Name"] );

            // SIGTERM alone must stop the service within 30 seconds; Dispose kills it only when a
            // test ends early.
            Process.Start( "kill", "-TERM " + m_service.Id ).WaitForExit();
            Assert.True( m_service.WaitForExit( 30000 ) );
        }

        [Fact]
        public void AuthenticatesUsersWhenTheSettingsRequireIt()
        {
            using( DataController data = new DataController( new RepositoryConnectionSettings( ConnectionType.MappedDrive, RepositoryFolder ) ) )
            {
                data.UserStorage.SaveUser( new UserInfo { Name = "ann", WebServicePassword = "secret" } );
                data.UserStorage.SaveUser( new UserInfo { Name = "bob" } );
                // Authentication is required from the start; bob has no password.
                data.SettingsStorage.SaveNetworkSettings( new DeadlineNetworkSettings { WebServiceRequireAuthentication = true } );
                StartWebService();

                Expect( HttpStatusCode.Unauthorized, "/" );
                Expect( HttpStatusCode.Unauthorized, "/", "ann:wrong" );
                Expect( HttpStatusCode.Unauthorized, "/", "nobody:x" );
                // An empty password is refused while WebServiceAllowEmptyPasswords is off.
                Expect( HttpStatusCode.Unauthorized, "/", "bob:" );
                Expect( HttpStatusCode.OK, "/", "ann:secret" );
                // Settings saved while the service runs take effect on the next request, without a
                // restart.
                data.SettingsStorage.SaveNetworkSettings( new DeadlineNetworkSettings { WebServiceRequireAuthentication = true, WebServiceAllowEmptyPasswords = true } );
                Expect( HttpStatusCode.OK, "/", "bob:" );
                // Empty passwords are allowed only for users who have none; ann's still needs
                // hers.
                Expect( HttpStatusCode.Unauthorized, "/", "ann:" );
            }
        }

        [Fact]
        public void ApiResourcesGiveTheirRecordsAndSubmitAndDeleteJobs()
        {
            // The resources are called in this process, not over HTTP, and use the data controller
            // of this connected base instance.
            DeadlineApplicationManager.CreateBaseInstance( DeadlineApplication.WebService ).Connect();
            DataController data = DeadlineApplicationManager.GetDataController();
            data.SlaveStorage.SaveSlaveInfo( new SlaveInfo { Name = "w1" } );
            data.PulseStorage.SavePulseSettings( new PulseSettings { Name = "p1" } );
            data.BalancerStorage.SaveBalancerSettings( new BalancerSettings { Name = "b1" } );
            data.LimitGroupStorage.SaveLimitGroup( new LimitGroup { Name = "l1" } );
            data.UserStorage.SaveUser( new UserInfo { Name = "u1" } );
            HttpStatusCode status;

            // The lowercase "plugin" key is accepted, and Priority may be a JSON number rather
            // than a string.
            string reply = new Jobs().Post( "{'JobInfo':{'plugin':'CommandLine','Frames':'1-3','Priority':60},'PluginInfo':{'Executable':'/bin/true'}}", out status );
            Assert.Equal( HttpStatusCode.OK, status );
            string id = (string)JObject.Parse( reply )["JobID"];
            Assert.Equal( 60, data.JobStorage.GetJob( id ).Priority );
            Assert.Equal( "The job info file does not give the Frames.", new Jobs().Post( "{'JobInfo':{'Plugin':'CommandLine'},'PluginInfo':{}}", out status ) );
            Assert.Equal( HttpStatusCode.BadRequest, status );
            // JSON that does not parse is a 400, not an exception.
            new Jobs().Post( "{", out status );
            Assert.Equal( HttpStatusCode.BadRequest, status );

            NameValueCollection job = new NameValueCollection { { "JobID", id } };
            Assert.Equal( id, (string)JArray.Parse( new Jobs().Get( job, out status ) ).Single()["ID"] );
            Assert.Equal( 3, JArray.Parse( new Tasks().Get( job, out status ) ).Count );
            Assert.Equal( "JobID is missing.", new Tasks().Get( new NameValueCollection(), out status ) );
            Assert.Equal( HttpStatusCode.BadRequest, status );
            Assert.Contains( "\"w1\"", new Slaves().Get( new NameValueCollection(), out status ) );
            Assert.Empty( JArray.Parse( new Slaves().Get( new NameValueCollection { { "Name", "w2" } }, out status ) ) );
            Assert.Contains( "\"p1\"", new Deadline.WebService.Pulse().Get( new NameValueCollection(), out status ) );
            Assert.Contains( "\"b1\"", new Deadline.WebService.Balancer().Get( new NameValueCollection(), out status ) );
            Assert.Contains( "\"l1\"", new LimitGroups().Get( new NameValueCollection(), out status ) );
            Assert.Contains( "\"u1\"", new Users().Get( new NameValueCollection { { "Name", "u1" } }, out status ) );

            Assert.Equal( "true", new Jobs().Delete( job, out status ) );
            Assert.Null( data.JobStorage.GetJob( id ) );
            // Deleting a job that is already gone is a 400 naming the ID.
            Assert.Equal( "No job has the ID " + id + ".", new Jobs().Delete( job, out status ) );
            Assert.Equal( HttpStatusCode.BadRequest, status );
        }

        public override void Dispose()
        {
            // Covers tests that fail before the service is stopped, so no service outlives its
            // test.
            if( m_service != null && !m_service.HasExited )
            {
                m_service.Kill();
                m_service.WaitForExit();
            }
            base.Dispose();
        }
    }
}
