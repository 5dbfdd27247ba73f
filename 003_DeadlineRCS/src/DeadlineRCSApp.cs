/*
 * Runs a single-instance server process. Main takes the application mutex, parses flags and
 * retries the repository connection until it succeeds or is interrupted. It then attaches
 * RCSManager's background services, starts storage auto-updating and boots the HTTP(S) host.
 * Unless serving loopback only, it also starts a socket listener and updater, then enters
 * MainLoop, which runs periodic purges and counter snapshots until _shutdownRequested is set or
 * the host reports shutdown. Termination handlers set that flag and wait for _shutdownCompleted,
 * so cleanup and mutex release finish first. RCSListener accepts one remote command, a shutdown
 * request that stops the shared HTTP host.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Deadline;
using Deadline.Diagnostics;
using FranticX;
using Deadline.ASPNet;
using Deadline.ASPNet.CommonMiddleware;
using Deadline.RCS;
using Deadline.RCS.Http;
using Deadline.RCS.Http.Logging;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.IO;
using Deadline.Notifications;
using Deadline.ProxyServer;
using Deadline.RemoteCommands;
using Deadline.RemoteConnectionServer;
using Deadline.Scheduling;
using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Database;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;
using FranticX.IO;
using FranticX.Management;
using FranticX.Processes;
using FranticX.Threading;
using FranticX.Utils;

using Deadline.GenericIdempotency;
using Deadline.StorageDB.Interfaces;
using Deadline.StorageDB.InternalClasses;
using Deadline.StorageDB.MongoDB;
using Deadline.StorageDB.RepositoryConnect;

namespace DeadlineRCS
{
    public class DeadlineRCSApp
    {
        /// <summary>
        /// Base name of the trace log file that SetupLogging creates in the client logs folder.
        /// </summary>
        public const string RcsLogName = "deadlinercs";

        /// <summary>
        /// Created only when event counters are enabled in config and not disabled by flag; Exit
        /// disposes it and clears it to null.
        /// </summary>
        private static DeadlineEventSource _deadlineEventSource;

        /// <summary>
        /// Assigned once in Main after the repository connection and storage setup, before the HTTP
        /// host starts serving.
        /// </summary>
        public static IdempotentRequestState IdempotentRequestState { get; private set; }

        /// <summary>
        /// Set by RequestClose from a termination handler; polled by MainLoop and
        /// AttemptConnectionsToSources, and checked once before the listener and MainLoop start.
        /// </summary>
        private static bool _shutdownRequested { get; set; }

        /// <summary>
        /// Set after post-loop cleanup in Main and again in Exit; RequestClose spins until it is
        /// true, so a termination handler returns only after cleanup.
        /// </summary>
        private static bool _shutdownCompleted { get; set; }

        [STAThread]
        private static int Main(string[] args)
        {
            // When another process holds the mutex, this one exits with code 0 before doing
            // anything else; Exit is not called on this path, so ReturnApplicationMutex is not
            // reached.
            bool createdNew = Process2.GetApplicationMutex();

            if (!createdNew)
            {
                Trace2.WriteLine("Main: Another RCS is running. Exiting.");
                Environment.Exit(0);
                return 0;
            }
            // New threads format numbers and dates with the invariant culture, independent of the
            // machine's locale.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.PythonMajorVersion);
            // The parser starts with the HTTPS server options, then these RCS flags; all must be
            // registered before ParseArguments runs.
            CommandLineParser parser = HttpsServerSettings.SetupCommandLineParser( HttpsServerSettings.HttpServerOwner.RCS );
            parser.AddFlag("-about", "Specify this flag to show the about message");
            parser.AddFlag("-help", "Specify this flag to show the command line usage.");
            parser.AddFlag("-version", "Specify this flag to show the current version information");
            parser.AddFlag("-verbose", "Specify this flag to enable verbose logging.");
            parser.AddFlag("-incognito", "Specify this flag to prevent the RCS from saving its settings to the repository. Default is False.");
            parser.AddFlag("-log-api-calls", "Specify this flag to enable detailed logging of API requests.");
            parser.AddFlag("-no-log-api-calls", "Specify this flag to prevent detailed logging of API requests.");
            parser.AddFlag("-log-api-caches", $"Specify this flag to enable periodic logging of API caches every {APICacheLogger.IntervalMinutes} minutes.");
            parser.AddFlag("-no-log-api-caches", "Specify this flag to prevent periodic logging of API caches.");
            parser.AddFlag("-disable-deadline-event-counters", "Specify this flag to disable Deadline Event Counters.");

            parser.ParseArguments(args);

            ConsoleUtils.AttachConsoleWindowIfNeeded(parser);

            // Information requests exit with success before any repository work; rcsManager is
            // null here, so Exit only tidies counters and releases the mutex.
            if (ConsoleUtils.ParserInformationRequested(parser))
            {
                return Exit(null, Application2.SuccessCode);
            }

            if ( DeadlineConfig.GetDeadlineEventCounters() && !parser.GetFlag( "-disable-deadline-event-counters" ) )
            {
                _deadlineEventSource = new DeadlineEventSource();
            }

            // Loopback-only mode comes from config or -incognito; it is passed into the HTTPS
            // settings and also skips the TCP listener and updater later.
            bool serveLoopbackOnly = Deadline.Configuration.DeadlineConfig.GetRemoteConnectionServerIncognito() || parser.GetFlag( "-incognito" );

            Task bootstrapTask = null;
            IHttpServer httpServerHost = null;

            RCSManager rcsManager = null;

            RCSListener listener = null;
            RCSUpdater updater = null;

            // Turned on early when counter logging is configured; SetupLogging only ever sets this
            // flag to true, never back to false.
            if (DeadlineConfig.GetRemoteConnectionServerLogCounters())
            {
                HttpServerContext.EnableRequestDataLogging = true;
            }

            try
            {
                DeadlineConfig.InitApplication( true );

                // handle SIGTERM, Ctrl+C, etc so that we can cleanup the app
                // and release the mutex before terminating the process
                ComputerSystem.SetupTerminationHandlers( OnProcessTerminated );

                // Set before any connection is made so the storage layer can use up to 128
                // connections.
                RepositoryStorageBase.DefaultConnectionLimit = 128;

                rcsManager = RCSManager.GetInstance();

                // A false result means the retry loop was ended by input or a shutdown request,
                // and the process exits with the success code.
                if ( !AttemptConnectionsToSources( rcsManager ) )
                {
                    return Exit( rcsManager, Application2.SuccessCode );
                }
                // we have to wait to instantiate these until we know the Deadline config is set, so we can instantiate the DeadlineSettings etc
                rcsManager.SessionServer = new SessionServer(new TimeSpan(0, 5, 0), new TimeSpan(0, 0, 30));
                // The update server is built on the SessionServer from the line above, so that one
                // must be created first.
                rcsManager.UpdateServer = new DataControllerUpdateServer(rcsManager.SessionServer, new TimeSpan(0, 0, 30), rcsManager.DataController);
                // Receives half the default expiry span as its first argument and the full span as
                // its second.
                rcsManager.ProxyCacheExpiryThread = new Deadline.ProxyServer.API.Commands.CacheExpiryThread(ExpirableStorageBase.DefatulExpirySpan / 2, ExpirableStorageBase.DefatulExpirySpan);
                // Left null when secrets management is disabled, so code using KeyRotationService
                // must handle null.
                rcsManager.KeyRotationService = rcsManager.DataController.SecretsManagementEnabled ? new SecretsManagementKeyRotationService(TimeSpan.FromMinutes(1), rcsManager.DataController.SecretsManagementServerController) : null;
                rcsManager.SqsNotifier = new SQSNotifier(TimeSpan.FromMinutes(1), 500, 30000);

                DataController controller = rcsManager.DataController;

                var networkSettings = controller.SettingsStorage.GetRecentNetworkSettings();
                // Verbose logging is on if any one of network settings, config or the -verbose
                // flag asks for it.
                bool enableVerboseLogging = networkSettings.EnableProxyServerVerboseLogging
                    || DeadlineConfig.GetRemoteConnectionServerVerboseLogging()
                    || parser.GetFlag("-verbose");

                // The negative flag wins over everything: config true plus -no-log-api-calls gives
                // false.
                bool logAPICalls = DeadlineConfig.GetRemoteConnectionServerLogApiCalls() || parser.GetFlag("-log-api-calls");
                if ( parser.GetFlag("-no-log-api-calls") )
                {
                    logAPICalls = false;
                }

                // Same precedence as API call logging: -no-log-api-caches overrides both config
                // and -log-api-caches.
                bool logAPICaches = DeadlineConfig.GetRemoteConnectionServerLogApiCaches() || parser.GetFlag("-log-api-caches");
                if ( parser.GetFlag("-no-log-api-caches") )
                {
                    logAPICaches = false;
                }

                // Runs after connecting because SetupLogging writes the repository root to the new
                // log.
                SetupLogging(rcsManager, enableVerboseLogging, logAPICalls, logAPICaches);

                // These five storages are started with useUpdateTimeout false; settings and cloud
                // storage use the default.
                controller.JobStorage.StartAutoUpdating( useUpdateTimeout: false );
                controller.SlaveStorage.StartAutoUpdating( useUpdateTimeout: false );
                controller.PulseStorage.StartAutoUpdating( useUpdateTimeout: false );
                controller.BalancerStorage.StartAutoUpdating( useUpdateTimeout: false );
                controller.LimitGroupStorage.StartAutoUpdating( useUpdateTimeout: false );
                controller.SettingsStorage.StartAutoUpdating();
                controller.CloudStorage.StartAutoUpdating();

                ProxyServerSettings rcsSettings = rcsManager.DataController.ProxyServerStorage.GetProxyServerSettings(Environment2.CleanMachineName, true);
                // The port stored in this machine's settings is handed to ParseSettings together
                // with the parsed flags and the loopback choice.
                HttpsServerSettings httpsSettings = HttpsServerSettings.ParseSettings(parser, rcsSettings.Port, serveLoopbackOnly, HttpsServerSettings.HttpServerOwner.RCS);

                // Idempotent responses are stored in a Mongo collection reached through a data
                // controller from DeadlineApplicationManager.
                IdempotentRequestState = new IdempotentRequestState(new MongoGenericStorage<IdempotentResponseDocument>(DeadlineApplicationManager.GetDataController(true, null).DeadlineMongoDB, null));

                // The host starts before the shutdown check, so a termination during startup still
                // reaches ShutdownHttp below.
                httpServerHost = BootstrapHttp(httpsSettings);

                PeriodicMaintenanceOperations maintenance = new PeriodicMaintenanceOperations(rcsManager);

                // If termination arrived during startup, the listener, updater and MainLoop are
                // skipped, but the host is stopped and Exit still runs.
                if ( !_shutdownRequested)
                {
                    if ( !serveLoopbackOnly )
                    {
                        listener = InitializeTcpListener( httpServerHost );
                        updater = InitializeRCSUpdater( httpServerHost, rcsManager, httpsSettings );
                    }
                    MainLoop( httpServerHost, rcsManager );
                    // After MainLoop returns, the updater is stopped, then the listener, then the
                    // API call log stream is closed; only then is _shutdownCompleted set,
                    // releasing any RequestClose waiter.
                    if (updater != null)
                    {
                        updater.Shutdown();
                    }

                    if ( listener != null )
                    {
                        listener.Shutdown();
                    }

                    DeadlineLoggerMiddleware.DisposeLogStream();

                    _shutdownCompleted = true;
                }

                // ShutdownHttp runs again in finally; it does nothing once the host reports
                // Shutdown.
                ShutdownHttp( httpServerHost );
                return Exit(rcsManager, Application2.SuccessCode);
            }
            catch ( PortReservedException e)
            {
                // The port is in use; this path returns the error code and relies on finally to
                // stop the host.
                Trace2.WriteLine( string.Format( "The port {0} is already being used.\n\nA Deadline Remote Connection Server or Deadline Proxy Server may already be running, or another application may already be using port {0}.", e.Port ) );
                Trace2.WriteLine( string.Format( "\nDetails: {0}", e.Message ) );
                return Exit(rcsManager, Application2.ErrorCode);
            }
            catch ( Exception e )
            {
                Trace2.WriteLine( "Main: Exception caught in main loop, exiting: " + ExceptionUtils.ToString( e ) );
                ShutdownHttp( httpServerHost );
                return Exit(rcsManager, Application2.ErrorCode );
            }
            finally
            {
                if ( bootstrapTask != null )
                {
                    bootstrapTask.Wait();
                }
                // Runs on every return path, including the early information exit, where the null
                // host makes it do nothing.
                ShutdownHttp( httpServerHost );
            }
        }
        /// <summary>
        /// Runs once per second until shutdown, doing time-gated maintenance on the main thread.
        /// </summary>
        private static void MainLoop(IHttpServer httpServerHost, RCSManager rcsManager )
        {
            AlarmReporter alarmReporter = new AlarmReporter();

            bool logCounters = DeadlineConfig.GetRemoteConnectionServerLogCounters();
            if (logCounters )
            {
                Trace2.WriteLine("Configured to periodically log all counters");
            }
            
            // Starting every deadline at MinValue makes all three tasks run on the first pass;
            // after that logs are purged every 5 minutes, idempotency records hourly and counters
            // every 60 seconds.
            DateTime proxyLogPurgeTime = DateTime2.MinValue;
            DateTime idempotencyPurgeTime = DateTime2.MinValue;
            DateTime logNetworkCountersTime = DateTime2.MinValue;

            while (!_shutdownRequested)
            {
                // MainLoop also ends when the host reports Shutdown, for example after RCSListener
                // stops it.
                if ( httpServerHost.Shutdown )
                {
                    break;
                }

                if (proxyLogPurgeTime < DateTime.Now)
                {
                    // Retention is re-read from network settings on each purge, so changes apply
                    // without restart; a history length of 7 keeps seven days of logs.
                    rcsManager.PurgeLogs( TimeSpan.FromDays( rcsManager.DataController.SettingsStorage.GetRecentNetworkSettings().ProxyLogHistoryLength ) );
                    proxyLogPurgeTime = DateTime.Now.AddMinutes(5);
                }

                if (idempotencyPurgeTime < DateTime.Now)
                {
                    // This is here to prevent an async issue that can cause the connection to be closed while we're still doing work in this method
                    IdempotentRequestState.Instance.PurgeExpiredReponses().NiceResult();
                    idempotencyPurgeTime = DateTime.Now.AddHours(1);
                }

                if ( logNetworkCountersTime < DateTime.Now)
                {
                    // Each minute a snapshot is taken; logCounters decides whether the counters
                    // are also written to the log.
                    alarmReporter.LogAndMinuteSnapShot( logCounters );
                    logNetworkCountersTime = DateTime.Now.AddSeconds( 60 );
                }

                // The one-second sleep sets how long a shutdown request can take to be noticed.
                Thread2.SleepAndPump( 1000 );
            }
        }

        /// <summary>
        /// Creates the trace log and sets the HTTP request-logging switches; the first trace lines
        /// go to the new log.
        /// </summary>
        private static void SetupLogging(RCSManager rcsManager, bool networkSettingsVerbose, bool logCalls, bool logAPICaches)
        {
            // The writer is attached to the manager before the first Trace2 lines so the header
            // lands in the new log.
            var tempTraceLogWriter = new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, RcsLogName, true);
            rcsManager.SetTraceLogWriter(tempTraceLogWriter);
            Trace2.WriteLine( DeadlineConfig.ApplicationName );
            Trace2.WriteLine( string.Format( "Connected to \"{0}\"", rcsManager.DataController.RepositoryStorage.Root ) );

            // Verbose logging writes each API call to this log (see DeadlineLoggerMiddleware).
            HttpServerContext.EnableRequestDataLogging |= networkSettingsVerbose;
            // Call logging forces request logging on and opens the separate "rcs-api-calls"
            // stream, which Main closes after MainLoop.
            if (logCalls)
            {
                HttpServerContext.EnableRequestDataLogging = true;
                DeadlineLoggerMiddleware.InitializeLogStream(DeadlineClientPath.DeadlineClientLogs, "rcs-api-calls");
            }
            if (logAPICaches)
            {
                APICacheLogger.EnableAPICacheLogging = true;
            }
        }

        /// <summary>
        /// Retries the repository connection every 10 seconds until it succeeds, WaitOnInput
        /// returns true or shutdown is requested; returns whether a connection was made.
        /// </summary>
        private static bool AttemptConnectionsToSources(RCSManager rcsManager)
        {

            bool exitLoop = false;
            bool connected = false;
            while (!exitLoop)
            {
                connected = false;
                try
                {
                    // Only database connection and config exceptions are retried; any other
                    // exception goes up to Main's general catch, which exits with the error code.
                    rcsManager.Connect(ConnectionType.Any, true);
                    connected = true;
                }
                catch (DatabaseConnectionException ex)
                {
                    Trace2.WriteLine(string.Format("Could not connect to Deadline Repository: {0}\nDeadline Remote Connection Server will try to connect again in {1} seconds...", ex.Message, 10));
                    exitLoop = InputReader.WaitOnInput(null, true, 10000);
                }
                catch (DeadlineConfigException ex)
                {
                    Trace2.WriteLine(string.Format("Could not connect to Deadline Repository: {0}\nDeadline Remote Connection Server will try to connect again in {1} seconds...", ex.Message, 10));
                    exitLoop = InputReader.WaitOnInput(null, true, 10000);
                }

                // Checking _shutdownRequested lets a termination signal end the retries, which
                // then return false.
                if (exitLoop || connected || _shutdownRequested)
                {
                    break;
                }
            }

            return connected;

        }

        /// <summary>
        /// Initialize HTTP or HTTPS server to serve RCS API and potentially RCS styling resources.
        /// </summary>
        private static IHttpServer BootstrapHttp( HttpsServerSettings settings )
        {
            // With TLS on, the TLS port and "https" are used; otherwise the HTTP port and "http".
            int port = settings.ServingTls ? settings.TlsPort : settings.HttpPort;
            bool loopbackOnly = settings.LocalOnly;
            string httpType = !settings.ServingTls ? "http" : "https";
            string httpListeningAddress = settings.ListeningIP.ToString();

            IHttpServer host = new HttpServer<DeadlineRCS.ASPNet.RCSStartup>( loopbackOnly, httpListeningAddress, port, httpType, settings, false );
            host.Start();

            Trace2.WriteLine( "Using ASP.Net Core server." );
            Trace2.WriteLine( $"Listening for {httpType} requests on {httpListeningAddress} port {port}, loopbackOnly {loopbackOnly}..." );
            return host;
        }

        private static RCSListener InitializeTcpListener( IHttpServer httpServerHost )
        {
            // Initialize runs before listener.Port is read, then the process ID and that port are
            // recorded in config.
            RCSListener listener = new RCSListener( httpServerHost );
            listener.Initialize();
            DeadlineConfig.SetRemoteConnectionServerProcessID( System.Diagnostics.Process.GetCurrentProcess().Id );
            DeadlineConfig.SetRemoteConnectionServerListeningPort( listener.Port );
            return listener;
        }
        private static RCSUpdater InitializeRCSUpdater( IHttpServer httpServerHost, RCSManager rcsManager, HttpsServerSettings settings )
        {
            RCSUpdater updater = new RCSUpdater( httpServerHost, rcsManager, settings );
            updater.Initialize(); 
            return updater;
        }
        
        /// <summary>
        /// Accepts null because startup can fail before the host exists, and skips Stop when the
        /// host already reports Shutdown, so repeated calls are harmless.
        /// </summary>
        private static void ShutdownHttp( IHttpServer httpServerHost )
        {
            if ( httpServerHost != null )
            {
                if ( !httpServerHost.Shutdown )
                {
                    httpServerHost.Stop();
                }
            }
        }

        /// <summary>
        /// Disconnects the manager if one exists, stops call metrics and disposes event counters;
        /// the mutex is released in finally even if Disconnect throws, and exitCode is returned
        /// unchanged.
        /// </summary>
        private static int Exit(RCSManager rcsManager, int exitCode)
        {
            try
            {
                if ( rcsManager != null )
                {
                    rcsManager.Disconnect();
                }

                NetworkCallLogger.TrackCallMetrics = false;
                _deadlineEventSource?.Dispose();
                _deadlineEventSource = null;

                _shutdownCompleted = true;

                return exitCode;
            }
            finally
            {
                Process2.ReturnApplicationMutex();
            }

        }

        /// <summary>
        /// Blocks the termination handler's thread, polling every 500 ms, until Main or Exit has
        /// marked shutdown complete.
        /// </summary>
        private static void RequestClose()
        {
            _shutdownRequested = true;
            while (!_shutdownCompleted )
            {
               Thread.Sleep( 500 );
            }
        }

        private static void OnProcessTerminated( object sender, EventArgs e )
        {
            RequestClose();
        }
    }

    public class RCSListener : ListenerThread
    {
        IHttpServer m_server;

        /// <summary>
        /// The listener cannot work without a host to stop, so a null server is rejected at
        /// construction.
        /// </summary>
        public RCSListener( IHttpServer server ) : base( 10000 )
        {
            if ( server == null )
            {
                throw new ArgumentNullException( "server" );
            }
            m_server = server;
        }

        /// <summary>
        /// The socket is always closed after the reply. A shutdown request stops the shared host
        /// and returns the fixed success token; any other command throws, and the reply becomes
        /// "Failure: " plus the exception text.
        /// </summary>
        protected override string HandleMessage( string message, Socket socket, out bool closeSocket )
        {
            string responseMsg = "~!*%MagicToken%";
            closeSocket = true;

            try
            {
                RemoteCommandType commandType;
                string dataStr;
                RemoteCommandUtils.SplitCommand( message, out commandType, out dataStr );

                switch ( commandType )
                {
                    case RemoteCommandType.RCS_ShutdownRequest:
                        m_server.Stop();
                        break;
                    default:
                        throw new Exception("Invalid command: " + commandType.ToString() );
                }
            }
            catch ( Exception e )
            {
                responseMsg = "Failure: " + ExceptionUtils.ToString( e );
            }

            return responseMsg;
        }

    }
}
