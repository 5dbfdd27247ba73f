/// <summary>
/// Runs the License Forwarder as a console process. It parses flags and installs an exception
/// handler, an error mode and console-control handlers, then locks a startup port and validates or
/// prompts for an SSL certificate path before connecting the manager and starting the forwarder.
/// Main then polls for "quit" or "q" and purges logs every five minutes, while a background thread
/// calls UpdateMode at a configured interval. Both loops, the control handler and the termination
/// handlers share the s_shutdown flag. Every return from Main goes through EndProgram, which
/// unlocks the port, restores the console input mode, reports Shutdown status and exits the
/// process.
/// </summary>
internal class Program {
    /// <summary>
    /// Read by both loops and set to true by the control handler, the termination handler, the
    /// status thread and the input loop; nothing in this class sets it back to false.
    /// </summary>
    private static bool s_shutdown;
    /// <summary>
    /// Stays null unless Quick-Edit was disabled, so EndProgram restores the input mode only when
    /// it was changed.
    /// </summary>
    private static System.Nullable<uint> s_savedInputMode;
    /// <summary>
    /// Held in a static field so the delegate passed to native SetConsoleCtrlHandler stays
    /// reachable and is not garbage collected while Windows can still call it.
    /// </summary>
    private static FranticX.Interop.Kernel32.ConsoleCtrlEventHandler s_consoleCtrlHandler;
    [System.STAThread]
    private static int Main(string[] args) {
        // Threads that do not set their own culture format numbers and dates invariantly.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try {
            FranticX.Applications.Consoles.CommandLineParser parser = new FranticX.Applications.Consoles.CommandLineParser(FranticX.Applications.Consoles.CommandLineParserErrorMode.IncludeUsage, false, null);
            parser.AddFlag("-about", "Specify this flag to show the about message");
            parser.AddFlag("-help", "Specify this flag to show the command line usage");
            parser.AddFlag("-version", "Specify this flag to show the current version information");
            parser.AddFlag("-verbose", "Specify this flag to enable verbose logging.");
            parser.AddSetting("-sslpath", "Specify this flag to set the SSL Path for the License Forwarder");
            parser.AddFlag("-allowquickedit", "If this flag is specified, Quick-Edit mode will not be disabled on the current console.");
            parser.AddFlag("-console", "Specify this flag to attach a console window to the main process");
            parser.ParseArguments(args);
            Deadline.Applications.Consoles.ConsoleUtils.AttachConsoleWindowIfNeeded(parser);
            // When about, help or version output is requested, the program exits with the success
            // code and passes true, so "Shutting Down" is not printed.
            if (Deadline.Applications.Consoles.ConsoleUtils.ParserInformationRequested(parser)) {
                return EndProgram(FranticX.Applications.Application2.SuccessCode, true);
            }
            bool verboseLogging = parser.GetFlag("-verbose");
            if (!parser.GetFlag("-allowquickedit")) {
                // The current mode is captured before Quick-Edit is disabled, because it cannot be
                // restored afterwards otherwise.
                s_savedInputMode = Deadline.Applications.Consoles.ConsoleUtils.GetInputConsoleModeWindowsOnly();
                Deadline.Applications.Consoles.ConsoleUtils.DisableQuickEditModeWindowsOnly();
            }
            try {
                System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            } catch (System.Exception e) {
                FranticX.Diagnostics.Trace2.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
                FranticX.Diagnostics.Trace2.WriteLine(FranticX.String2.BuildString("reason: ", FranticX.Utils.ExceptionUtils.ToString(e)));
            }
            try {
                FranticX.Interop.Kernel32.SetErrorMode(FranticX.Interop.Kernel32.SEM_FAILCRITICALERRORS | FranticX.Interop.Kernel32.SEM_NOGPFAULTERRORBOX);
            } catch (System.Exception e) {
                FranticX.Diagnostics.Trace2.WriteLine("could not set error mode to \"SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX\"");
                FranticX.Diagnostics.Trace2.WriteLine(FranticX.String2.BuildString("reason: ", FranticX.Utils.ExceptionUtils.ToString(e)));
            }
            try {
                // Returning true marks the event as handled. Returning false for any other control
                // type passes it on to the next handler in the chain.
                s_consoleCtrlHandler = (e) => {
                    switch (e) {
                        case FranticX.Interop.Kernel32.CtrlType.CTRL_C_EVENT:
                        case FranticX.Interop.Kernel32.CtrlType.CTRL_BREAK_EVENT:
                        case FranticX.Interop.Kernel32.CtrlType.CTRL_CLOSE_EVENT:
                        case FranticX.Interop.Kernel32.CtrlType.CTRL_LOGOFF_EVENT:
                        case FranticX.Interop.Kernel32.CtrlType.CTRL_SHUTDOWN_EVENT:
                            // The console handles cleaning itself up within 5 seconds. Let's pause to allow that to finish.
                            s_shutdown = true;
                            // The handler returns only after this sleep. The main loop checks
                            // s_shutdown at least once per one-second input wait, so this gives it
                            // time to stop the forwarder and run EndProgram.
                            System.Threading.Thread.Sleep(10000);
                            return true;
                    }
                    return false;
                };
                // A false result means registration failed. The reason comes from the last Win32
                // error, and the failure is only logged, so startup continues.
                if (!FranticX.Interop.Kernel32.SetConsoleCtrlHandler(s_consoleCtrlHandler, true)) {
                    FranticX.Diagnostics.Trace2.WriteLine("could not set ConsoleCtrlHandler");
                    FranticX.Diagnostics.Trace2.WriteLine(FranticX.String2.BuildString("reason: ", FranticX.Interop.Kernel32.GetLastErrorMessage()));
                }
            } catch (System.Exception e) {
                FranticX.Diagnostics.Trace2.WriteLine("could not set ConsoleCtrlHandler");
                FranticX.Diagnostics.Trace2.WriteLine(FranticX.String2.BuildString("reason: ", FranticX.Utils.ExceptionUtils.ToString(e)));
            }
            // Termination signals only raise the flag, and the main loop does the actual cleanup.
            FranticX.Management.ComputerSystem.SetupTerminationHandlers(
                (sender, e) => {
                    s_shutdown = true;
                }
            );
            Deadline.Configuration.DeadlineConfig.InitApplication(true, false);
            try {
                // The locked port acts as a startup guard. If it cannot be taken,
                // DeadlineStartupException ends the program with the error code.
                Deadline.Configuration.DeadlineConfig.LockApplicationStartupPort();
            } catch (Deadline.Configuration.DeadlineStartupException e) {
                System.Console.WriteLine(e + " License Forwarder will now shutdown.");
                return EndProgram(FranticX.Applications.Application2.ErrorCode, false);
            }

            /// Create Forwarder Manager
            if (Deadline.Applications.ActiveApplicationChecks.CheckIfLicenseForwarderIsActive()) {
                FranticX.Diagnostics.Trace2.WriteLine("Another License Forwarder instance is already running. License Forwarder will now shutdown.");
                return EndProgram(FranticX.Applications.Application2.ErrorCode, false);
            }

            // A path given on the command line is stored first, so the value read back and
            // validated below is the configured one.
            if (parser.GetSetting("-sslpath") != null) {
                Deadline.Configuration.DeadlineConfig.SetSSLPathForLicenseForwarder(parser.GetSetting("-sslpath"));
            }
            string sslPath = Deadline.Configuration.DeadlineConfig.GetSSLPathForLicenseForwarder();
            if (!Deadline.LicenseForwarder.LicenseForwarder.ValidateSSLPath(sslPath)) {
                bool valid = false;
                // Input is trimmed, so " q " becomes "q" and ends the program with the error code.
                // A null from ReadLine, meaning input ended, leaves the loop with sslPath null and
                // nothing saved. A TimeoutException restarts the iteration and prints the prompt
                // again.
                while (!valid) {
                    try {
                        FranticX.Diagnostics.Trace2.WriteLine("The SSL Certificate at '" + sslPath + "' was not found or is invalid.");
                        FranticX.Diagnostics.Trace2.WriteLine("Enter a valid SSL Certificate path: ");

                        if (FranticX.Environment2.IsAcceptingInput()) {
                            sslPath = System.Console.ReadLine();
                        } else {
                            FranticX.Diagnostics.Trace2.WriteLine("Exiting due to environment not accepting input.");
                            return EndProgram(FranticX.Applications.Application2.ErrorCode, false);
                        }
                        if (sslPath == null) {
                            valid = true;
                        } else {
                            sslPath = sslPath.Trim();
                            if (sslPath.Equals("quit") || sslPath.Equals("q")) {
                                return EndProgram(FranticX.Applications.Application2.ErrorCode, false);
                            }
                            valid = Deadline.LicenseForwarder.LicenseForwarder.ValidateSSLPath(sslPath);
                            if (valid) {
                                // Only a path that passes validation is saved to the
                                // configuration.
                                Deadline.Configuration.DeadlineConfig.SetSSLPathForLicenseForwarder(sslPath);
                            }
                        }
                    } catch (System.TimeoutException) {
                        continue;
                    }
                }
            }

            // The manager is a singleton. It is connected first, then initialized with the parser,
            // and only then given the trace log writer.
            Deadline.LicenseForwarder.LicenseForwarderManager appManager = Deadline.LicenseForwarder.LicenseForwarderManager.GetInstance();
            appManager.Connect(Deadline.Configuration.DeadlineConfig.GetDefaultConnectionSettings(), true);
            appManager.AboutText = Deadline.Configuration.DeadlineConfig.GetAboutText(null);
            appManager.Initialize(parser);
            FranticX.Diagnostics.Tracing.TraceLogWriter logWriter = new FranticX.Diagnostics.Tracing.TraceLogWriter(Deadline.IO.DeadlineClientPath.DeadlineClientLogs, "deadlinelicenseforwarder", true, false, true, true, true, Deadline.Configuration.DeadlineConfig.ApplicationName);
            appManager.SetTraceLogWriter(logWriter);

            // The forwarder shares the manager's DataController. VerboseLogging is assigned only
            // when the flag is on, so otherwise it keeps its default.
            Deadline.LicenseForwarder.LicenseForwarder instance = new Deadline.LicenseForwarder.LicenseForwarder(appManager.DataController);
            if (verboseLogging) {
                instance.VerboseLogging = verboseLogging;
            }
            instance.StartLicenseForwarder(parser);

            // Don't actually need this port any longer, so open it up for other License Forwarder instances.
            Deadline.Configuration.DeadlineConfig.UnlockApplicationStartupPort();

            // Register License forwarder
            if (instance.IsRunning) {
                // Only a running instance is registered, and GetLicenseForwarder later returns it
                // to the status thread and to Shutdown.
                Deadline.LicenseForwarder.LicenseForwarder.RegisterLicenseForwarder(instance);
            }

            Deadline.Applications.DeadlineLog logMonitor = new Deadline.Applications.DeadlineLog();
            // When the forwarder asks for its log history, it receives the text from logMonitor.
            instance.LicenseForwarderLogHistoryProvider += logMonitor.GetLogText;
            
            // Setup the thread to report the current mode of the license forwarder
            FranticX.Threading.Thread2.CreateThread(delegate() {
                // If no forwarder was registered, this is null. The thread then skips straight to
                // setting s_shutdown, which also ends the main loop.
                Deadline.LicenseForwarder.LicenseForwarder licenseForwarder = Deadline.LicenseForwarder.LicenseForwarder.GetLicenseForwarder();
                if (licenseForwarder != null) {
                    int updateInterval = licenseForwarder.DataController.SettingsStorage.GetRecentNetworkSettings().LicenseForwarderInfoUpdateInterval;
                    while (!licenseForwarder.ShutdownRequested && !s_shutdown) {
                        licenseForwarder.UpdateMode();
                        // The interval is in seconds, so a setting of 30 sleeps 30000 ms between
                        // UpdateMode calls.
                        System.Threading.Thread.Sleep(updateInterval * 1000);
                    }
                }
                // However this thread stops, through ShutdownRequested, the shared flag or a
                // missing forwarder, it signals the main loop to stop too.
                s_shutdown = true;
            }).Start();
            
            // Starting from the minimum date makes the first loop iteration purge immediately.
            System.DateTime nextPurge = FranticX.DateTime2.MinValue;
            while (!s_shutdown) {
                // Waits up to 1000 ms for "quit" or "q", which bounds how long a flag set
                // elsewhere goes unnoticed.
                if (FranticX.IO.InputReader.WaitOnInput(new System.Collections.Generic.List<string> { "quit", "q" }, true, 1000)) {
                    s_shutdown = true;
                }

                // Purge all the old logs periodically
                if (nextPurge < System.DateTime.Now) {
                    // History length is in days, so a value of 7 purges logs older than seven
                    // days. The next purge is scheduled five minutes later.
                    appManager.PurgeLogs(System.TimeSpan.FromDays(appManager.DataController.SettingsStorage.GetRecentNetworkSettings().LicenseForwarderLogHistoryLength));
                    nextPurge = System.DateTime.Now.AddMinutes(5);
                }
            }
            instance.Shutdown();
            // Shutdown only makes the request. The loop then waits for IsRunning to turn false,
            // pumping messages every 200 ms.
            while (instance.IsRunning) {
                FranticX.Threading.Thread2.SleepAndPump(200);
            }
        } catch (System.Exception e) {
            // Configuration errors show just their message, while any other exception is logged
            // with its full ToString text.
            string err = e is Deadline.Configuration.DeadlineConfigException
                       ? "Deadline Configuration Error: " + e.Message
                       : "An Unexpected Error Occurred:" + e.ToString();

            FranticX.Diagnostics.Trace2.WriteLine(FranticX.String2.BuildString("Exception on Startup: ", err, System.Environment.NewLine, System.Environment.NewLine, "Deadline License Forwarder will now exit."));
            // Flushed before EndProgram, because Environment.Exit ends the process.
            FranticX.Diagnostics.Trace2.Flush();
            return EndProgram(FranticX.Applications.Application2.ErrorCode, false);
        }
        return EndProgram(FranticX.Applications.Application2.SuccessCode, false);
    }

    /// <summary>
    /// Order matters here. Status is reported before Disconnect closes the manager's connection,
    /// and Environment.Exit ends the process, so the return after it is never reached at run time.
    /// </summary>
    private static int EndProgram(int returnCode, bool versionRequested = false) {
        if (versionRequested == false) {
            FranticX.Diagnostics.Trace2.WriteLine("License Forwarder Shutting Down...");
        }
        // Runs on every path, including returns before the port was locked and after it was
        // already unlocked at startup.
        Deadline.Configuration.DeadlineConfig.UnlockApplicationStartupPort();

        if (s_savedInputMode != null) {
            Deadline.Applications.Consoles.ConsoleUtils.SetConsoleInputModeWindowsOnly(s_savedInputMode.Value);
        }
        Shutdown();

        Deadline.Applications.DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
        Deadline.IO.NetworkCallLogger.TrackCallMetrics = false;
        System.Environment.Exit(returnCode);
        return returnCode;
    }

    /// <summary>
    /// Does nothing when no forwarder was registered, for example after an early exit during
    /// startup.
    /// </summary>
    private static void Shutdown() {
        Deadline.LicenseForwarder.LicenseForwarder instance = Deadline.LicenseForwarder.LicenseForwarder.GetLicenseForwarder();
        if (instance != null) {
            instance.Status = Deadline.LicenseForwarder.LicenseForwarderStatus.Shutdown;
            instance.ReportLicenseForwarderInfo();
        }
    }

  /// <summary>
  /// Any failure while logging is swallowed. For example, if ExceptionObject is not an Exception,
  /// the cast throws, the catch absorbs it, and nothing is written.
  /// </summary>
  private static void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e) {
    try {
      System.Exception exception = (System.Exception)e.ExceptionObject;
      FranticX.Diagnostics.Trace2.WriteLine("An unhandled exception occurred: " + FranticX.Utils.ExceptionUtils.ToString(exception, true, true));
    } catch {
    }
  }
}
