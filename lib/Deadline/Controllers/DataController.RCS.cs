using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Deadline.Controllers.Interfaces;
using Deadline.Jobs;
using Deadline.Net.Secret;
using Deadline.StorageDB.MongoDB;
using Deadline.Submission;
using Newtonsoft.Json;

namespace Deadline.Controllers
{
    public partial class DataController
    {
        public ProxyServerStorage ProxyServerStorage { get; }

        /// <summary>
        /// Secrets management (identities, secrets and their keys) is on when the repository's secrets management
        /// settings say so (the settings import writes them).
        /// </summary>
        public bool SecretsManagementEnabled => SecretsManagementServerController.GetSettings().Enabled;

        private SecretsManager m_secretsManager;

        public SecretsManager SecretsManagementServerController => m_secretsManager ??= new SecretsManager( DeadlineMongoDB );

        public IIdentityController IdentityController => SecretsManagementServerController;

        public ISecretsAuditLogController SecretAuditController => SecretsManagementServerController;

        public ISecretsManagementAdminController SecretsManagementAdminController => SecretsManagementServerController;

        public ISecretsManagementController SecretsManagementController => SecretsManagementServerController;

        private MongoGenericStorage<Storage.ServerData> m_serverData;

        private MongoGenericStorage<Storage.ServerData> ServerDataStorage => m_serverData ??= new MongoGenericStorage<Storage.ServerData>( DeadlineMongoDB, "ServerData" );

        /// <summary>
        /// Submits a copy of the job (its plugin info and auxiliary files) with a new name, frames and chunk
        /// size; the new job's id. Throws DeadlineSubmissionException for a frame list that does not parse.
        /// </summary>
        public string ResubmitJob( Job job, string jobName, string frameList, int chunkSize, bool submitSuspended, bool maintenanceJob, int startFrame, int endFrame )
        {
            Job copy = JsonConvert.DeserializeObject<Job>( JsonConvert.SerializeObject( job ) );
            copy.ID = Submit.NewJobID();
            copy.Name = jobName;
            copy.JobFrames = maintenanceJob ? startFrame + "-" + endFrame : frameList;
            copy.JobChunkSize = chunkSize;
            copy.Status = submitSuspended ? JobStatus.Suspended : JobStatus.Active;
            copy.CompletedChunks = 0;
            copy.ErrorReports = 0;
            copy.SubmitDateTime = DateTime.Now;
            copy.StartedDateTime = DateTime.MinValue;
            copy.CompletedDateTime = DateTime.MinValue;
            List<Task> tasks = Submit.CreateTasks( copy );
            tasks.ForEach( t => t.Status = submitSuspended ? TaskStatus.Suspended : TaskStatus.Queued );

            string folder = RepositoryStorage.GetJobAuxiliaryFolder( job.ID );
            if( Directory.Exists( folder ) )
            {
                Directory.CreateDirectory( RepositoryStorage.GetJobAuxiliaryFolder( copy.ID ) );
                foreach( string file in Directory.GetFiles( folder ) )
                {
                    File.Copy( file, Path.Combine( RepositoryStorage.GetJobAuxiliaryFolder( copy.ID ), Path.GetFileName( file ) ) );
                }
            }
            JobStorage.AddJob( copy, tasks );
            return copy.ID;
        }

        /// <summary>
        /// The server data records with the ids (that exist); all of them without ids.
        /// </summary>
        public IEnumerable<Storage.ServerData> GetServerData( string[] ids )
        {
            return ids == null || ids.Length == 0 ? ServerDataStorage.GetAll() : ids.Select( ServerDataStorage.Get ).Where( d => d != null ).ToList();
        }

        /// <summary>
        /// Saves the records (replacing those with the same ids); their ids.
        /// </summary>
        public string[] SaveServerData( Storage.ServerData[] records )
        {
            foreach( Storage.ServerData record in records )
            {
                record.LastWriteTime = DateTime.UtcNow;
                ServerDataStorage.Save( record.ID, record );
            }
            return records.Select( r => r.ID ).ToArray();
        }

        /// <summary>
        /// Deletes the records with the ids; how many there were.
        /// </summary>
        public int DeleteServerData( string[] ids )
        {
            return ids.Count( ServerDataStorage.Delete );
        }
    }
}
