using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

using Deadline.Jobs;
using Deadline.Slaves;
using DeadlineCommand;
using Newtonsoft.Json.Linq;

using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The RCS's work routes: task assignment, job submissions and the settings' export and import.
    /// </summary>
    public partial class RcsTests
    {
        private string Submit( params string[] jobInfo )
        {
            // Every job gets Plugin=CommandLine; callers give only the fields under test.
            WorkFile( "job.txt", jobInfo.Append( "Plugin=CommandLine" ).ToArray() );
            WorkFile( "plugin.txt", "Executable=/bin/true" );
            // Substring(6) drops the 6-character "JobID=" prefix; Trim also removes a trailing
            // '\r'.
            return Capture( () => DeadlineCommandApp.Run( new[] { "job.txt", "plugin.txt" } ) ).Output.Split( '\n' ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 ).Trim();
        }

        [Fact]
        public void AssignTaskFollowsPoolsGroupsPriorityAndMachineLimit()
        {
            UseRepository();
            // Priorities 90, 80, 50, 40 decide order among jobs a worker may take. w1 has no pool
            // or group, so gpu and linux are closed to it.
            string gpu = Submit( "Frames=1", "Pool=gpu", "Priority=90" );
            string linux = Submit( "Frames=1", "Group=linux", "Priority=80" );
            string limited = Submit( "Frames=1-2", "Priority=50", "MachineLimit=1" );
            string low = Submit( "Frames=1", "Priority=40" );
            var slaves = OpenRepository().SlaveStorage;
            new[] { "w1", "w2", "w3" }.ToList().ForEach( n => slaves.SaveSlaveInfo( new SlaveInfo { Name = n } ) );
            slaves.SaveSlaveSettings( new SlaveSettings { Name = "w2", Pools = new[] { "gpu" }, Groups = new[] { "linux" } } );
            StartRcs();

            Func<string, JObject> assign = name => Post( "/rcs/v1/assigntask", "{\"NodeId\":\"" + name + "\"}" );
            JObject first = assign( "w1" );
            // w1 gets limited, the highest job open to it. The job's machine limit shows as a
            // resource of type "Limit" named after the job id.
            Assert.Equal( (limited, "Limit", limited), ((string)first["JobID"], (string)first["AllocatedResources"][0]["Type"], (string)first["AllocatedResources"][0]["Name"]) );
            // w2 has pool gpu and group linux, so it takes gpu then linux. w3 gets low, because
            // limited's single machine slot is held by w1.
            Assert.Equal( new[] { gpu, linux, low }, new[] { "w2", "w2", "w3" }.Select( n => (string)assign( n )["JobID"] ) );
            // limited's second task stays blocked by the machine limit, and nothing else is left.
            Assert.Empty( assign( "w3" )["Tasks"] );
            StopRcs();
            // The assignment outlives the RCS: task 0 is still Rendering on w1 after shutdown.
            Assert.Equal( (TaskStatus.Rendering, "w1"), (OpenRepository().JobStorage.GetTask( limited, 0 ).Status, OpenRepository().JobStorage.GetTask( limited, 0 ).SlaveName) );
        }

        private (HttpStatusCode Status, string Body) Upload( string path, string data, long offset, string md5Of = null )
        {
            // The checksum sent is base64 of the uppercase hex text of the MD5, not of the raw
            // digest. md5Of lets a caller send the sum of other text to force a mismatch.
            string md5 = Convert.ToBase64String( Encoding.UTF8.GetBytes( Convert.ToHexString( MD5.HashData( Encoding.UTF8.GetBytes( md5Of ?? data ) ) ) ) );
            // totalLength=10 is the length of "scene data". EscapeDataString keeps '+', '/' and
            // '=' from the base64 intact in the query.
            return Send( HttpMethod.Post, path + "?fileName=scene.txt&totalLength=10&startOffset=" + offset + "&md5=" + Uri.EscapeDataString( md5 ), data );
        }

        [Fact]
        public void SubmissionQueuesItsJobsWithTheirFilesOrCancelsThem()
        {
            UseRepository();
            StartRcs();
            string[] ids = new[] { "a", "b" }.Select( u => (string)Post( "/rcs/v1/submissions", "{\"Username\":\"" + u + "\"}" )["SubmissionId"] ).ToArray();
            string jobs = "{\"Jobs\":[{\"Info\":{\"Plugin\":\"CommandLine\",\"Frames\":\"1-4\"},\"Plugin\":{\"Executable\":\"/bin/true\"},\"AuxiliaryFileNames\":[\"scene.txt\"]}]}";
            // A job whose Info lacks Plugin is refused, and the reply names the missing field.
            var noPlugin = Send( HttpMethod.Post, "/rcs/v1/submissions/" + ids[0], jobs.Replace( "\"Plugin\":\"CommandLine\",", "" ) );
            string job = (string)Post( "/rcs/v1/submissions/" + ids[0], jobs )["JobIds"][0];
            string cancelled = (string)Post( "/rcs/v1/submissions/" + ids[1], jobs )["JobIds"][0];
            string files = "/rcs/v1/submissions/" + ids[0] + "/jobs/" + job + "/files";

            Assert.Equal( HttpStatusCode.OK, Upload( files, "scene", 0 ).Status );
            // Same offset but a checksum of other text: refused.
            Assert.Contains( "BadAuxFileUpload", Upload( files, " data", 5, "other" ).Body );
            // Offset 6 would leave a gap after the 5 bytes of "scene": refused.
            Assert.Contains( "BadAuxFileUpload", Upload( files, " data", 6 ).Body );
            Assert.Equal( HttpStatusCode.OK, Upload( files, " data", 5 ).Status );
            // Jobs of a submission stay Suspended until the submission is started.
            Assert.Equal( JobStatus.Suspended, OpenRepository().JobStorage.GetJob( job ).Status );
            Post( "/rcs/v1/submissions/" + ids[0] + "/start", "" );
            Post( "/rcs/v1/submissions/" + ids[1] + "/cancel", "" );
            // The paging parameters go in a JSON body even on GET. ids[0] is on the first page and
            // ids[1] on the second.
            JObject page = JObject.Parse( Send( HttpMethod.Get, "/rcs/v1/submissions", "{\"MaxRecords\":1}" ).Body );
            JObject next = JObject.Parse( Send( HttpMethod.Get, "/rcs/v1/submissions", "{\"MaxRecords\":1,\"NextToken\":\"" + page["NextToken"] + "\"}" ).Body );
            // Once started, a submission takes no more jobs.
            var late = Send( HttpMethod.Post, "/rcs/v1/submissions/" + ids[0], jobs );
            StopRcs();

            Assert.Contains( "Plugin", noPlugin.Body );
            Assert.Equal( (ids[0], "Started", ids[1], "Cancelled"), ((string)page["Results"][0]["SubmissionID"], (string)page["Results"][0]["State"], (string)next["Results"][0]["SubmissionID"], (string)next["Results"][0]["State"]) );
            Assert.Equal( HttpStatusCode.BadRequest, late.Status );
            Assert.Equal( "scene data", System.IO.File.ReadAllText( System.IO.Path.Combine( RepositoryFolder, "jobs", job, "scene.txt" ) ) );
            Assert.Equal( (JobStatus.Active, "a"), (OpenRepository().JobStorage.GetJob( job ).Status, OpenRepository().JobStorage.GetJob( job ).UserName) );
            // Cancelling a submission deletes its jobs.
            Assert.Null( OpenRepository().JobStorage.GetJob( cancelled ) );
        }

        [Fact]
        public void ExportedSettingsChangedAndImportedAreStored()
        {
            UseRepository();
            StartRcs();
            Post( "/rcs/v1/settings/import", "{\"Settings\":{\"Pools\":[\"gpu\",\"cpu\"],\"LimitGroups\":{\"lic\":{\"Name\":\"lic\",\"Limit\":2}}}}" );
            // Colors is requested but is reported under Errors rather than exported.
            JObject exported = Post( "/rcs/v1/settings/export", "{\"RepositorySettings\":[\"Pools\",\"LimitGroups\",\"Colors\"]}" );
            exported["Settings"]["Pools"][1] = "render";
            // Re-importing the edited export replaces Pools; only the two exported keys are listed
            // as imported.
            JObject imported = Post( "/rcs/v1/settings/import", exported.ToString() );
            // Merge adds "extra" to the stored pools instead of replacing them, giving gpu,
            // render, extra.
            Post( "/rcs/v1/settings/import", "{\"Settings\":{\"Pools\":[\"extra\"]},\"SettingImportOperation\":\"Merge\"}" );
            JObject again = Post( "/rcs/v1/settings/export", "{}" );
            StopRcs();

            Assert.NotNull( exported["Errors"]["Colors"] );
            Assert.Equal( new[] { "Pools", "LimitGroups" }, imported["Imported"].Select( k => (string)k ) );
            Assert.Equal( new[] { "gpu", "render", "extra" }, again["Settings"]["Pools"].Select( p => (string)p ) );
            Assert.Equal( 2, (int)again["Settings"]["LimitGroups"]["lic"]["Limit"] );
        }
    }
}
