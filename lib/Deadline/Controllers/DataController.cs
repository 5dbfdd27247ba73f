using System;
using System.IO;

using Deadline.Configuration;
using FranticX.Database;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The connection to one repository: its folder and the storages of its database.
    /// </summary>
    public class DataController : IDisposable
    {
        public const string DatabaseFileName = "deadline.db";

        public DataController( RepositoryConnectionSettings settings )
        {
            string root = settings.Target;
            if( string.IsNullOrEmpty( root ) || !Directory.Exists( root ) )
            {
                throw new DatabaseConnectionException( "Could not connect to the repository: the folder \"" + root + "\" does not exist." );
            }
            root = Path.GetFullPath( root );

            RepositoryStorage = new RepositoryStorage( root );
            DeadlineMongoDB = new MongoDatabase( Path.Combine( root, DatabaseFileName ) );
            JobStorage = new JobStorage( DeadlineMongoDB );
        }

        public MongoDatabase DeadlineMongoDB { get; }

        public RepositoryStorage RepositoryStorage { get; }

        /// <summary>
        /// The job queue's controller: the job storage, which raises the job updates.
        /// </summary>
        public JobStorage JobController => JobStorage;

        public JobStorage JobStorage { get; }

        public void Dispose()
        {
            DeadlineMongoDB.Dispose();
        }
    }
}
