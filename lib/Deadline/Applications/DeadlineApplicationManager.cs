using System;
using System.IO;

using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.IO;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;

namespace Deadline.Applications
{
    /// <summary>
    /// The process-wide base application instance.
    /// </summary>
    public partial class DeadlineApplicationManager : DeadlineApplication
    {
        private static DeadlineApplicationManager m_baseInstance;

        public DeadlineApplicationManager( string applicationType ) : base( applicationType )
        {
            m_baseInstance = this;
        }

        public static DeadlineApplicationManager CreateBaseInstance( string applicationType )
        {
            return new DeadlineApplicationManager( applicationType );
        }

        public static DeadlineApplicationManager GetBaseInstance()
        {
            return m_baseInstance;
        }

        /// <summary>
        /// The base instance's connection to the repository (null before it connects), in every form the callers use.
        /// </summary>
        public static DataController GetDataController( bool unused = true, RepositoryConnectionSettings settings = null )
        {
            return m_baseInstance?.DataController;
        }

        /// <summary>
        /// The connection to the repository; null until Connect.
        /// </summary>
        public DataController DataController { get; protected set; }

        /// <summary>
        /// Connects to the repository that the client settings name.
        /// </summary>
        public void Connect()
        {
            Connect( DeadlineConfig.GetDefaultConnectionSettings(), true );
        }

        /// <summary>
        /// Connects to the given repository; throws DatabaseConnectionException when it cannot be reached.
        /// </summary>
        public virtual void Connect( RepositoryConnectionSettings settings, bool unused )
        {
            Disconnect();
            DataController = new DataController( settings );
        }

        /// <summary>
        /// Applies the repository's auto-configuration to this client's settings; none is served here
        /// (see AutoConfiguration), so they stay as they are.
        /// </summary>
        public void AutoConfigureLocalSettings( bool unused1, bool unused2 )
        {
        }

        /// <summary>
        /// Sends the trace to the log file too.
        /// </summary>
        public void SetTraceLogWriter( TraceLogWriter writer )
        {
            Trace2.LogWriter = writer;
        }

        /// <summary>
        /// Deletes the client's log files older than the given age.
        /// </summary>
        public void PurgeLogs( TimeSpan olderThan )
        {
            PurgeFolder( DeadlineClientPath.DeadlineClientLogs, olderThan );
        }

        /// <summary>
        /// Deletes the files in the client's temp folder older than the given age.
        /// </summary>
        public void PurgeTempFolder( TimeSpan olderThan )
        {
            PurgeFolder( DeadlineClientPath.DeadlineClientTemp, olderThan );
        }

        private static void PurgeFolder( string folder, TimeSpan olderThan )
        {
            if( !Directory.Exists( folder ) )
            {
                return;
            }
            foreach( string file in Directory.GetFiles( folder, "*", SearchOption.AllDirectories ) )
            {
                if( File.GetLastWriteTime( file ) < DateTime.Now - olderThan )
                {
                    try
                    {
                        File.Delete( file );
                    }
                    catch( IOException e )
                    {
                        Trace2.WriteLine( "Could not delete " + file + ": " + e.Message );
                    }
                }
            }
        }

        public override void Disconnect()
        {
            DataController?.Dispose();
            DataController = null;
        }
    }
}
