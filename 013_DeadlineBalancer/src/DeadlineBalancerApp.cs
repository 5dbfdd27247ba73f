/*
 * Starts, stops or runs the Balancer process from a parsed command line. Run chooses GUI or
 * headless mode from flags and configuration, then either sends a stop command to the local
 * Balancer and waits for its process, or takes the startup port lock, refuses to run beside
 * another instance, and initializes the manager and trace logging. In GUI mode control passes to a
 * Python main-window script; headless, it retries the repository connection every 10 seconds,
 * purges old files, claims the primary role if none exists, then blocks on a thread running
 * BalancerMainLoop. Exit is the shared teardown and ends the process through Environment.Exit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics;

using FranticX;
using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Collections;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;
using FranticX.Interop;
using FranticX.Management;
using FranticX.Threading;
using FranticX.Utils;

using Deadline;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Configuration.Plugins;
using Deadline.Controllers;
using Deadline.IO;
using Deadline.RemoteCommands;
using Deadline.Scripting;

namespace DeadlineBalancer
{
    public class DeadlineBalancerApp
    {
        internal static int Run(CommandLineParser parser)
        {
            // Makes the invariant culture the default for threads created from here on, so number
            // and date formatting does not follow the machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            DeadlineScriptManager scriptManager = null;
            // The catch blocks below read this flag; a startup error is shown in a Python message
            // box only if GUI mode was wanted and the script manager came up.
            bool useGui = true;

            try
            {
                ConsoleUtils.AttachConsoleWindowIfNeeded(parser);

                if (ConsoleUtils.ParserInformationRequested(parser))
                {
                    // Help, about or version output was requested, so no Balancer is started; Exit
                    // still runs the full teardown.
                    return Exit(Application2.SuccessCode);
                }

                // GUI mode needs all three flags absent; for example "-s" alone turns it off,
                // since a shutdown request never opens a window.
                useGui = parser.GetFlag("-nogui") == false && parser.GetFlag("-shutdown") == false && parser.GetFlag("-s") == false;
                string uiPath = Path.Combine(DeadlineClientPath.DeadlinePythonBin, "UI");

                if (useGui)
                {
                    try
                    {
                        DeadlineConfig.InitCurrentDirectory();
                        scriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                        scriptManager.AddSearchPath(uiPath);
                        scriptManager.ImportModule("DeadlineUI.Forms.GeneralForms", false);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("An error occurred while trying to initialize Deadline's Python Engine:\n" + exception.ToString());
                        // A Python engine failure is not fatal; with the manager null, later
                        // startup errors are rethrown without a dialog.
                        scriptManager = null;
                    }
                }

                // The configured no-GUI mode can also disable the GUI; it is checked after the
                // Python engine setup, so that setup may already have run.
                useGui = useGui && DeadlineConfig.GetNoGuiMode() == false;

                try
                {
                    // The handler only writes the exception to the trace log.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
                    Console.WriteLine("reason: " + ExceptionUtils.ToString(ex));
                }

                BalancerManager manager = BalancerManager.GetInstance();
                // Read before the shutdown branch, because a stop request is sent to the Balancer
                // listening on this local port.
                int port = DeadlineConfig.GetBalancerListeningPort();

                manager.AboutText = DeadlineConfig.GetAboutText();
                DeadlineConfig.InitApplication(false, false);
                libc.SetProcessName(DeadlineConfig.BalancerAppName);

                if (parser.GetFlag("-shutdown") || parser.GetFlag("-s"))
                {
                    try
                    {
                        Console.WriteLine("Stopping Balancer");
                        MessageCollection errorMessages;
                        ExceptionCollection errorExceptions;
                        // The returned error messages and exceptions are not inspected; the wait
                        // below decides whether the old process is gone.
                        RemoteCommandUtils.SendLocalCommandToApplication(port, RemoteCommandType.BalancerStop, out errorMessages, out errorExceptions);

                        try
                        {
                            int processId = DeadlineConfig.GetBalancerProcessID();
                            if (processId > 0)
                            {
                                var process = Process.GetProcessById(processId);
                                // Waits up to 30000 ms, which is 30 seconds, for the recorded
                                // process, then kills it if it is still running.
                                if (process.WaitForExit(30000) == false)
                                {
                                    Console.WriteLine("Balancer failed to exit after 30 seconds, killing it...");
                                    process.Kill();
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    catch (Exception shutdownBalancerException)
                    {
                        Console.WriteLine(String2.BuildString("Could not shutdown Balancer because: ", ExceptionUtils.ToString(shutdownBalancerException)));
                    }

                    // The shutdown path reports success even when stopping failed.
                    return Exit(Application2.SuccessCode);
                }

                try
                {
                    // The port lock is held across the active-instance check and manager
                    // initialization, and released afterwards; Exit also unlocks it, so the early
                    // error returns below release it too.
                    DeadlineConfig.LockApplicationStartupPort();
                }
                catch (DeadlineStartupException e)
                {
                    Console.WriteLine(e?.ToString() + " Balancer will now shutdown.");
                    return Exit(Application2.ErrorCode);
                }

                if (ActiveApplicationChecks.CheckIfBalancerIsActive())
                {
                    Console.WriteLine("Another Balancer instance is already running. Balancer will now shutdown.");
                    return Exit(Application2.ErrorCode);
                }

                manager.Initialize(parser);
                DeadlineConfig.UnlockApplicationStartupPort();
                
                // The trace log writer is created only after manager initialization and writes
                // under the client logs folder with "deadlinebalancer" in its name.
                TraceLogWriter traceLogWriter = new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, "deadlinebalancer", true, false, true, true, true, new string[] { DeadlineConfig.ApplicationName });
                manager.SetTraceLogWriter(traceLogWriter);

                // Set before PluginManager.GetInstance is first called in the connection loop, so
                // plugins are handled as Balancer plugins.
                PluginManager.s_versionType = VersionType.BALANCER;

                if (useGui)
                {
                    // Resolves to UI/DeadlineBalancer/Forms/MainWindowBalancer.dpy; once the
                    // module call returns, Run falls through to Exit with success.
                    string pythonScriptPath = Path.Combine(Path.Combine(Path.Combine(uiPath, "DeadlineBalancer"), "Forms"), "MainWindowBalancer.dpy");
                    DeadlineScriptManager windowScriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                    windowScriptManager.AddSearchPath(uiPath);
                    windowScriptManager.CreateModuleFromFile(pythonScriptPath, "__main__");
                }
                else
                {
                    // Attach to the termination handlers.
                    ComputerSystem.SetupTerminationHandlers(delegate (object sender, EventArgs e)
                    {
                        // A termination signal only asks the Balancer to stop; BalancerMainLoop
                        // carries out the shutdown.
                        Shutdown();
                    });

                    Trace2.WriteLine("Connecting to repository...");

                    // Retries indefinitely, but only on DeadlineConfigException; any other error
                    // goes to the outer catch and ends startup.
                    while (true)
                    {
                        try
                        {
                            manager.Connect();
                            manager.GetEventManager();
                            manager.AutoConfigureLocalSettings(false, true);
                            PluginManager.GetInstance();
                            break;
                        }
                        catch (DeadlineConfigException ex)
                        {
                            Trace2.WriteLine(String2.BuildString("Could not connect to Deadline Repository: ", ex.Message, Environment.NewLine, "Deadline Balancer will try to connect again in 10 seconds..."));
                            Thread2.SleepAndPump(10000);
                        }
                    }

                    Trace2.WriteLine(String2.BuildString("Connected to repository at:  ", manager.DataController.RepositoryStorage.Root));

                    DeadlineLog balancerLog = new DeadlineLog();
                    manager.RegisterBalancerLog(balancerLog);

                    var networkSettings = manager.DataController.SettingsStorage.GetRecentNetworkSettings();
                    Trace2.WriteLine("Purging old logs and temp files");
                    // History lengths are in days; a value of 7 purges Balancer logs older than
                    // seven days.
                    manager.PurgeLogs(TimeSpan.FromDays(networkSettings.BalancerLogHistoryLength));
                    manager.PurgeTempFolder(TimeSpan.FromDays(networkSettings.TempFolderHistoryLength));

                    // Make this balancer the primary if there is none
                    if (manager.DataController.BalancerStorage.GetPrimaryBalancerSettings(true) == null)
                    {
                        // Looks up this Balancer by its own name; if it has no stored settings, no
                        // primary is set.
                        BalancerSettings ownBalancerSettings = manager.DataController.BalancerStorage.GetBalancerSettings(manager.Balancer.BalancerName, true);
                        if (ownBalancerSettings != null)
                        {
                            Trace2.WriteLine("Setting this balancer as the primary because there is currently no primary balancer.");
                            ownBalancerSettings.PrimaryBalancer = true;
                            manager.DataController.BalancerStorage.SaveBalancerSettings(ownBalancerSettings);
                            // Clears cached settings so the Balancer picks up the new primary
                            // flag.
                            manager.Balancer.InvalidateBalancerSettings();
                        }
                    }

                    // Initialize runs only when the mode update reports the init state; a
                    // configuration reload is then awaited by polling every 100 ms.
                    manager.Balancer.UpdateMode();
                    if (manager.Balancer.Mode == WorkerThreadMode.MODE_INIT)
                    {
                        manager.Balancer.Initialize();
                    }

                    while (manager.Balancer.Mode == WorkerThreadMode.MODE_RELOADCONFIGURATION)
                    {
                        manager.Balancer.UpdateMode();
                        Thread2.SleepAndPump(100);
                    }

                    Thread mainThread = Thread2.CreateThread(BalancerMainLoop);
                    mainThread.Start();
                    // Join blocks Run until the main loop ends, after which Run reaches Exit with
                    // success.
                    mainThread.Join();
                }
            }
            catch (DeadlineConfigException ex)
            {
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Configuration Error", String2.BuildString(ex.Message, "\n\nDeadline Balancer will now exit."), 20 });
                    }
                    catch { }
                }

                // Rethrown to Main, which traces the error and exits with the error code.
                throw ex;
            }
            catch (Exception ex)
            {
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Startup Error", String2.BuildString(ex.ToString(), "\n\nDeadline Balancer will now exit."), 20 });
                    }
                    catch { }
                }

                // Same as above for all other errors, where the dialog shows the full exception
                // text instead of only the message.
                throw ex;
            }

            return Exit(Application2.SuccessCode);
        }

        /// <summary>
        /// Main thread function started when the Balancer is ready; runs until shutdown is requested and complete.
        /// </summary>
        static void BalancerMainLoop()
        {
            BalancerManager manager = BalancerManager.GetInstance();

            // Main Loop
            while (manager.ShutdownRequested == false || manager.ShutdownComplete == false)
            {
                // The Balancer is re-read on each pass rather than cached before the loop.
                Balancer balancer = manager.Balancer;
                balancer.UpdateMode();

                // Forwards a Balancer-side request, such as one from the termination handler, to
                // the manager; the manager check stops ShutdownBalancer from being called again
                // once the manager records the request.
                if (manager.Balancer.ShutdownRequested && manager.ShutdownRequested == false)
                {
                    manager.ShutdownBalancer();
                }

                // Polls every 250 ms until the manager reports shutdown both requested and
                // complete.
                Thread.Sleep(250);
            }
        }

        static private void ReportBalancerInfo()
        {
            BalancerManager manager = BalancerManager.GetInstance();
            Balancer balancer = manager?.Balancer;
            if (balancer != null)
            {
                // Marks the Balancer as stopping before reporting; does nothing when no Balancer
                // exists.
                balancer.Status = BalancerStatus.Stopping;
                balancer.ReportBalancerInfo();
            }
        }

        /// <summary>
        /// Clean and exit down the balancer (with ExitCode value => environment ExitCode )
        /// </summary>
        /// <param name="exitCode">The code represent application ExitCode</param>
        /// <returns></returns>
        protected static int Exit(int exitCode)
        {
            // Released first so a new instance can start even if the later teardown steps fail.
            DeadlineConfig.UnlockApplicationStartupPort();

            PluginManager.GetInstance()?.UnloadPlugin();

            // Reported before disconnecting, while the connection used for reporting is still
            // open.
            ReportBalancerInfo();

            DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
            NetworkCallLogger.TrackCallMetrics = false;
            // Environment.Exit ends the process, so the return below exists only to let callers
            // write "return Exit(...)".
            Environment.Exit(exitCode);
            return exitCode;
        }
        
        static private void Shutdown()
        {
            BalancerManager manager = BalancerManager.GetInstance();
            if (manager?.Balancer != null)
            {
                // Only requests shutdown; the main loop performs it.
                manager.Balancer.RequestShutdown();
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Any failure while formatting or logging is swallowed so the handler never throws
                // itself.
                Exception ex = (Exception)e.ExceptionObject;
                string message = ExceptionUtils.ToString(ex, true, true);

                Trace2.WriteLine($"An unhandled exception occurred: {message}");
            }
            catch { }
        }
    }
}
