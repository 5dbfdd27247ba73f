/*
 * Runs the web service as a console process. It parses arguments and starts the Python runtime,
 * handles information flags and console setup, then locks the startup port. It then checks that no
 * other instance is running and retries the repository connection, sets up logging, and starts the
 * ASP.NET Core server. After that it releases the port and polls a service loop until shutdown.
 * Console and termination handlers on other threads stop the main thread through shared volatile
 * flags. ExitApplication ends every exit path through Environment.Exit.
 */
using DeadlineWebService.ASPNet;
using DeadlineWebService.Middleware;

using FranticX;
using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Database;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;
using FranticX.Interop;
using FranticX.IO;
using FranticX.Management;
using FranticX.Threading;
using FranticX.Utils;

using Deadline;
using Deadline.ASPNet;
using Deadline.ASPNet.CommonMiddleware;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Diagnostics;
using Deadline.IO;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Deadline.RCS.Http.Logging;
using Deadline.RCS.Http;
using Deadline.RCS;

class WebServiceProgram
{
    /// <summary>
    /// Base log file name handed to TraceLogWriter, which writes into the client logs directory.
    /// </summary>
    public const string LogFileName = "deadlinewebservice";

    /// <summary>
    /// Set by the termination handler, ConsoleCtrlHandler and OnClose on other threads;
    /// RunWebService checks it before entering the loop, and the service loop checks it on every
    /// pass.
    /// </summary>
    private static volatile bool _s_shutdown = false;
    /// <summary>
    /// Set once the service loop has finished or in ExitApplication; OnClose spins on it so a
    /// close-event handler does not return before cleanup is done.
    /// </summary>
    private static volatile bool _s_isExitComplete = false;
    /// <summary>
    /// Ends the repository connect retry loop; set by input during a retry wait or by the signal
    /// handlers, and when it is still true after the loop, startup is abandoned.
    /// </summary>
    private static volatile bool _s_dbFailBreak = false;
    /// <summary>
    /// Console input mode captured before QuickEdit is disabled; it stays null when -allowquickedit
    /// is given, and ExitApplication then restores nothing.
    /// </summary>
    private static uint? _s_origInputConsoleMode = null;
    /// <summary>
    /// The handler delegates live in static fields so they stay referenced for as long as the
    /// native console holds them.
    /// </summary>
    private static Kernel32.ConsoleCtrlEventHandler _s_consoleCtrlHandler;
    private static Kernel32.ConsoleCtrlEventHandler _s_quickEditModeHandler;

    private static uint? OriginalInputConsoleMode
    {
        get { return _s_origInputConsoleMode; }
        set { _s_origInputConsoleMode = value; }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Invariant culture becomes the default for every new thread, so formatting and parsing do
        // not depend on the machine locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        try {
            
            // -------------------------------------------------------------
            // Set up the Python environment
            // -------------------------------------------------------------
            var parser = CommandLineArguments(args);
            // The -py-ver setting, if given, goes to the resolver, and the Python runtime is
            // initialised before any other Deadline setup.
            var version = DeadlinePythonRuntime.ResolvePythonVersion(DeadlineApplication.WebService, parser.GetSetting("-py-ver"));
            DeadlinePythonRuntime.Initialize(version);

            // -------------------------------------------------------------
            // SetupCommandParser
            // -------------------------------------------------------------
            var shouldExit = SetupCommandParserBehavior(parser);
            if (shouldExit) {
                // Information flags such as -help end the process with the success code and
                // without the shutdown message.
                return ExitApplication(Application2.SuccessCode, true);
            }

            SetupExitHandlers();

            // -------------------------------------------------------------
            // Initialize the application
            // -------------------------------------------------------------
            DeadlineConfig.InitApplication(true, false);

            // -------------------------------------------------------------
            // Lock the startup port
            // -------------------------------------------------------------
            try {
                // This lock is held through startup; RunWebService releases it once the server is
                // running, and ExitApplication releases it on every exit.
                DeadlineConfig.LockApplicationStartupPort();
            }
            catch (DeadlineStartupException err) {
                Console.WriteLine($"{err} Web service will now shutdown.");
                return ExitApplication(Application2.ErrorCode);
            }

            // -------------------------------------------------------------
            // Make sure that Service is not running.  Additionally, get the DataController before grabbing the EventManager
            // -------------------------------------------------------------
            shouldExit = ShouldExitAfterDatabaseConnection();
            if (shouldExit) {
                return ExitApplication(Application2.ErrorCode);
            }

            // Logging is set up only after the connection, because it writes out the connected
            // repository root.
            SetupLogging(parser);

            // Blocks until shutdown is requested; a normal return falls through to the success
            // exit below.
            RunWebService(parser);
        }
        catch (Exception err) 
        {
            Trace2.WriteLine(err.Message);
            Trace2.WriteLine("Press Enter to exit...");
            // Repeats 1000 ms waits until WaitOnInput returns true, so the error stays on screen
            // until the user responds.
            while (!InputReader.WaitOnInput(null, true, 1000))
            {
                // ignore
            }
            return ExitApplication(Application2.ErrorCode);
        }
        return ExitApplication(Application2.SuccessCode);
    }

    private static void SetupExitHandlers()
    {
        try {
            // This handler only logs; it does not stop the runtime from terminating the process.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }
        catch (Exception ex) {
            Trace2.WriteLine("Could not attach a handler for unhandled exceptions. Program may not terminate cleanly if an exception is thrown.");
            // A failed attachment is logged and startup continues.
            Trace2.WriteLine("Reason: " + ExceptionUtils.ToString(ex));
        }

        // Termination signals break the repository retry loop and end the service loop.
        ComputerSystem.SetupTerminationHandlers(new EventHandler((o, e) => { LooseDatabaseConnectionExceptionHandler(); _s_shutdown = true; }));
    }

    // This is windows specific implementation. This method is also used
    // to possibly reset the QuickEdit mode, so each instance of the web
    // service disables it.
    private static bool SetupCommandParserBehavior(CommandLineParser parser)
    {
        ConsoleUtils.AttachConsoleWindowIfNeeded(parser);

        if (ConsoleUtils.ParserInformationRequested(parser)) {
            return true;
        }

        // The original input mode is stored before QuickEdit is turned off, so ExitApplication can
        // put it back.
        if (!parser.GetFlag("-allowquickedit")) {
            // Disable QuickEdit mode
            OriginalInputConsoleMode = ConsoleUtils.GetInputConsoleModeWindowsOnly();    // Store the original console input mode to restore later
            ConsoleUtils.DisableQuickEditModeWindowsOnly();
        }

        // See https://github.com/dotnet/corefx/issues/19589
        ComputerSystem.WMIBackgroundEnabled = true;
        // Reuses the delegate already stored, if any, so repeated calls register the same
        // instance.
        _s_quickEditModeHandler = _s_quickEditModeHandler ?? CloseEventHandler;
        Kernel32.SetConsoleCtrlHandler(_s_quickEditModeHandler, true);

        // Set up the error handling
        try {
            // These flags ask Windows not to show critical-error and fault dialog boxes; failing
            // to set them is logged and is not fatal.
            Kernel32.SetErrorMode(Kernel32.SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX);
        }
        catch (Exception e) {
            Trace2.WriteLine("Could not set error mode to \"SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX\"");
            Trace2.WriteLine("Reason: " + ExceptionUtils.ToString(e));
        }

        try {
            // Windows calls console control handlers last-registered first, so this handler is
            // asked before CloseEventHandler; returning true for an event keeps it from being
            // passed further.
            _s_consoleCtrlHandler = _s_consoleCtrlHandler ?? ConsoleCtrlHandler;
            // SetConsoleCtrlHandler returns false on failure, and the Win32 last-error message is
            // logged instead of aborting.
            if (!Kernel32.SetConsoleCtrlHandler(_s_consoleCtrlHandler, true)) {
                Trace2.WriteLine("Could not set ConsoleCtrlHandler");
                Trace2.WriteLine("Reason: " + Kernel32.GetLastErrorMessage());
            }
        }
        catch (Exception ex) {
            Trace2.WriteLine("Could not set ConsoleCtrlHandler");
            Trace2.WriteLine("Reason: " + ExceptionUtils.ToString(ex));
        }

        // False tells Main to continue with startup.
        return false;
    }

    private static CommandLineParser CommandLineArguments(string[] args)
    {
        // The parser starts from the HTTP server settings parser for the web service owner, so
        // server options are parsed together with the flags added here.
        var parser = HttpsServerSettings.SetupCommandLineParser(HttpsServerSettings.HttpServerOwner.WebService);
        parser.AddFlag("-about", "Specify this flag to show the about message");
        parser.AddFlag("-help", "Specify this flag to show the command line usage");
        parser.AddFlag("-version", "Specify this flag to show the current version information");
        parser.AddFlag("-log-api-calls", "Specify this flag to enable detailed logging of API requests.");
        parser.AddFlag("-no-log-api-calls", "Specify this flag to prevent detailed logging of API requests.");
        parser.AddFlag("-log-api-caches", $"Specify this flag to enable periodic logging of API caches every {APICacheLogger.IntervalMinutes} minutes.");
        parser.AddFlag("-no-log-api-caches", "Specify this flag to prevent periodic logging of API caches.");
        parser.AddSetting("-py-ver", "Specify the Python version for this WebService instance to use");
        parser.AddFlag("-console", "Specify this flag to attach a console window to the main process");
        parser.AddFlag("-allowquickedit", "If this flag is specified, Quick-Edit mode will not be disabled on the current console.");
        // Parsing happens only after every flag and setting has been defined.
        parser.ParseArguments(args);
        return parser;
    }

    /// <summary>
    /// Returns true when startup must stop: either another web service instance is active, or the
    /// connection retries were abandoned.
    /// </summary>
    private static bool ShouldExitAfterDatabaseConnection()
    {   
    
        // -------------------------------------------------------------
        // Make sure that Service is not running.  Additionally, get the DataController before grabbing the EventManager
        // -------------------------------------------------------------
        DeadlineApplicationManager.CreateBaseInstance(DeadlineApplication.WebService);

        // Grab any settings that were parsed on the command line...
        var applicationMgr = DeadlineApplicationManager.GetBaseInstance();
        applicationMgr.AboutText = DeadlineConfig.GetAboutText(null);

        // Only allow one instance of the web service to run on each machine
        if (ActiveApplicationChecks.CheckIfWebServiceIsActive()) {
            Trace2.WriteLine("Another Web Service instance is already running. Web Service will now shutdown.");
            return true;
        }

        // Each DatabaseConnectionException or DeadlineConfigException is logged, then WaitOnInput
        // waits up to 10000 ms and its result decides whether to give up; other exception types
        // propagate to Main's catch.
        while (!_s_dbFailBreak)
        {
            try {
                // Connect to the repository.
                DeadlineApplicationManager.GetBaseInstance().Connect();
                break;
            }
            catch (DatabaseConnectionException connectEx) {
                Trace2.WriteLine($"Could not connect to Deadline Repository: {connectEx.Message}{Environment.NewLine}Deadline Web Service will try to connect again in 10 seconds...");
                _s_dbFailBreak = InputReader.WaitOnInput(null, true, 10000);
            }
            catch (DeadlineConfigException confEx) {
                Trace2.WriteLine($"Could not connect to Deadline Repository: {confEx.Message}{Environment.NewLine}Deadline Web Service will try to connect again in 10 seconds...");
                _s_dbFailBreak = InputReader.WaitOnInput(null, true, 10000);
            }
        }
        
        // Retries were abandoned without a connection, so Main exits with the error code.
        if (_s_dbFailBreak) {
            return true;
        }

        DeadlineApplicationManager.GetBaseInstance().GetEventManager();
        return false;
    }    

    private static void SetupLogging(CommandLineParser parser)
    {
        // By default API Call logging will be disabled.
        bool enableAPILogging = DeadlineConfig.GetWebServiceLogApiCalls();
        // Either the configured value or -log-api-calls turns API call logging on.
        if (enableAPILogging || parser.GetFlag("-log-api-calls")) {
            enableAPILogging = true;
        }

        // -no-log-api-calls overrides both sources; for example, a config value of true plus both
        // flags still gives false.
        if (parser.GetFlag("-no-log-api-calls")) {
            enableAPILogging = false;
        }

        // Enable API Cache logging if it is specified by an environment variable or a parser option.
        bool enableAPICacheLogging = DeadlineConfig.GetWebServiceLogApiCaches() || parser.GetFlag("-log-api-caches");
        // The same precedence applies to cache logging: the disabling flag always wins.
        if (parser.GetFlag("-no-log-api-caches")) {
            enableAPICacheLogging = false;
        }

        // -------------------------------------------------------------
        // Create and set a log file for the web service
        // -------------------------------------------------------------
        DeadlineApplicationManager.GetBaseInstance().SetTraceLogWriter(
            new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, LogFileName, true,
                false, true, true, true));

        // Verify which repository we ended up connecting to so we have a log of it.
        Trace2.WriteLine(DeadlineConfig.ApplicationName);
        // Records which repository root the connection resolved to, using the DataController of
        // the connected base instance.
        Trace2.WriteLine($"Connected to \"{DeadlineApplicationManager.GetBaseInstance().DataController.RepositoryStorage.Root}\"");

        if (enableAPILogging) {
            HttpServerContext.EnableRequestDataLogging = true;
            // The API call log stream is named webservice-api-calls and sits in the client logs
            // directory; RunWebService disposes it after the service loop.
            DeadlineLoggerMiddleware.InitializeLogStream(DeadlineClientPath.DeadlineClientLogs, "webservice-api-calls");
        }

        if (enableAPICacheLogging) {
            APICacheLogger.EnableAPICacheLogging = true;
        }
    }

    /// <summary>
    /// Server settings come from the same parser. The startup port is released only after the
    /// server has started. If shutdown was already requested, the loop is skipped and the finally
    /// block stops the server.
    /// </summary>
    private static void RunWebService(CommandLineParser parser)
    { 
        IHttpServer server = null;
        try
        {
            var settings = HttpsServerSettings.ParseSettings(parser, 0, false, HttpsServerSettings.HttpServerOwner.WebService);
            // Continue to run
            server = SetupAspNetServer(settings);

            // Release the startup port.
            DeadlineConfig.UnlockApplicationStartupPort();

            // Hang on remote connection server until we get shutdown message
            if (!_s_shutdown)
            {
                RunServiceLoop(server);
                // The log stream is disposed only on this normal path, after the loop has ended.
                DeadlineLoggerMiddleware.DisposeLogStream();
                _s_isExitComplete = true;
            }
        }
        catch (Exception err)
        {
            Trace2.WriteLine("Could not start the web service: " + err.Message);
            // ExitApplication logs the shutdown and calls Environment.Exit with the error code.
            ExitApplication(Application2.ErrorCode, false);
            throw;
        }
        finally
        {
            // StopServer accepts null, which is what server still holds when SetupAspNetServer
            // threw before returning.
            StopServer(server);
        }
    }

    /// <summary>
    /// Polls about once a second until the shutdown flag is set or the server reports it has shut
    /// down. Every five minutes it purges old logs, and every sixty seconds it logs an alarm and
    /// counter snapshot.
    /// </summary>
    private static void RunServiceLoop(IHttpServer server)
    {
        AlarmReporter reporter = new AlarmReporter();
        // With counter logging enabled, each minute snapshot also logs every counter.
        bool logCounters = DeadlineConfig.GetRemoteConnectionServerLogCounters();
        if (logCounters)
        {
            Trace2.WriteLine("Configured to periodically log all counters");
        }
        DateTime nextDailyPurgeTime = DateTime2.MinValue;
        DateTime nextMinuteTime = DateTime2.MinValue;

        while (!_s_shutdown && !server.Shutdown)
        {
            if (nextDailyPurgeTime < DateTime.Now)
            {
                // Use a DataController to purge logs
                DeadlineApplicationManager applicationManager = DeadlineApplicationManager.GetBaseInstance();
                // Without a DataController the purge is skipped, but the timer below still moves
                // on.
                if (applicationManager.DataController != null)
                {
                    // The history length is read as a number of days; for example, a value of 7
                    // passes TimeSpan.FromDays(7) to PurgeLogs.
                    applicationManager.PurgeLogs(TimeSpan.FromDays(applicationManager.DataController.SettingsStorage.GetRecentNetworkSettings().WebServiceLogHistoryLength));
                }

                // Despite the variable name, the next purge is scheduled five minutes ahead.
                nextDailyPurgeTime = DateTime.Now.AddMinutes(5);
            }

            if (nextMinuteTime < DateTime.Now)
            {
                // Log everything (including performance counters)
                reporter.LogAndMinuteSnapShot(logCounters);
                nextMinuteTime = DateTime.Now.AddSeconds(60);
            }
            // The one-second sleep bounds how quickly the loop notices a shutdown request.
            Thread2.SleepAndPump(1000);
        }
    }

    private static void StopServer(IHttpServer server)
    {
        // Skips Stop when the server has already shut itself down.
        if (server is not null && !server.Shutdown)
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Releases the startup port, restores the console input mode, disconnects from the repository
    /// and ends the process with exitCode.
    /// </summary>
    private static int ExitApplication(int exitCode, bool suppressShutdownMessage = false)
    {
        if (!suppressShutdownMessage)
        {
            Trace2.WriteLine("Web Service Shutting Down...");
        }

        DeadlineConfig.UnlockApplicationStartupPort();
        
        // Restore the original console input mode
        if (OriginalInputConsoleMode.HasValue) {
            ConsoleUtils.SetConsoleInputModeWindowsOnly(OriginalInputConsoleMode.Value);
        }

        // Close all our connections.
        DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
        NetworkCallLogger.TrackCallMetrics = false;
        
        // Need to set a flag to indicate we are shutting down here so the console close event handler can wait indefinitly for us to reset.
        _s_isExitComplete = true;

        // Exit with the passed in exit code to set the ERRORLEVEL variable obviously.
        Environment.Exit(exitCode);
        // Environment.Exit does not return, so this statement only satisfies the int return type.
        return exitCode;
    }

    private static IHttpServer SetupAspNetServer(HttpsServerSettings settings)
    {
        bool shouldServeTls = settings.ServingTls;
        // With TLS on, the server uses https and TlsPort; otherwise it uses http and HttpPort.
        string protocol = shouldServeTls ? "https" : "http";
        string listeningIP = settings.ListeningIP.ToString();
        int port = shouldServeTls ? settings.TlsPort : settings.HttpPort;
        bool loopbackOnly = settings.LocalOnly;

        // The process id and listening port are written to the configuration before the server
        // starts.
        DeadlineConfig.SetWebServiceProcessID(Process.GetCurrentProcess().Id);
        DeadlineConfig.SetWebServiceListeningPort(port);

        IHttpServer server = new HttpServer<WebServiceStartup>(loopbackOnly, listeningIP, port, protocol, settings, false);
        server.Start();
        
        Trace2.WriteLine("Using ASP.Net Core server.");
        Trace2.WriteLine($"Listening for {protocol} requests on {listeningIP} port {port} loopbackOnly {loopbackOnly}...");

        return server;
    }

    #region Event Handling and Signals

    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try {
            // If ExceptionObject is not an Exception, the cast throws, the catch below swallows
            // it, and nothing is logged.
            Exception exception = (Exception)e.ExceptionObject;
            Trace2.WriteLine("An unhandled exception occurred: " + ExceptionUtils.ToString(exception, true, true));
        }
        catch // Trace does not guarantee that this is thread safe so I try-catch all of it.
        {
            // Do Nothing.
        }
    }

    private static void LooseDatabaseConnectionExceptionHandler()
    {
        // Called from the termination handler so that a pending repository retry loop stops
        // waiting and gives up.
        _s_dbFailBreak = true;
    }

    private static bool ConsoleCtrlHandler(Kernel32.CtrlType ctrlType)
    {
        // Ctrl+C, close, logoff and shutdown set both flags and report the event as handled; other
        // types, such as Ctrl+Break, return false and go on to the next handler.
        switch (ctrlType) {
            case Kernel32.CtrlType.CTRL_C_EVENT:
            case Kernel32.CtrlType.CTRL_CLOSE_EVENT:
            case Kernel32.CtrlType.CTRL_LOGOFF_EVENT:
            case Kernel32.CtrlType.CTRL_SHUTDOWN_EVENT:
                _s_dbFailBreak = true;
                _s_shutdown = true;
                // We signal that we want to shutdown and then sleep for 10s
                // to give the method time to exit.
                Thread.Sleep(10000);
                return true;
        }
        return false;
    }

    private static bool CloseEventHandler(Kernel32.CtrlType sig)
    {
        // Unlike ConsoleCtrlHandler, this handler also takes Ctrl+Break, and it blocks in OnClose
        // before reporting the event as handled.
        switch (sig) {
            case Kernel32.CtrlType.CTRL_C_EVENT:
            case Kernel32.CtrlType.CTRL_BREAK_EVENT:
            case Kernel32.CtrlType.CTRL_CLOSE_EVENT:
            case Kernel32.CtrlType.CTRL_LOGOFF_EVENT:
            case Kernel32.CtrlType.CTRL_SHUTDOWN_EVENT:
                OnClose();
                return true;
        }

        return false;
    }
    
    private static void OnClose()
    {
        _s_shutdown = true;
        // Polls every 500 ms with no timeout, so the handler thread waits for as long as cleanup
        // takes.
        while (!_s_isExitComplete) {
            Thread.Sleep( 500 );
        }
    }
    #endregion
}
