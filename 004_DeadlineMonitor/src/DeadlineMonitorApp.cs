/*
 * RunMonitor starts the Monitor from parsed command-line flags and returns only through Exit. It
 * first tries to load the Python UI module, hooks unhandled-exception logging, and sets up the
 * MonitorManager singleton, its log writer, termination handlers and application config. The
 * listening port then serves two purposes: the shutdown flags use it to stop a running Monitor,
 * and a normal start uses it to refuse a second instance unless -new is given. After the manager
 * threads start, the method runs either a headless mode (console UI or a polling loop) or the
 * main-window script. The static ScriptManager is shared by the error dialogs and Exit, and
 * ExitHeadless is how OnShutdown ends the polling loop.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using FranticX;
using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Collections;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Profiling;
using FranticX.Diagnostics.Tracing;
using FranticX.Interop;
using FranticX.IO;
using FranticX.Management;
using FranticX.Net;
using FranticX.Threading;
using FranticX.Units;
using FranticX.Utils;
using FranticX.Xml;
using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Applications.Consoles;
using Deadline.IO;
using Deadline.Monitor;
using Deadline.RemoteCommands;
using Deadline.Scripting;
using Deadline.Slaves;

namespace DeadlineMonitor
{
    public class DeadlineMonitorApp
    {
        /// <summary>
        /// Begun before the manager is created and ended after its threads start, so the logged
        /// "Time to initialize" covers manager setup, config and the instance checks.
        /// </summary>
        private static ProfilingSection StartupProfileSection = new ProfilingSection("Monitor Startup", "Initialization");
        /// <summary>
        /// Set when the UI module loads, or created later just before the main window script runs;
        /// Exit shuts it down whenever it is non-null.
        /// </summary>
        private static DeadlineScriptManager ScriptManager = null;
        /// <summary>
        /// Written only by OnShutdown and read once per second by the -test-nogui loop.
        /// </summary>
        private static bool ExitHeadless = false;

        internal static int RunMonitor(CommandLineParser commandLine)
        {
            // Sets invariant culture as the default for threads that have not set their own, so
            // formatting does not depend on the machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            // Becomes true only after the GeneralForms import succeeds; both catch blocks use it
            // to decide whether a message box can be shown.
            bool uiInitialized = false;
            try
            {
                ConsoleUtils.AttachConsoleWindowIfNeeded(commandLine);
                // Returns before any manager or script state exists, so Exit has nothing to shut
                // down or disconnect.
                if (ConsoleUtils.ParserInformationRequested(commandLine))
                {
                    return Exit(FranticX.Applications.Application2.SuccessCode);
                }

                NetworkCallLogger.TrackCallMetrics = commandLine.GetFlag("-log-api-calls");

                bool testNogui = commandLine.GetFlag("-test-nogui");
                bool nogui = commandLine.GetFlag("-nogui");
                // The headless modes and the shutdown switch all skip loading the Python UI.
                // Later, skipUi also selects the headless path instead of the main window.
                bool skipUi = testNogui || commandLine.GetFlag("-shutdown") || commandLine.GetFlag("-s") || nogui;
                // The same folder is used as the script search path and as the root for
                // MainWindow.dpy.
                string panelsPath = Path.Combine(DeadlineClientPath.DeadlinePythonBin, "UI");
                if (!skipUi)
                {
                    // Any failure here leaves uiInitialized false, so later startup errors are
                    // rethrown without a dialog.
                    try
                    {
                        DeadlineConfig.InitCurrentDirectory();
                        ScriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                        ScriptManager.AddSearchPath(panelsPath);
                        ScriptManager.ImportModule("DeadlineUI.Forms.GeneralForms", false);
                        //This method should throw an ImportException if it can't find the module
                        uiInitialized = true;
                    }
                    catch { }
                }
                try
                {
                    // The handler only writes the exception to the trace log.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
                }
                catch (Exception e)
                {
                    Trace2.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
                    Trace2.WriteLine("reason: " + ExceptionUtils.ToString(e));
                }
                StartupProfileSection.Begin();
                //Disable multithreaded xml
                XmlUtils.Multithreading = false;
                // The same singleton is fetched again in Shutdown, so both refer to one manager.
                MonitorManager mm = MonitorManager.GetInstance();

                mm.AboutText = DeadlineConfig.GetAboutText(null);
                mm.Initialize(commandLine);

                try
                {
                    // An access failure is rethrown with a reinstall hint, and the original is
                    // kept as the inner exception.
                    TraceLogWriter logwriter = new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, "deadlinemonitor", true, false, true, true, true, DeadlineConfig.ApplicationName );
                    mm.SetTraceLogWriter(logwriter);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessException("An error occurred while initializing the log writer: " + ex.Message + "\n\nPlease try reinstalling Deadline Client.", ex);
                }

                // On a termination signal, Shutdown asks the manager to shut down and turns off
                // call-metric tracking.
                ComputerSystem.SetupTerminationHandlers(delegate { Shutdown(); });

                //Must come after the tracelogger starts or else the default settings won't be written to the deadline.ini file
                DeadlineConfig.InitApplication(false, false);

                libc.SetProcessName(DeadlineConfig.MonitorAppName);

                // One port both shows whether a Monitor is already running and receives the
                // shutdown command.
                int port = DeadlineConfig.GetMonitorListeningPort();
                //check for command line switches

                if (commandLine.GetFlag("-shutdown") || commandLine.GetFlag("-s"))
                {
                    try
                    {
                        // A port of 0 or below, or a port nobody holds, falls through to "No
                        // Monitor to shutdown".
                        if (port > 0 && SocketUtils.IsSocketInUse(port))
                        {
                            Trace2.WriteLine("Stopping Monitor");
                            // The messages and exception results are not inspected; the method
                            // then waits on the process instead.
                            RemoteCommandUtils.SendLocalCommandToApplication(port, RemoteCommandType.ShutdownLauncher, out MessageCollection messages, out ExceptionCollection exception);

                            try
                            {
                                // The PID comes from config; Process.GetProcessById throws if the
                                // process is already gone, and the surrounding catch absorbs that.
                                int monitorPid = DeadlineConfig.GetMonitorProcessID();
                                if (monitorPid > 0)
                                {
                                    Process monitorProcess = Process.GetProcessById(monitorPid);
                                    // Waits 30000 ms, which is 30 seconds, before forcing the
                                    // process to end.
                                    if (!monitorProcess.WaitForExit(30000))
                                    {
                                        Trace2.WriteLine("Monitor failed to exit after 30 seconds, killing it...");
                                        monitorProcess.Kill();
                                    }
                                }
                            }
                            catch (Exception e) { }
                        }
                        else
                        {
                            Trace2.WriteLine("No Monitor to shutdown");
                        }
                    }
                    catch (SocketException ex)
                    {
                        // Even after this message, the shutdown path exits with the success code.
                        Console.WriteLine("A SocketException occurred while checking if the port number " + port.ToString() + " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                    }
                    catch (Exception e) { }
                    return Exit(FranticX.Applications.Application2.SuccessCode);
                }

                // Single-instance check: without -new, a port already in use ends startup with the
                // error code, while a SocketException only prints a hint and startup continues.
                if (!commandLine.GetFlag("-new"))
                {
                    try
                    {
                        if (SocketUtils.IsSocketInUse(port))
                        {
                            Trace2.WriteLine("Another Monitor is already running. Use the '-new' flag to start a new Monitor.");
                            return Exit(FranticX.Applications.Application2.ErrorCode);
                        }
                    }
                    catch (SocketException ex)
                    {
                        Console.WriteLine("A SocketException occurred while checking if the port number " + port.ToString() + " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                    }
                }

                // Threads start only after the shutdown and instance checks, so a rejected or
                // shutdown-only run never starts them.
                mm.StartThreads();

                StartupProfileSection.End();
                Trace2.WriteLine("Time to initialize: " + UnitFormatters.TimeFormatter.ToString(StartupProfileSection.TimeSpan.TotalSeconds));

                // Because the shutdown flags returned earlier, skipUi is true here only for -nogui
                // or -test-nogui.
                if (skipUi)
                {
                    // Lets a shutdown request set ExitHeadless so the polling loop below stops.
                    mm.ShutdownRequested += OnShutdown;

                    Trace2.WriteLine("Scanning for auto configuration");
                    AutoConfiguration.AutoConfigRepository();

                    // Connection choice: -repository wins over -rcs, and -rcs wins over
                    // -proxyserver; if all three are empty, the configured defaults are used. For
                    // example, no -repository, an empty -rcs and "-proxyserver host" give a
                    // RemoteConnectionServer connection to "host".
                    String repositoryPath = mm.CommandLineArgs.GetSetting("-repository");
                    String proxyServerName = mm.CommandLineArgs.GetSetting("-rcs");
                    if (String.IsNullOrEmpty(proxyServerName))
                    {
                        proxyServerName = mm.CommandLineArgs.GetSetting("-proxyserver");
                    }

                    RepositoryConnectionSettings settings;
                    if (!String.IsNullOrEmpty(repositoryPath))
                    {
                        settings = new RepositoryConnectionSettings(ConnectionType.Direct, repositoryPath);
                    }
                    else if (!String.IsNullOrEmpty(proxyServerName))
                    {
                        settings = new RepositoryConnectionSettings(ConnectionType.RemoteConnectionServer, proxyServerName);
                    }
                    else
                    {
                        settings = DeadlineConfig.GetDefaultConnectionSettings();
                    }

                    mm.Connect(settings, true);
                    mm.AutoConfigureLocalSettings(false, true);

                    // -nogui hands control to the console UI; -test-nogui starts every storage
                    // updating and polls instead.
                    if (nogui)
                    {
                        HeadlessMonitor.Run(mm);
                    }
                    else
                    {
                        mm.DataController.JobStorage.StartAutoUpdating(false);
                        mm.DataController.SlaveStorage.StartAutoUpdating(false);
                        mm.DataController.PulseStorage.StartAutoUpdating(false);
                        mm.DataController.BalancerStorage.StartAutoUpdating(false);
                        mm.DataController.LimitGroupStorage.StartAutoUpdating(false);
                        mm.DataController.SettingsStorage.StartAutoUpdating();
                        mm.DataController.CloudStorage.StartAutoUpdating();
                        mm.DataController.DashStorage.StartResourceTrackerAutoUpdating();

                        // Every 1000 ms it flushes the job, slave and limit-group caches and pumps
                        // pending work, until OnShutdown sets the flag; control then falls through
                        // to Exit.
                        while (!ExitHeadless)
                        {
                            mm.DataController.JobStorage.FlushCache();
                            mm.DataController.SlaveStorage.FlushCache();
                            mm.DataController.LimitGroupStorage.FlushCache();
                            Thread2.SleepAndPump(1000);
                        }
                    }
                }
                else
                {
                    // Resolves to <panelsPath>/DeadlineMonitor/Forms/MainWindow.dpy.
                    string script = Path.Combine(Path.Combine(Path.Combine(panelsPath, "DeadlineMonitor"), "Forms"), "MainWindow.dpy");
                    
                    // Null here only if GetInstance failed in the earlier UI-loading try; if so,
                    // the manager is created again without importing GeneralForms.
                    if (ScriptManager == null)
                    {
                        ScriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                        ScriptManager.AddSearchPath(panelsPath);
                    }

                    // Loading the module runs the main window script.
                    ScriptManager.CreateModuleFromFile(script);
                }
            }
            catch (DeadlineConfigException ex)
            {
                // The dialog is shown only if GeneralForms loaded, and a failing dialog is ignored
                // so that the configuration exception still propagates.
                if (uiInitialized)
                {
                    try
                    {
                        ScriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageCritical", "Deadline Configuration Error", String2.BuildString(ex.Message, "\n\nDeadline Monitor will now exit."));
                    }
                    catch { }
                }

                // "throw ex" resets the stack trace. The caller still gets this exception type,
                // and MonitorLauncher reports it as a configuration error.
                throw ex;
            }
            catch (Exception ex)
            {
                // Same dialog handling as above, with a startup-error title.
                if (uiInitialized)
                {
                    try
                    {
                        ScriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageCritical", "Deadline Startup Error", String2.BuildString(ex.Message, "\n\nDeadline Monitor will now exit."));
                    }
                    catch { }
                }

                throw ex;
            }

            //Only exit when the monitor returns control to this method.
            return Exit(FranticX.Applications.Application2.SuccessCode);
        }

        /// <summary>
        /// Teardown order: stop the script engine, disconnect the base application manager if one
        /// exists, stop call-metric tracking, then end the process with exitCode.
        /// </summary>
        protected static int Exit(int exitCode)
        {
            if (ScriptManager != null)
            {
                ScriptManager.Shutdown();
            }

            DeadlineApplicationManager manager = DeadlineApplicationManager.GetBaseInstance();
            if (manager != null)
            {
                manager.Disconnect();
            }
            
            NetworkCallLogger.TrackCallMetrics = false;

            Environment.Exit(exitCode);
            return exitCode;
        }

        /// <summary>
        /// Runs from the termination handlers registered during startup.
        /// </summary>
        private static void Shutdown()
        {
            MonitorManager.GetInstance().Shutdown(true);
            NetworkCallLogger.TrackCallMetrics = false;
        }

        /// <summary>
        /// Logs the full exception; the catch keeps a failed cast or a logging error from throwing
        /// inside the handler.
        /// </summary>
        private static void OnUnhandledException(object source, UnhandledExceptionEventArgs args)
        {
            try
            {
                Exception e = (Exception)args.ExceptionObject;
                Trace2.WriteLine("An unhandled exception occurred: " + ExceptionUtils.ToString(e, true, true));
            }
            catch { }
        }

        /// <summary>
        /// Subscribed to ShutdownRequested only on the headless path.
        /// </summary>
        private static void OnShutdown()
        {
            ExitHeadless = true;
        }
    }
}
