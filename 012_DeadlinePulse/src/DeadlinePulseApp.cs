/*
 * Starts Deadline Pulse, either with a Python-scripted main window or headless, or asks a running
 * local Pulse to shut down when -shutdown or -s is given. CliMainMethod sets the culture, logging
 * and process name, then takes a startup-port lock, checks for another active instance and
 * initializes the PulseManager singleton. In headless mode it retries the repository connection,
 * purges old files, may claim the primary role, then blocks on a thread running PulseMainLoop.
 * Exit, which every return path goes through, marks the Pulse as yielding and releases shared
 * resources before terminating the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Globalization;
using System.Threading;
using FranticX;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Tracing;
using Deadline;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Scripting;
using Deadline.RemoteCommands;
using Deadline.Pulses;
using Deadline.IO;
using FranticX.Applications.Consoles;
using FranticX.Utils;
using FranticX.Net;
using FranticX.Collections;
using FranticX.Management;
using FranticX.Threading;
using FranticX.Interop;
using FranticX.Applications;

namespace DeadlinePulse
{
    public class DeadlinePulseApp
    {
        /// <summary>
        /// Returns only through Exit, which ends the process. Errors that escape are shown in a
        /// timed dialog when the GUI is possible and are then rethrown to the caller.
        /// </summary>
        internal static int CliMainMethod(CommandLineParser parser)
        {
            CultureInfo currentCulture;
            // Guarded so that a failure to obtain the invariant culture leaves the default thread
            // culture untouched rather than aborting startup.
            try
            {
                currentCulture = CultureInfo.InvariantCulture;
            }
            catch
            {
                currentCulture = null;
            }
            if (currentCulture != null)
            {
                CultureInfo.DefaultThreadCurrentCulture = currentCulture;
            }
            DeadlineScriptManager pythonEngine = null;
            bool useGui = true;
            try
            {
                ConsoleUtils.AttachConsoleWindowIfNeeded(parser);
                if (ConsoleUtils.ParserInformationRequested(parser))
                {
                    return Exit(Application2.SuccessCode);
                }
                // The GUI is wanted unless -nogui, -shutdown or -s is present; the shutdown flags
                // never show a window.
                useGui = !parser.GetFlag("-nogui") && !parser.GetFlag("-shutdown") && !parser.GetFlag("-s");
                string uiPath = Path.Combine(DeadlineClientPath.DeadlinePythonBin, "UI");
                // The engine is loaded early so the catch blocks below can show error dialogs. A
                // failure here only clears the engine, which disables those dialogs instead of
                // stopping startup.
                if (useGui)
                {
                    try
                    {
                        DeadlineConfig.InitCurrentDirectory();
                        pythonEngine = DeadlineScriptManager.GetInstance(null, true, false);
                        pythonEngine.AddSearchPath(uiPath);
                        pythonEngine.ImportModule("DeadlineUI.Forms.GeneralForms", false);
                    }
                    catch (Exception exception)
                    {
                        Trace2.WriteLine("An error occurred while trying to initialize Deadline's Python Engine:\n" + exception.ToString());
                        pythonEngine = null;
                    }
                }
                // The configured no-GUI mode can still force headless operation after the engine
                // was loaded, so pythonEngine may be non-null while useGui is false; both are
                // checked before any dialog is shown.
                useGui = useGui && !DeadlineConfig.GetNoGuiMode();
                try
                {
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
                }
                catch (Exception exception)
                {
                    Trace2.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
                    Trace2.WriteLine(String2.BuildString(new string[]
                    {
                        "reason: ",
                        ExceptionUtils.ToString(exception)
                    }));
                }
                PulseManager pulseManager = PulseManager.GetInstance();
                pulseManager.AboutText = DeadlineConfig.GetAboutText(null);
                // Creates the log writer under the client log folder with the "deadlinepulse" name
                // and hands it to the manager before application init, so the startup steps after
                // it can be traced.
                TraceLogWriter traceLogWriter = new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, "deadlinepulse", true, false, true, true, true, new string[]
                {
                    DeadlineConfig.ApplicationName
                });
                pulseManager.SetTraceLogWriter(traceLogWriter);
                DeadlineConfig.InitApplication(false, false);
                libc.SetProcessName(DeadlineConfig.PulseAppName);
                int pulseLocalListeningPort = DeadlineConfig.GetPulseLocalListeningPort();
                // Shutdown mode acts only when a positive local listening port is configured and
                // already in use, and it returns success whether or not a Pulse was found or
                // stopped.
                if (parser.GetFlag("-shutdown") || parser.GetFlag("-s"))
                {
                    try
                    {
                        if (pulseLocalListeningPort > 0 && SocketUtils.IsSocketInUse(pulseLocalListeningPort))
                        {
                            Trace2.WriteLine("Stopping Pulse");
                            MessageCollection messageCollection;
                            ExceptionCollection exceptionCollection;
                            // The returned messages and exceptions are ignored; success is judged
                            // only by whether the recorded process exits afterwards.
                            RemoteCommandUtils.SendLocalCommandToApplication(pulseLocalListeningPort, RemoteCommandType.ShutdownLocalPulse, out messageCollection, out exceptionCollection);
                            try
                            {
                                // Waits up to 30000 ms for the recorded process and kills it if it
                                // is still alive. Any failure here, such as the process having
                                // already exited, is swallowed.
                                int pulseProcessID = DeadlineConfig.GetPulseProcessID();
                                if (pulseProcessID > 0)
                                {
                                    var pulseProcess = Process.GetProcessById(pulseProcessID);
                                    if (!pulseProcess.WaitForExit(30000))
                                    {
                                        Trace2.WriteLine("Pulse failed to exit after 30 seconds, killing it...");
                                        pulseProcess.Kill();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            Trace2.WriteLine("No Pulse to shutdown");
                        }
                    }
                    catch (SocketException)
                    {
                        Console.WriteLine(String2.BuildString(new string[]
                        {
                            "A SocketException occurred while checking if the port number ",
                            pulseLocalListeningPort.ToString(),
                            " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly."
                        }));
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(String2.BuildString(new string[]
                        {
                            "Could not shutdown pulse because: ",
                            ExceptionUtils.ToString(exception)
                        }));
                    }
                    return Exit(Application2.SuccessCode);
                }
                // The startup port stays locked across the active-instance check and
                // pulseManager.Initialize and is unlocked right after. Failing to lock it ends the
                // process with the error code.
                try
                {
                    DeadlineConfig.LockApplicationStartupPort();
                }
                catch (DeadlineStartupException ex)
                {
                    Console.WriteLine($"{ex?.ToString()} Pulse will now shutdown.");
                    return Exit(Application2.ErrorCode);
                }
                if (ActiveApplicationChecks.CheckIfPulseIsActive())
                {
                    Trace2.WriteLine("Another Pulse instance is already running. Pulse will now shutdown.");
                    return Exit(Application2.ErrorCode);
                }
                pulseManager.Initialize(parser);
                DeadlineConfig.UnlockApplicationStartupPort();
                if (useGui)
                {
                    // After the main window script has been loaded as the __main__ module and the
                    // call returns, control falls through to the final Exit with the success code.
                    DeadlineScriptManager scriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                    scriptManager.AddSearchPath(uiPath);
                    string mainWindowScript = Path.Combine(Path.Combine(Path.Combine(uiPath, "DeadlinePulse"), "Forms"), "MainWindowPulse.dpy");
                    scriptManager.CreateModuleFromFile(mainWindowScript, "__main__");
                }
                else
                {
                    // In headless mode, process termination signals only request a shutdown from
                    // the Pulse; PulseMainLoop notices the request and carries it out.
                    ComputerSystem.SetupTerminationHandlers((sender, eventArgs) => HandleShutdown());
                    Trace2.WriteLine("Connecting to repository");
                    // Retries forever every 10 seconds, but only on DeadlineConfigException. Any
                    // other exception from connecting reaches the outer catch and ends startup.
                    for (;;)
                    {
                        try
                        {
                            pulseManager.Connect();
                            pulseManager.GetEventManager();
                            pulseManager.AutoConfigureLocalSettings(false, true);
                            break;
                        }
                        catch (DeadlineConfigException ex)
                        {
                            Trace2.WriteLine(String2.BuildString(new string[]
                            {
                                "Could not connect to Deadline Repository: ",
                                ex.Message,
                                Environment.NewLine,
                                "Deadline Pulse will try to connect again in 10 seconds..."
                            }));
                            Thread2.SleepAndPump(10000);
                        }
                    }
                    DeadlineLog pulseLog = new DeadlineLog();
                    pulseManager.RegisterPulseLog(pulseLog);
                    DeadlineNetworkSettings recentNetworkSettings = pulseManager.DataController.SettingsStorage.GetRecentNetworkSettings();
                    Trace2.WriteLine("Purging old logs and temp files");
                    // History lengths are read as days from the repository's recent network
                    // settings; for example a value of 7 becomes TimeSpan.FromDays(7).
                    pulseManager.PurgeLogs(TimeSpan.FromDays(recentNetworkSettings.PulseLogHistoryLength));
                    pulseManager.PurgeTempFolder(TimeSpan.FromDays(recentNetworkSettings.TempFolderHistoryLength));
                    // When no primary Pulse is recorded, this Pulse marks its own saved settings
                    // as primary. It skips this if it has no saved settings, or if it is an AWS
                    // Portal instance whose settings disallow a primary there.
                    if (pulseManager.DataController.PulseStorage.GetPrimaryPulseSettings(true) == null)
                    {
                        bool mayBePrimary = true;
                        if (DeadlineConfig.GetIsAWSPortalInstance())
                        {
                            var dawsSettings = pulseManager.DataController.DashStorage.GetDAWSSettings(true);
                            if (!dawsSettings.AllowAWSPortalPrimaryPulse)
                            {
                                mayBePrimary = false;
                            }
                        }
                        if (mayBePrimary)
                        {
                            PulseSettings pulseSettings = pulseManager.DataController.PulseStorage.GetPulseSettings(pulseManager.Pulse.PulseName, true);
                            if (pulseSettings != null)
                            {
                                Trace2.WriteLine("Setting this pulse as the primary because there is currently no primary pulse.");
                                pulseSettings.PrimaryPulse = true;
                                pulseManager.DataController.PulseStorage.SavePulseSettings(pulseSettings);
                            }
                        }
                    }
                    // A Pulse in Error mode is re-initialized once. The loop below then polls
                    // every 100 ms until the mode leaves Offline, and it has no timeout.
                    pulseManager.Pulse.UpdateMode();
                    if (pulseManager.Pulse.Mode == WorkerThreadMode.Error)
                    {
                        pulseManager.Pulse.Initialize();
                    }
                    while (pulseManager.Pulse.Mode == WorkerThreadMode.Offline)
                    {
                        pulseManager.Pulse.UpdateMode();
                        Thread2.SleepAndPump(100);
                    }
                    // The main thread blocks on Join until PulseMainLoop ends and then exits with
                    // the success code.
                    var pulseThread = Thread2.CreateThread(new ThreadStart(PulseMainLoop));
                    pulseThread.Start();
                    pulseThread.Join();
                }
            }
            catch (DeadlineConfigException ex)
            {
                if (useGui && pythonEngine != null)
                {
                    try
                    {
                        pythonEngine.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[]
                        {
                            "Deadline Configuration Error",
                            String2.BuildString(new string[]
                            {
                                ex.Message,
                                "\n\nDeadline Pulse will now exit."
                            }),
                            20
                        });
                    }
                    catch
                    {
                    }
                }
                // Rethrown so that Main logs it and exits with the error code.
                throw ex;
            }
            catch (Exception ex)
            {
                string text = ex.ToString();
                // Type-load and missing-file failures get a fixed explanation for the dialog;
                // other exceptions show their full text.
                if (ex is System.Reflection.ReflectionTypeLoadException)
                {
                    text = "A Type Load exception occurred when trying to run this application. This is often caused by a missing mono component.";
                }
                else if (ex is FileNotFoundException)
                {
                    text = String2.BuildString(new string[]
                    {
                        "A Missing Library exception occurred when trying to initialize the database connection. This is often caused by a missing mono component.\n\n",
                        ExceptionUtils.ToString(ex)
                    });
                }
                if (useGui && pythonEngine != null)
                {
                    try
                    {
                        pythonEngine.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[]
                        {
                            "Deadline Startup Error",
                            String2.BuildString(new string[]
                            {
                                text,
                                "\n\nDeadline Pulse will now exit."
                            }),
                            20
                        });
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            return Exit(Application2.SuccessCode);
        }
        /// <summary>
        /// Polls every 250 ms and runs until the manager reports both a shutdown request and its
        /// completion. When the Pulse itself has asked to shut down but the manager has not yet
        /// been told, for example after HandleShutdown, it starts ShutdownPulse; the manager's flag
        /// then keeps this from being repeated.
        /// </summary>
        private static void PulseMainLoop()
        {
            PulseManager pulseManager = PulseManager.GetInstance();
            while (!pulseManager.ShutdownRequested || !pulseManager.ShutdownComplete)
            {
                Pulse pulse = pulseManager.Pulse;
                pulse.UpdateMode();
                if (pulseManager.Pulse.ShutdownRequested && !pulseManager.ShutdownRequested)
                {
                    pulseManager.ShutdownPulse();
                }
                Thread.Sleep(250);
            }
        }
        /// <summary>
        /// Reports a Yielding status for the current Pulse before the process ends. It does nothing
        /// if the manager or its Pulse is null, as on early exits.
        /// </summary>
        private static void YieldPulse()
        {
            PulseManager pulseManager = PulseManager.GetInstance();
            if (pulseManager != null)
            {
                Pulse pulse = pulseManager.Pulse;
                if (pulse != null)
                {
                    pulse.Status = PulseStatus.Yielding;
                    pulse.ReportPulseInfo();
                }
            }
        }
        /// <summary>
        /// The status report runs first, while the repository connection is still open. Then the
        /// startup port is released, the connection is dropped and call metrics are turned off.
        /// Environment.Exit terminates the process, so the return only satisfies the signature.
        /// </summary>
        protected static int Exit(int exitCode)
        {
            YieldPulse();
            DeadlineConfig.UnlockApplicationStartupPort();
            DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
            NetworkCallLogger.TrackCallMetrics = false;
            Environment.Exit(exitCode);
            return exitCode;
        }
        private static void HandleShutdown()
        {
            PulseManager pulseManager = PulseManager.GetInstance();
            if (pulseManager != null && pulseManager.Pulse != null)
            {
                pulseManager.Pulse.RequestShutdown();
            }
        }
        /// <summary>
        /// The cast or the logging may itself throw, for instance if ExceptionObject is not an
        /// Exception; such errors are swallowed so the handler never raises a second failure.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exception = (Exception)e.ExceptionObject;
                Trace2.WriteLine("An unhandled exception occurred: " + ExceptionUtils.ToString(exception, true, true));
            }
            catch
            {
            }
        }
    }
}
