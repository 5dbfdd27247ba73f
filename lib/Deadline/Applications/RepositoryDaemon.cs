using System;

using Deadline.Controllers;
using Deadline.RemoteCommands;
using FranticX;
using FranticX.Diagnostics;
using FranticX.Threading;
using FranticX.Utils;

namespace Deadline.Applications
{
    /// <summary>
    /// The work of a program that runs in cycles on the repository (the Pulse, the Balancer), one on each machine by
    /// the machine's name: it listens on this machine for the command that stops it and, once initialised, runs a
    /// cycle every ten seconds until it is asked to shut down.
    /// </summary>
    public abstract class RepositoryDaemon
    {
        private static readonly TimeSpan CycleInterval = TimeSpan.FromSeconds( 10 );

        private readonly DeadlineApplicationManager m_manager;
        private readonly RemoteCommandType m_stopCommand;
        private readonly RemoteCommandListener m_listener;
        private DateTime m_nextCycle;

        /// <summary>
        /// Starts listening for commands on the port (on a free one when it is 0 or taken), which ListeningPort gives.
        /// </summary>
        protected RepositoryDaemon( DeadlineApplicationManager manager, int port, RemoteCommandType stopCommand, WorkerThreadMode initialMode )
        {
            m_manager = manager;
            m_stopCommand = stopCommand;
            Mode = initialMode;
            m_listener = new RemoteCommandListener( port, HandleCommand );
        }

        protected string Name => Environment2.CleanMachineName;

        protected int ListeningPort => m_listener.Port;

        public WorkerThreadMode Mode { get; private set; }

        public bool ShutdownRequested { get; private set; }

        protected DataController DataController => m_manager.DataController;

        /// <summary>
        /// Records the program in the repository once it is connected.
        /// </summary>
        public abstract void Register();

        /// <summary>
        /// One cycle of the program's work.
        /// </summary>
        public abstract void RunCycle();

        public void Initialize()
        {
            Trace2.WriteLine( m_manager.ApplicationType + " '" + Name + "' listening for commands on port " + ListeningPort );
            Mode = WorkerThreadMode.Started;
        }

        /// <summary>
        /// Runs a cycle when one is due; a cycle that fails is traced, and the next one runs as usual.
        /// </summary>
        public void UpdateMode()
        {
            if( Mode == WorkerThreadMode.Started && !ShutdownRequested && DateTime.Now >= m_nextCycle )
            {
                m_nextCycle = DateTime.Now + CycleInterval;
                try
                {
                    RunCycle();
                }
                catch( Exception e )
                {
                    Trace2.WriteLine( m_manager.ApplicationType + " cycle failed: " + ExceptionUtils.ToString( e ) );
                }
            }
        }

        public void RequestShutdown()
        {
            ShutdownRequested = true;
        }

        public virtual void Shutdown()
        {
            RequestShutdown();
            m_listener.Dispose();
        }

        private string HandleCommand( RemoteCommandType command, string data )
        {
            if( command != m_stopCommand )
            {
                return "Unknown command: " + command + " " + data;
            }
            Trace2.WriteLine( m_manager.ApplicationType + " was asked to shut down" );
            RequestShutdown();
            return m_manager.ApplicationType + " is shutting down";
        }
    }

    /// <summary>
    /// The base instance of a program that runs a RepositoryDaemon: it creates the daemon, records it in the repository
    /// when it connects, and carries out its shutdown.
    /// </summary>
    public abstract class RepositoryDaemonManager<T> : DeadlineApplicationManager where T : RepositoryDaemon
    {
        protected RepositoryDaemonManager( string applicationType ) : base( applicationType )
        {
        }

        protected T Daemon { get; set; }

        public bool ShutdownRequested { get; private set; }

        public bool ShutdownComplete { get; private set; }

        /// <summary>
        /// Connects to the repository and records the daemon there.
        /// </summary>
        public new void Connect()
        {
            base.Connect();
            Daemon.Register();
        }

        protected void ShutdownDaemon()
        {
            ShutdownRequested = true;
            Daemon?.Shutdown();
            ShutdownComplete = true;
        }

        /// <summary>
        /// Keeps the program's recent trace lines in the log.
        /// </summary>
        protected void RegisterLog( DeadlineLog log )
        {
            Trace2.LineWritten += log.Add;
        }
    }
}
