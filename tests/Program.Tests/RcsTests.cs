using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;

using Deadline.Configuration;
using Deadline.GenericIdempotency;
using Deadline.ProxyServer;
using Deadline.RemoteCommands;
using Deadline.StorageDB.MongoDB;
using DeadlineCommand;
using DeadlineRCS.Middleware;
using FranticX;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

using Xunit;

namespace Program.Tests
{
    public partial class RcsTests : TestEnvironment
    {
        /// <summary>
        /// Accepts any server certificate, so the self-signed one from StartTlsRcs works.
        /// </summary>
        private readonly HttpClient m_client = new HttpClient( new HttpClientHandler { ServerCertificateCustomValidationCallback = ( m, c, ch, e ) => true } );
        private string m_scheme = "http";
        private Process m_rcs;
        private int m_port;

        /// <summary>
        /// Starts bin/deadlinercs on a free port and waits until it answers the handshake.
        /// </summary>
        private void StartRcs( params string[] args )
        {
            // A new port on each start, so a restarted RCS never meets the previous one's
            // listener.
            m_port = FreePort();
            // Standard output is redirected so StopRcs and the tests can read what the RCS
            // printed.
            ProcessStartInfo info = new ProcessStartInfo( System.IO.Path.Combine( AppContext.BaseDirectory, "deadlinercs" ) ) { RedirectStandardOutput = true, RedirectStandardInput = true };
            info.ArgumentList.Add( m_scheme == "https" ? "-tlsport" : "-httpport" );
            info.ArgumentList.Add( m_port.ToString() );
            args.ToList().ForEach( info.ArgumentList.Add );
            m_rcs = Process.Start( info );
            // Polls for up to 100 × 200 ms, about 20 s. It never fails by itself: with no
            // repository the handshake never answers, and the caller asserts on that.
            for( int i = 0; i < 100 && Send( HttpMethod.Get, "/control/handshake" ).Status != HttpStatusCode.OK; i++ )
            {
                Thread.Sleep( 200 );
            }
        }

        /// <summary>
        /// Returns status 0 and a null body when nothing answers, so callers can poll or assert
        /// that the RCS is unreachable.
        /// </summary>
        private (HttpStatusCode Status, string Body) Send( HttpMethod method, string path, string json = null, string header = null, string value = null )
        {
            HttpRequestMessage request = new HttpRequestMessage( method, m_scheme + "://127.0.0.1:" + m_port + path );
            request.Headers.ConnectionClose = true;
            if( json != null )
            {
                request.Content = new StringContent( json, Encoding.UTF8, "application/json" );
            }
            if( header != null )
            {
                // Values such as "c1:x" do not parse as a typed Authorization header, so headers
                // are added unvalidated.
                request.Headers.TryAddWithoutValidation( header, value );
            }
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

        private JObject Post( string path, string json )
        {
            var reply = Send( HttpMethod.Post, path, json );
            // Every Post expects 200; use Send to test refusals.
            Assert.Equal( HttpStatusCode.OK, reply.Status );
            return JObject.Parse( reply.Body );
        }

        private string StopRcs()
        {
            // SIGTERM lets the RCS run its shutdown, unlike Process.Kill, which ends it at once on
            // Unix. The test fails if it is still running after 30 s.
            Process.Start( "kill", "-TERM " + m_rcs.Id ).WaitForExit();
            Assert.True( m_rcs.WaitForExit( 30000 ) );
            return m_rcs.StandardOutput.ReadToEnd();
        }

        public override void Dispose()
        {
            // Ends an RCS left running by a failed assertion before the base cleanup runs.
            if( m_rcs != null && !m_rcs.HasExited )
            {
                m_rcs.Kill();
                m_rcs.WaitForExit();
            }
            base.Dispose();
        }

        private string SubmitJob( string name, string frames )
        {
            WorkFile( "job.txt", "Plugin=CommandLine", "Frames=" + frames, "Name=" + name );
            WorkFile( "plugin.txt", "Executable=/bin/echo" );
            var result = Capture( () => DeadlineCommandApp.Run( new[] { "job.txt", "plugin.txt" } ) );
            return result.Output.Split( '\n' ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 ).Trim();
        }

        [Fact]
        public void ServesHandshakeVersionAndLandingRecordsItselfAndStopsOnShutdownRequest()
        {
            UseRepository();
            StartRcs();

            // A doubled leading slash still reaches the handshake route.
            Assert.Equal( "{\"result\":true}", Send( HttpMethod.Get, "//control/handshake" ).Body );
            Assert.StartsWith( "Deadline RCS ", (string)JObject.Parse( Send( HttpMethod.Get, "/rcs/v1/version", header: VersionApi.ClientRcsHttpHeader, value: "1" ).Body )["RCSVersionString"] );
            Assert.Equal( RepositoryFolder, (string)JObject.Parse( Send( HttpMethod.Get, "/" ).Body )["Repository"] );
            // A client naming a newer RCS API version is refused with 400 and ErrorType "version".
            var tooNew = Send( HttpMethod.Get, "/rcs/v1/version", header: VersionApi.ClientRcsHttpHeader, value: "99" );
            Assert.Equal( HttpStatusCode.BadRequest, tooNew.Status );
            Assert.Equal( "version", (string)JObject.Parse( tooNew.Body )["ErrorType"] );
            // A second RCS on the same machine refuses to start while this one runs.
            Assert.Contains( "Another RCS is running", RunProgram( "deadlinercs" ).Output );
            Thread.Sleep( 1000 );
            Assert.Equal( ProxyServerStatus.Started, OpenRepository().ProxyServerStorage.GetProxyServerInfo( Environment2.CleanMachineName ).ProxyServerStatus );
            // The stored record carries the port this RCS was started on.
            Assert.Equal( m_port, OpenRepository().ProxyServerStorage.GetProxyServerSettings( Environment2.CleanMachineName ).Port );

            // Shuts down through the remote-command port instead of a signal. The RCS must exit
            // with 0 and leave its record Stopping.
            Assert.True( RemoteCommandUtils.SendLocalCommandToApplication( DeadlineConfig.GetRemoteConnectionServerListeningPort(), RemoteCommandType.RCS_ShutdownRequest, out var messages, out _ ) );
            Assert.True( m_rcs.WaitForExit( 30000 ) );
            Assert.Equal( 0, m_rcs.ExitCode );
            Assert.Contains( "Connected to \"" + RepositoryFolder + "\"", m_rcs.StandardOutput.ReadToEnd() );
            Assert.Equal( ProxyServerStatus.Stopping, OpenRepository().ProxyServerStorage.GetProxyServerInfo( Environment2.CleanMachineName ).ProxyServerStatus );
        }

        [Fact]
        public void IncognitoWritesNoRecordAndWithoutRepositoryItRetries()
        {
            // With no repository set, the RCS keeps retrying and never answers HTTP, so StartRcs
            // waits the full 20 s.
            StartRcs( "-incognito" );
            Assert.Equal( (HttpStatusCode)0, Send( HttpMethod.Get, "/control/handshake" ).Status );
            Assert.Contains( "No repository is set", StopRcs() );

            UseRepository();
            StartRcs( "-incognito" );
            Assert.Equal( HttpStatusCode.OK, Send( HttpMethod.Get, "/control/handshake" ).Status );
            StopRcs();
            // In incognito mode no proxy record is written, so the stored host name stays empty.
            Assert.Equal( "", OpenRepository().ProxyServerStorage.GetProxyServerInfo( Environment2.CleanMachineName ).HostName );
        }

        [Fact]
        public void UpdateSendsEverythingFirstThenWhatChanged()
        {
            UseRepository();
            SubmitJob( "First", "1" );
            SubmitJob( "Second", "1" );
            OpenRepository().LimitGroupStorage.SaveLimitGroup( new Deadline.LimitGroups.LimitGroup { Name = "licence", Limit = 2 } );
            StartRcs();

            // Without a SessionID, update sends all jobs, limit groups and network settings. The
            // returned SessionID is passed back to get only what changed.
            JObject first = Post( "/rcs/v1/update", "{}" );
            string third = SubmitJob( "Third", "1" );
            JObject next = Post( "/rcs/v1/update", "{\"SessionID\":\"" + first["SessionID"] + "\"}" );

            Assert.Equal( new[] { "First", "Second" }, first["Jobs"].Select( j => (string)j["Name"] ).OrderBy( n => n ) );
            Assert.NotNull( first["NetworkSettings"] as JObject );
            Assert.Equal( "licence", (string)first["LimitGroups"].Single()["Name"] );
            // Nothing changed in limit groups, and network settings are absent, since the first
            // call.
            Assert.Empty( next["LimitGroups"] );
            Assert.Equal( third, (string)next["Jobs"].Single()["ID"] );
            Assert.Null( next["NetworkSettings"] as JObject );
            // A request with no body is refused with 400.
            Assert.Equal( HttpStatusCode.BadRequest, Send( HttpMethod.Post, "/rcs/v1/update" ).Status );
            StopRcs();
        }

        [Fact]
        public void ServerDataIsPutDescribedAndDeleted()
        {
            UseRepository();
            StartRcs();

            Post( "/rcs/v1/putServerData", "{\"ServerData\":[{\"ServerDataId\":\"a\",\"Data\":\"one\"},{\"ServerDataId\":\"b\",\"Data\":\"two\"}]}" );
            Assert.Equal( 2, Post( "/rcs/v1/describeServerData", "{}" )["ServerData"].Count() );
            // Only "a" existed, so deleting "a" and "c" counts 1.
            Assert.Equal( 1, (int)Post( "/rcs/v1/deleteServerData", "{\"ServerDataIds\":[\"a\",\"c\"]}" )["DeletedCount"] );
            Assert.Equal( "two", (string)Post( "/rcs/v1/describeServerData", "{\"ServerDataIds\":[\"a\",\"b\"]}" )["ServerData"].Single()["Data"] );
            Assert.Equal( HttpStatusCode.BadRequest, Send( HttpMethod.Post, "/rcs/v1/putServerData", "{\"ServerData\":[{\"Data\":\"no id\"}]}" ).Status );
            Assert.Equal( HttpStatusCode.BadRequest, Send( HttpMethod.Post, "/rcs/v1/describeServerData", "{not json" ).Status );
            StopRcs();
        }

        [Fact]
        public void ResubmitMakesANewJobOfTheNewFrames()
        {
            UseRepository();
            string job = SubmitJob( "Two tasks", "1-2" );
            StartRcs();

            // Resubmitting 1-5 with chunk size 1 makes a new job of five one-frame tasks. The
            // original job keeps its two tasks.
            string copy = (string)Post( "/jobs/" + job + "/resubmit", "{\"frameList\":\"1-5\",\"chunkSize\":1}" )["result"];
            var invalid = Send( HttpMethod.Post, "/jobs/" + job + "/resubmit", "{\"frameList\":\"\"}" );
            StopRcs();

            var jobs = OpenRepository().JobStorage;
            Assert.Equal( "Two tasks", jobs.GetJob( copy ).Name );
            Assert.Equal( new[] { "1", "2", "3", "4", "5" }, jobs.GetJobTasks( copy ).Select( t => t.Frames ) );
            Assert.Equal( 2, jobs.GetJobTasks( job ).Length );
            Assert.Equal( HttpStatusCode.BadRequest, invalid.Status );
            Assert.Contains( "frameList", invalid.Body );
        }

        [Fact]
        public void NetworkFiltersThatLeaveTheClientOutRefuseIt()
        {
            UseRepository();
            var settings = new MongoGenericStorage<DeadlineNetworkSettings>( OpenRepository().DeadlineMongoDB, "NetworkSettings" );
            DeadlineNetworkSettings filtered = new DeadlineNetworkSettings { NetworkFilters = new DeadlineNetworkFilters( true ) };
            filtered.NetworkFilters.Whitelist.CIDRs.Add( "10.0.0.0/8" );
            settings.Save( "network", filtered );
            StartRcs();

            Assert.Equal( HttpStatusCode.Forbidden, Send( HttpMethod.Get, "/rcs/v1/version" ).Status );
            StopRcs();
            // A dual-stack listener may report an IPv4 client as ::ffff:127.0.0.1. The filter must
            // still match it against the plain IPv4 entry.
            Assert.True( new DeadlineNetworkFilters( true ) { Whitelist = { CIDRs = { "127.0.0.1" } } }.Test( "::ffff:127.0.0.1" ) );
        }

        [Fact]
        public void IdempotentRequestIsServedOnceAndReplayed()
        {
            UseRepository();
            // The new state object is not kept; the handler below reaches it through
            // IdempotentRequestState.Instance.
            new IdempotentRequestState( new MongoGenericStorage<IdempotentResponseDocument>( OpenRepository().DeadlineMongoDB, null ) );
            int served = 0;
            IdempotencyMiddleware middleware = new IdempotencyMiddleware( async context =>
            {
                served++;
                await IdempotentRequestState.Instance.CacheIdempotentResponseAsync( context, new { served }, false );
            } );
            Func<string, (int, string)> send = body =>
            {
                DefaultHttpContext context = new DefaultHttpContext();
                // The endpoint carries the opt-in attribute and a controller descriptor, as a
                // routed RCS action would.
                context.SetEndpoint( new Endpoint( null, new EndpointMetadataCollection( new IdempotencyOptInAttribute(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor { ControllerTypeInfo = typeof( DeadlineRCS.Controllers.ControlController ).GetTypeInfo() } ), "test" ) );
                context.Request.Method = "POST";
                // Every request uses the same idempotency key, so only the body differs between
                // them.
                context.Request.Headers[IdempotencyUtils.IdempotencyKeyHeader] = "key";
                context.Request.Body = new System.IO.MemoryStream( Encoding.UTF8.GetBytes( body ) );
                context.Response.Body = new System.IO.MemoryStream();
                middleware.Invoke( context ).Wait();
                return (context.Response.StatusCode, Encoding.UTF8.GetString( ( (System.IO.MemoryStream)context.Response.Body ).ToArray() ));
            };

            send( "{}" );
            // The second call with the same key and body is replayed from the cache: the body
            // still says served 1.
            Assert.Equal( (200, "{\"served\":1}"), send( "{}" ) );
            // The same key with a different body is refused with 422, and the handler is not run.
            Assert.Equal( 422, send( "{\"other\":1}" ).Item1 );
            Assert.Equal( 1, served );
        }
    }
}
