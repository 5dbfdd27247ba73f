using System;
using System.IO;

using Deadline.Configuration;
using Deadline.Configuration.Plugins;
using Deadline.Jobs;
using Deadline.Plugins;
using Deadline.Reports;
using Deadline.Slaves;
using FranticX.Database;
using FranticX.Diagnostics;
using FranticX.Utils;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The connection to one repository: its folder and the storages of its database.
    /// </summary>
    public partial class DataController : IDisposable
    {
        /// <summary>
        /// Kept in the repository root, e.g. a root of /repo gives /repo/deadline.db.
        /// </summary>
        public const string DatabaseFileName = "deadline.db";

        public DataController( RepositoryConnectionSettings settings )
        {
            string root = settings.Target;
            // A null, empty or missing folder throws before anything is opened.
            if( string.IsNullOrEmpty( root ) || !Directory.Exists( root ) )
            {
                throw new DatabaseConnectionException( "Could not connect to the repository: the folder \"" + root + "\" does not exist." );
            }
            // A relative target resolves against the process's current directory, both for the
            // check above and for the paths below.
            root = Path.GetFullPath( root );

            RepositoryStorage = new RepositoryStorage( root );
            DeadlineMongoDB = new MongoDatabase( Path.Combine( root, DatabaseFileName ) );
            // Every storage below takes the database or the repository storage, so both must be
            // created first.
            JobStorage = new JobStorage( DeadlineMongoDB, RepositoryStorage );
            SlaveStorage = new SlaveStorage( DeadlineMongoDB );
            SettingsStorage = new SettingsStorage( DeadlineMongoDB );
            LimitGroupStorage = new LimitGroupStorage( DeadlineMongoDB );
            ScriptsStorage = new ScriptsStorage( DeadlineMongoDB, RepositoryStorage );
            PluginStorage = new PluginStorage( DeadlineMongoDB, RepositoryStorage );
            UserStorage = new UserStorage( DeadlineMongoDB );
            StatisticsStorage = new StatisticsStorage( DeadlineMongoDB );
            EnvironmentStorage = new EnvironmentStorage( DeadlineMongoDB );
            RemoteCommandStorage = new RemoteCommandStorage( DeadlineMongoDB );
            PulseStorage = new PulseStorage( DeadlineMongoDB );
            BalancerStorage = new BalancerStorage( DeadlineMongoDB );
            CloudStorage = new CloudStorage( DeadlineMongoDB );
            DashStorage = new DashStorage( DeadlineMongoDB );
            LicenseForwarderStorage = new LicenseForwarderStorage( DeadlineMongoDB );
            ProxyServerStorage = new ProxyServerStorage( DeadlineMongoDB );
        }

        public MongoDatabase DeadlineMongoDB { get; }

        public RepositoryStorage RepositoryStorage { get; }

        /// <summary>
        /// The job queue's controller: the job storage, which raises the job updates.
        /// </summary>
        public JobStorage JobController => JobStorage;

        public JobStorage JobStorage { get; }

        public SlaveStorage SlaveStorage { get; }

        public SettingsStorage SettingsStorage { get; }

        public PulseStorage PulseStorage { get; }

        public BalancerStorage BalancerStorage { get; }

        public LimitGroupStorage LimitGroupStorage { get; }

        public CloudStorage CloudStorage { get; }

        public DashStorage DashStorage { get; }

        public ScriptsStorage ScriptsStorage { get; }

        public PluginStorage PluginStorage { get; }
        public UserStorage UserStorage { get; }

        public StatisticsStorage StatisticsStorage { get; }

        public EnvironmentStorage EnvironmentStorage { get; }

        public RemoteCommandStorage RemoteCommandStorage { get; }

        public LicenseForwarderStorage LicenseForwarderStorage { get; }

        /// <summary>
        /// Stores an error that a worker met as an error report of the job (when there is one), and traces it.
        /// </summary>
        public void ReportError( Exception exception, Slave slave, DeadlinePlugin plugin, Job job, Task task, TimeSpan elapsed )
        {
            // Traced even when there is no job, in which case no report is stored.
            Trace2.WriteLine( "Error report: " + ExceptionUtils.ToString( exception, true, true ) );
            if( job != null )
            {
                // No task gives TaskID -1, no worker gives an empty name, and no plugin falls back
                // to the job's plugin name.
                JobStorage.AddReport( new Report
                {
                    Type = ReportType.ErrorReport,
                    JobID = job.ID,
                    TaskID = task?.TaskID ?? -1,
                    SlaveName = slave?.SlaveName ?? "",
                    PluginName = plugin?.PluginName ?? job.PluginName,
                    RenderTime = elapsed,
                    Text = ExceptionUtils.ToString( exception, true, true ),
                } );
            }
        }

        public void Dispose()
        {
            // Only the database is disposed; every storage holds this same database.
            DeadlineMongoDB.Dispose();
        }
    }
}
