using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// A running deadlinercs on a repository of its own, for the tests of its routes.
    /// </summary>
    public sealed class RcsProcess : IDisposable
    {
        /// <summary>
        /// A unique folder per fixture keeps each running deadlinercs on its own repository and
        /// home.
        /// </summary>
        private readonly string m_root = Path.Combine( Path.GetTempPath(), "program-tests-rcs-" + Guid.NewGuid().ToString( "N" ) );
        private readonly Process m_process;
        private readonly HttpClient m_client = new HttpClient();

        public RcsProcess()
        {
            Directory.CreateDirectory( Path.Combine( m_root, "repository" ) );
            Directory.CreateDirectory( Path.Combine( m_root, "home" ) );
            // This deadline.ini points the program at the fixture's repository; DEADLINE_HOME
            // below makes the program read this home.
            File.WriteAllText( Path.Combine( m_root, "home", "deadline.ini" ), "NetworkRoot=" + Path.Combine( m_root, "repository" ) + "\n" );
            int port = TestEnvironment.FreePort();
            m_client.BaseAddress = new Uri( "http://127.0.0.1:" + port );

            // Output is redirected and drained below, so the child never blocks on a full pipe.
            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinercs" ), "-httpport " + port ) { RedirectStandardOutput = true };
            info.Environment["DEADLINE_HOME"] = Path.Combine( m_root, "home" );
            m_process = Process.Start( info );
            // The empty handler together with BeginOutputReadLine keeps reading the output and
            // discards it.
            m_process.OutputDataReceived += delegate { };
            m_process.BeginOutputReadLine();
            // Polls up to 300 times at 100 ms, about 30 seconds, until a route answers OK. A
            // server that never starts is not reported here; the later requests fail instead.
            for( int i = 0; i < 300 && Get( "/db/users/names" ).Status != HttpStatusCode.OK; i++ )
            {
                Thread.Sleep( 100 );
            }
        }

        public string Home => Path.Combine( m_root, "home" );

        public string Repository => Path.Combine( m_root, "repository" );

        public HttpClient Client => m_client;

        public (HttpStatusCode Status, string Body) Get( string path )
        {
            return Send( new HttpRequestMessage( HttpMethod.Get, path ) );
        }

        public (HttpStatusCode Status, string Body) Post( string path, string json )
        {
            return Send( new HttpRequestMessage( HttpMethod.Post, path ) { Content = new StringContent( json, Encoding.UTF8, "application/json" ) } );
        }

        /// <summary>
        /// A connection failure gives status 0 and a null body instead of throwing, which the
        /// startup poll relies on.
        /// </summary>
        public (HttpStatusCode Status, string Body) Send( HttpRequestMessage request )
        {
            try
            {
                HttpResponseMessage response = m_client.Send( request );
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
            catch( HttpRequestException )
            {
                return (0, null);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and the wait comes before deleting the
            // folder the process was using.
            m_process.Kill( true );
            m_process.WaitForExit();
            Directory.Delete( m_root, true );
        }
    }

    /// <summary>
    /// The legacy routes of workers, limit groups, users, statistics, environment and remote commands, over HTTP.
    /// </summary>
    public class LegacyRecordsRouteTests : IClassFixture<RcsProcess>
    {
        /// <summary>
        /// Routes answer a success with the JSON text true.
        /// </summary>
        private const string True = "true";

        private readonly RcsProcess m_rcs;

        /// <summary>
        /// xUnit hands every test in this class the same RcsProcess, so records persist across
        /// tests. Assertions on whole lists assume no other test here writes those records.
        /// </summary>
        public LegacyRecordsRouteTests( RcsProcess rcs )
        {
            m_rcs = rcs;
        }

        private void Ok( string expected, (HttpStatusCode Status, string Body) response )
        {
            Assert.Equal( (HttpStatusCode.OK, expected), response );
        }

        [Fact]
        public void WorkerRecordsAreSavedAndReadBack()
        {
            // Status is saved as a number and queried by name; a number outside the enum gets 400
            // below.
            Ok( True, m_rcs.Post( "/db/slaves/info/save", "[{\"Name\":\"w1\",\"Status\":2},{\"Name\":\"w2\",\"Status\":1}]" ) );
            Ok( True, m_rcs.Post( "/db/slaves/settings/save", "[{\"Name\":\"w1\",\"Pools\":[\"gpu\"]}]" ) );

            Ok( "1", m_rcs.Get( "/db/slaves/status?status=Rendering" ) );
            Assert.Contains( "\"Pools\":[\"gpu\"]", m_rcs.Post( "/db/slaves/settings", "[\"w1\"]" ).Body );
            Ok( True, m_rcs.Post( "/db/slaves/delete", "[\"w2\"]" ) );
            // The transactionID query value is echoed back in the reply; without it the field is
            // null, as the users test shows.
            Ok( "{\"Items\":[\"w1\"],\"TransactionID\":\"t\"}", m_rcs.Get( "/db/slaves/names?transactionID=t" ) );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Get( "/db/slaves/status?status=99" ).Status );
        }

        [Fact]
        public void LimitGroupStubsAreRefusedPastTheLimit()
        {
            Ok( True, m_rcs.Post( "/db/limitgroups/group/save", "{\"Name\":\"lic\",\"Limit\":1}" ) );

            Assert.Contains( "\"HolderName\":\"h1\"", m_rcs.Post( "/db/limitgroups/stub/checkout?holderName=h1&limitUse=1", "{\"Name\":\"lic\"}" ).Body );
            // h1 already holds the only unit, so h2's checkout gets 200 with an empty body rather
            // than an error.
            Ok( "", m_rcs.Post( "/db/limitgroups/stub/checkout?holderName=h2&limitUse=1", "{\"Name\":\"lic\"}" ) );
            Ok( True, m_rcs.Get( "/db/limitgroups/stub/return?limitName=lic&holderName=h1" ) );
            Assert.Contains( "\"HolderName\":\"h2\"", m_rcs.Post( "/db/limitgroups/stub/checkout?holderName=h2&limitUse=1", "{\"Name\":\"lic\"}" ).Body );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Get( "/db/limitgroups/groups/bytype?type=7" ).Status );
        }

        [Fact]
        public void UsersAreSavedListedAndDeleted()
        {
            Ok( True, m_rcs.Post( "/db/users/save", "[{\"Name\":\"ann\",\"WebServicePassword\":\"pw\"},{\"Name\":\"bob\"}]" ) );

            Ok( True, m_rcs.Get( "/db/users/exists/ann" ) );
            Ok( "false", m_rcs.Get( "/db/users/exists/zed" ) );
            // The saved password never appears in the listed user.
            Assert.DoesNotContain( "\"pw\"", m_rcs.Post( "/db/users/list", "[\"ann\"]" ).Body );
            Ok( True, m_rcs.Post( "/db/users/delete", "[\"bob\"]" ) );
            Ok( "{\"Items\":[\"ann\"],\"TransactionID\":null}", m_rcs.Get( "/db/users/names" ) );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/users/save", "not json" ).Status );
        }

        [Fact]
        public void JobStatisticsAreReadBackForATimeRange()
        {
            // Only j1 falls inside the one-day range queried below; j2 lies four days later.
            Ok( True, m_rcs.Post( "/db/statistics/job/save", "{\"JobID\":\"j1\",\"EntryTime\":\"2026-01-01T10:00:00\",\"Frames\":10}" ) );
            Ok( True, m_rcs.Post( "/db/statistics/job/save", "{\"JobID\":\"j2\",\"EntryTime\":\"2026-01-05T10:00:00\"}" ) );

            string range = m_rcs.Post( "/db/statistics/job", "{\"StartDate\":\"2026-01-01T00:00:00\",\"EndDate\":\"2026-01-02T00:00:00\"}" ).Body;
            Assert.Contains( "\"JobID\":\"j1\"", range );
            Assert.Contains( "\"Frames\":10", range );
            Assert.DoesNotContain( "j2", range );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/statistics/job", "[1]" ).Status );
        }

        [Fact]
        public void EnvironmentIsSavedAndReadBack()
        {
            Ok( True, m_rcs.Post( "/db/environment/applicationnames/save", "[\"maya\"]" ) );
            Ok( True, m_rcs.Post( "/db/environment/save", "{\"Data\":\"QT0x\"}" ) );

            Ok( "[\"maya\"]", m_rcs.Get( "/db/environment/applicationnames/get" ) );
            Ok( "\"QT0x\"", m_rcs.Get( "/db/environment/environment" ) );
            Ok( "\"\"", m_rcs.Get( "/db/environment/environment2" ) );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/environment/applicationnames/save", "{\"Name\":3}" ).Status );
        }

        [Fact]
        public void RemoteCommandIsTakenOnceByItsWorkerUntilItExpires()
        {
            // A command whose expiry has passed is never handed out. The live one goes to its own
            // worker once, and after that the worker gets an empty body.
            Ok( True, m_rcs.Post( "/db/command/submit", "{\"SlaveName\":\"w1\",\"Command\":\"old\",\"ExpireTime\":\"2020-01-01T00:00:00\"}" ) );
            Ok( True, m_rcs.Post( "/db/command/submit", "{\"SlaveName\":\"w1\",\"Command\":\"restart\"}" ) );

            Ok( "", m_rcs.Post( "/db/command/get", "{\"SlaveName\":\"w2\"}" ) );
            Ok( "\"restart\"", m_rcs.Post( "/db/command/get", "{\"SlaveName\":\"w1\"}" ) );
            Ok( "", m_rcs.Post( "/db/command/get", "{\"SlaveName\":\"w1\"}" ) );
            Ok( True, m_rcs.Get( "/db/command/cleanup" ) );
            Assert.Equal( HttpStatusCode.BadRequest, m_rcs.Post( "/db/command/submit", "{" ).Status );
        }
    }
}
