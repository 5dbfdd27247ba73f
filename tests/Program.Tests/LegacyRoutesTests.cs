using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json.Linq;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The legacy job, file, script and plugin routes, over HTTP, on jobs that deadlinecommand submits.
    /// </summary>
    public class LegacyRoutesTests : IClassFixture<RcsProcess>
    {
        private readonly RcsProcess m_rcs;

        public LegacyRoutesTests( RcsProcess rcs )
        {
            m_rcs = rcs;
        }

        /// <summary>
        /// The status and body of a request; a byte[] body is sent as it is, a string as JSON text, anything else as
        /// JSON.
        /// </summary>
        private (int Status, string Body) Send( HttpMethod method, string path, object body, params (string Name, string Value)[] headers )
        {
            HttpRequestMessage request = new HttpRequestMessage( method, path );
            request.Content = body is byte[] bytes ? new ByteArrayContent( bytes )
                : body == null ? null : new StringContent( body as string ?? JToken.FromObject( body ).ToString(), Encoding.UTF8, "application/json" );
            foreach( var (name, value) in headers )
            {
                // Content headers such as Content-MD5 are refused on the request, so they go on
                // the content instead.
                if( !request.Headers.TryAddWithoutValidation( name, value ) )
                {
                    request.Content.Headers.TryAddWithoutValidation( name, value );
                }
            }
            var (status, text) = m_rcs.Send( request );
            // A failed connection keeps status 0.
            return ((int)status, text);
        }

        private string Post( string path, object body )
        {
            var (status, text) = Send( HttpMethod.Post, path, body );
            Assert.Equal( 200, status );
            return text;
        }

        private string Get( string path )
        {
            var (status, text) = Send( HttpMethod.Get, path, null );
            Assert.Equal( 200, status );
            return text;
        }

        /// <summary>
        /// The Items array of a batch reply, as strings.
        /// </summary>
        private static string[] Items( string batch )
        {
            return JObject.Parse( batch )["Items"].Select( i => (string)i ).ToArray();
        }

        private string SubmitJob( string frames, params string[] auxiliaryFiles )
        {
            File.WriteAllLines( Path.Combine( m_rcs.Home, "job.txt" ), new[] { "Plugin=CommandLine", "Frames=" + frames } );
            File.WriteAllLines( Path.Combine( m_rcs.Home, "plugin.txt" ), new[] { "Executable=/bin/true" } );
            // Runs the real deadlinecommand in the fixture's home, so the job lands in the
            // fixture's repository.
            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "deadlinecommand" ) ) { RedirectStandardOutput = true, WorkingDirectory = m_rcs.Home };
            info.Environment["DEADLINE_HOME"] = m_rcs.Home;
            new[] { "job.txt", "plugin.txt" }.Concat( auxiliaryFiles ).ToList().ForEach( info.ArgumentList.Add );
            using( Process process = Process.Start( info ) )
            {
                // Single fails unless exactly one JobID= line is printed; Substring(6) drops that
                // prefix.
                return process.StandardOutput.ReadToEnd().Split( '\n' ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 ).Trim();
            }
        }

        [Fact]
        public void JobsAndTasksAreReadChangedDequeuedAndReported()
        {
            string first = SubmitJob( "1-2" );
            string second = SubmitJob( "5" );

            Assert.Equal( first, (string)JObject.Parse( Get( "/db/jobs/" + first ) )["ID"] );
            // A missing job gives 200 with an empty body, not 404.
            Assert.Equal( "", Get( "/db/jobs/nosuchjob" ) );
            Assert.Equal( 2, JObject.Parse( Get( "/db/jobs/" + first + "/tasks" ) )["Items"].Count() );
            // Unknown IDs are left out, and the found jobs keep the requested order.
            Assert.Equal( new[] { first, second }, JObject.Parse( Post( "/db/jobs", new[] { first, second, "nosuchjob" } ) )["Items"].Select( j => (string)j["ID"] ) );

            // The reply is the job's status number after the change: 1 while one of the two tasks
            // is changed, 3 once both are.
            Assert.Equal( "1", Post( "/db/jobs/" + first + "/tasks/status/change?status=3&slaveName=w1", new { TaskID = 0 } ) );
            Assert.Equal( "3", Post( "/db/jobs/" + first + "/tasks/status/change?status=3&slaveName=w1", new { TaskID = 1 } ) );

            // The first job's tasks are both changed already, so marking w3 bad for the second job
            // leaves w3 nothing to take.
            Post( "/db/jobs/badslaves/set?jobID=" + second, new[] { "w3" } );
            Assert.Equal( JTokenType.Null, JObject.Parse( Post( "/db/jobs/tasks/dequeue/next", new { SlaveName = "w3" } ) )["Task"].Type );
            JObject unsubmitted = JObject.Parse( Get( "/db/jobs/" + second ) );
            // An unsubmitted job is withheld from every worker until mark/submitted.
            unsubmitted["Unsubmitted"] = true;
            Assert.Equal( "true", Post( "/db/jobs/properties/update", unsubmitted ) );
            Assert.Equal( JTokenType.Null, JObject.Parse( Post( "/db/jobs/tasks/dequeue/next", new { SlaveName = "w2" } ) )["Task"].Type );
            Assert.Equal( "true", Post( "/db/jobs/mark/submitted", new { ID = second } ) );
            JObject taken = JObject.Parse( Post( "/db/jobs/tasks/dequeue/next", new { SlaveName = "w2" } ) );
            // Dequeue hands out task 0 with status 2 and assigns it to w2.
            Assert.Equal( (second, 0, 2, "w2"), ((string)taken["Task"]["JobID"], (int)taken["Task"]["TaskID"], (int)taken["Task"]["Status"], (string)taken["Task"]["SlaveName"]) );

            Assert.Equal( "true", Post( "/db/jobs/reports/add", new { Report = new { JobID = second, TaskID = 0, Text = "rendered frame 5" } } ) );
            // The job report's ID is generated when it is added, so it is read back from the
            // collections.
            JToken report = JObject.Parse( Post( "/db/jobs/report/collections", new[] { second } ) )["Items"][0]["Reports"].Single();
            Assert.Equal( "\"rendered frame 5\"", Post( "/fs/job/report/log", new { ID = (string)report["ID"] } ) );
            // A worker report supplies its own ID, r1, which the log route then looks up.
            Assert.Equal( "true", Post( "/db/slaves/reports/save", new { SlaveID = "w2", Report = new { ID = "r1", Text = "worker started" } } ) );
            Assert.Equal( "\"worker started\"", Post( "/fs/slave/report/log", new { ID = "r1", SlaveName = "w2" } ) );
        }

        [Fact]
        public void DeletedJobsAreListedUndeletedAndPurgedWithTheirFolder()
        {
            File.WriteAllText( Path.Combine( m_rcs.Home, "scene.txt" ), "scene" );
            string id = SubmitJob( "1", "scene.txt" );

            Assert.Equal( "true", Post( "/db/jobs/delete", new[] { id } ) );
            Assert.DoesNotContain( id, Items( Get( "/db/jobs/ids" ) ) );
            Assert.Contains( id, Items( Get( "/db/jobs/deleted/ids" ) ) );
            Assert.Equal( "true", Post( "/db/jobs/undelete", new[] { new { ID = id } } ) );
            Assert.Contains( id, Items( Get( "/db/jobs/ids" ) ) );

            Post( "/db/jobs/delete", new[] { id } );
            // markpurge takes a bare JSON string, not an array.
            Assert.Equal( "true", Post( "/db/jobs/markpurge", "\"" + id + "\"" ) );
            Assert.Equal( "true", Post( "/db/jobs/deleted/purge", new[] { id } ) );
            Assert.DoesNotContain( id, Items( Get( "/db/jobs/deleted/ids" ) ) );
            Assert.False( Directory.Exists( Path.Combine( m_rcs.Repository, "jobs", id ) ) );
        }

        [Fact]
        public void FilesAreUploadedListedAndReadBackWithinTheAllowedFolders()
        {
            byte[] data = RandomNumberGenerator.GetBytes( 5000 );
            string md5 = Convert.ToHexString( MD5.HashData( data ) );

            // Content-MD5 is sent as upper-case hex. The second upload is chunked with no length,
            // and the listing reports the MD5 in lower case.
            Assert.Equal( 200, Send( HttpMethod.Post, "/fs/folder/upload/file?subDirectory=jobs/files", data, ("FileName", "data.bin"), ("Content-MD5", md5) ).Status );
            Assert.Equal( 200, Send( HttpMethod.Post, "/fs/folder/upload/file?subDirectory=jobs/chunked", data, ("FileName", "data.bin"), ("Transfer-Encoding", "chunked") ).Status );
            Assert.Equal( md5.ToLowerInvariant(), (string)JObject.Parse( Get( "/fs/folder/list/files?subDirectory=jobs/files&fileMetadataType=md5" ) )["data.bin"] );
            Assert.Equal( data, m_rcs.Client.GetByteArrayAsync( "/fs/folder/load/file?file=jobs/files/data.bin" ).Result );
            // load/folder returns a zip whose entry names are relative to the folder.
            using( ZipArchive zip = new ZipArchive( m_rcs.Client.GetStreamAsync( "/fs/folder/load/folder?subDirectory=jobs/files" ).Result ) )
            {
                Assert.Equal( "data.bin", zip.Entries.Single().FullName );
            }
            Directory.CreateDirectory( Path.Combine( m_rcs.Repository, "submission" ) );
            File.WriteAllBytes( Path.Combine( m_rcs.Repository, "submission", "client.zip" ), data );
            Assert.Equal( data, m_rcs.Client.GetByteArrayAsync( "/fs/submission/installerAndClientScripts?name=client.zip" ).Result );

            // A path that climbs out of the allowed folders gets 400 with this message; uploads
            // into plugins get 403.
            var refused = Send( HttpMethod.Get, "/fs/folder/load/file?file=jobs/../deadline.db", null );
            Assert.Equal( 400, refused.Status );
            Assert.Contains( "Cannot access requested file", refused.Body );
            Assert.Equal( 400, Send( HttpMethod.Get, "/fs/folder/list/folders?subDirectory=../..", null ).Status );
            Assert.Equal( 403, Send( HttpMethod.Post, "/fs/folder/upload/file?subDirectory=plugins", data, ("FileName", "x.py") ).Status );
            // Purging the auxiliary files of job ID "files" removes jobs/files, so a job's folder
            // is jobs/<jobID>.
            Assert.Equal( "true", Get( "/fs/job/auxiliaryFiles/purge/job?jobID=files" ) );
            Assert.Equal( "false", Get( "/fs/folder/exist?subDirectory=jobs/files" ) );
        }

        [Fact]
        public void ScriptsAndPluginsAreListedWithTheirSettings()
        {
            Directory.CreateDirectory( Path.Combine( m_rcs.Repository, "scripts", "Job" ) );
            Directory.CreateDirectory( Path.Combine( m_rcs.Repository, "plugins", "CommandLine" ) );
            File.WriteAllText( Path.Combine( m_rcs.Repository, "scripts", "Job", "Requeue.py" ), "" );
            File.WriteAllText( Path.Combine( m_rcs.Repository, "plugins", "CommandLine", "CommandLine.ini" ), "Timeout=60" );
            File.WriteAllText( Path.Combine( m_rcs.Repository, "plugins", "CommandLine", "JobPreLoad.py" ), "" );

            Assert.Equal( "true", Post( "/db/scripts/menuitems/save", new[] { new { ID = "saved", Name = "Saved", Type = 1, ScriptFile = "scripts/Job/Requeue.py" } } ) );
            // includeDefault adds Requeue.py from scripts/Job, named without its extension, ahead
            // of the saved item.
            Assert.Equal( new[] { "Requeue", "Saved" }, JObject.Parse( Get( "/db/scripts/menuitems?includeDefault=true&actionsOnly=true&type=Job" ) )["Items"].Select( i => (string)i["Name"] ) );
            Assert.Equal( 400, Send( HttpMethod.Get, "/db/scripts/menuitems?type=99", null ).Status );
            Assert.Equal( "Requeue", (string)JArray.Parse( Get( "/fs/scripts/defaultscriptfile" ) ).Single()["Name"] );

            // Settings are read from the plugin's .ini file. A save replaces the value that later
            // reads return, and an unknown plugin gives an empty body.
            Assert.Equal( "60", (string)JObject.Parse( Get( "/db/plugins/config/CommandLine" ) )["Settings"]["Timeout"] );
            Assert.Equal( "true", Post( "/db/plugins/config/save", new { Name = "CommandLine", Settings = new { Timeout = "90" } } ) );
            Assert.Equal( "90", (string)JObject.Parse( Get( "/db/plugins/config/CommandLine" ) )["Settings"]["Timeout"] );
            Assert.Equal( "", Get( "/db/plugins/config/NoSuchPlugin" ) );
            // Only the plugin's preload script is zipped, not its .ini.
            using( ZipArchive zip = new ZipArchive( m_rcs.Client.GetStreamAsync( "/fs/plugin/preload/scripts?pluginFolder=CommandLine" ).Result ) )
            {
                Assert.Equal( "JobPreLoad.py", zip.Entries.Single().FullName );
            }
        }
    }
}
