using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;

using Deadline.Applications;
using Deadline.Controllers;
using Deadline.Scripting;
using Deadline.Submission;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.WebService
{
    /// <summary>
    /// A kind of the repository's records, served at /api/&lt;class name&gt;: GET gives them all as JSON, or those that
    /// the query names.
    /// </summary>
    public abstract class RecordsCommand : DeadlineHTTPCommand
    {
        protected static DataController DataController => DeadlineApplicationManager.GetDataController();

        /// <summary>
        /// The query's values of the key (repeated or comma-separated), or null when it has none.
        /// </summary>
        protected static string[] Names( NameValueCollection query, string key )
        {
            return query[key]?.Split( ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries );
        }

        protected static string Named<T>( IEnumerable<T> records, NameValueCollection query, string key, Func<T, string> name, out HttpStatusCode status )
        {
            string[] names = Names( query, key );
            return Json( records.Where( r => names == null || names.Contains( name( r ) ) ), out status );
        }

        /// <summary>
        /// Why the query's job ids don't do: none given, or one that no job has; null when they do.
        /// </summary>
        protected static string CheckJobIds( string[] jobIds )
        {
            return jobIds == null || jobIds.Length == 0 ? "JobID is missing."
                : jobIds.Where( id => DataController.JobStorage.GetJob( id ) == null ).Select( id => "No job has the ID " + id + "." ).FirstOrDefault();
        }
    }

    public class Jobs : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Named( DataController.JobStorage.GetJobs(), query, "JobID", j => j.ID, out status );
        }

        /// <summary>
        /// Submits the job of the body's JobInfo and PluginInfo (the keys of deadlinecommand's info files); gives its id.
        /// </summary>
        public override string Post( string body, out HttpStatusCode status )
        {
            try
            {
                JObject request = JObject.Parse( body );
                if( !( request["JobInfo"] is JObject && request["PluginInfo"] is JObject ) )
                {
                    return BadRequest( "The body must hold the JobInfo and PluginInfo objects.", out status );
                }
                Dictionary<string, string> jobInfo = new Dictionary<string, string>( request["JobInfo"].ToObject<Dictionary<string, string>>(), StringComparer.OrdinalIgnoreCase );
                var job = Submit.CreateJob( jobInfo, request["PluginInfo"].ToObject<Dictionary<string, string>>(), new string[0] );
                DataController.JobStorage.AddJob( job, Submit.CreateTasks( job ) );
                return Json( new { JobID = job.ID }, out status );
            }
            catch( Exception e ) when( e is JsonException || e is DeadlineSubmissionException )
            {
                return BadRequest( e.Message, out status );
            }
        }

        /// <summary>
        /// Deletes the jobs that the query's JobID names.
        /// </summary>
        public override string Delete( NameValueCollection query, out HttpStatusCode status )
        {
            string[] jobIds = Names( query, "JobID" );
            string error = CheckJobIds( jobIds );
            return error != null ? BadRequest( error, out status ) : Json( DataController.JobStorage.DeleteJobs( jobIds ), out status );
        }
    }

    public class Tasks : RecordsCommand
    {
        /// <summary>
        /// The tasks of the job that the query's JobID names.
        /// </summary>
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            string[] jobIds = Names( query, "JobID" );
            string error = CheckJobIds( jobIds );
            return error != null ? BadRequest( error, out status ) : Json( jobIds.SelectMany( DataController.JobStorage.GetJobTasks ), out status );
        }
    }

    public class Slaves : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Named( DataController.SlaveStorage.GetSlaveInfos(), query, "Name", s => s.Name, out status );
        }
    }

    public class Pulse : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Json( DataController.PulseStorage.GetInfoSettings( Names( query, "Name" ) ), out status );
        }
    }

    public class Balancer : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Json( DataController.BalancerStorage.GetInfoSettings( Names( query, "Name" ) ), out status );
        }
    }

    public class LimitGroups : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Named( DataController.LimitGroupStorage.GetLimitGroups(), query, "Name", g => g.Name, out status );
        }
    }

    public class Users : RecordsCommand
    {
        public override string Get( NameValueCollection query, out HttpStatusCode status )
        {
            return Named( DataController.UserStorage.GetUsers(), query, "Name", u => u.Name, out status );
        }
    }
}
