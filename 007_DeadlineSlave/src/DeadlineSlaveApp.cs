/*
 * Starts a Worker process, or passes a control command to Workers that are already running.
 * Startup sets up culture, logging, an optional Python UI engine and the Worker name. With
 * -aftertask or -shutdown/-s it sends one command over a running Worker's local listening port and
 * exits. Otherwise it initializes the shared SlaveManager singleton and starts SlaveMainLoop on
 * its own thread. It then either runs the main window script or connects to the repository with
 * retries. Every exit path through Exit deallocates the plugin version, marks the Worker offline,
 * releases the startup lock and ends the process.
 */
namespace DeadlineSlave
{
    using Deadline.Applications;
    using Deadline.Applications.Consoles;
    using Deadline.Configuration.Plugins;
    using Deadline.Configuration;
    using Deadline.IO;
    using Deadline.RemoteCommands;
    using Deadline.Scripting;
    using Deadline.Slaves;
    using Deadline.StorageDB;
    using Deadline;
    using FranticX.Applications.Consoles;
    using FranticX.Applications;
    using FranticX.Collections;
    using FranticX.Database;
    using FranticX.Diagnostics.Tracing;
    using FranticX.Diagnostics;
    using FranticX.Interop;
    using FranticX.Management;
    using FranticX.Net;
    using FranticX.Threading;
    using FranticX.Utils;
    using FranticX;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using System;

    /// <summary>
    /// Every member is static. The shared state is the slaveConfigName field plus the SlaveManager
    /// and PluginManager singletons, which all methods here reach through GetInstance.
    /// </summary>
    public class DeadlineSlaveApp
    {
        /// <summary>
        /// Empty means the default Worker, named after the machine. It is set only when multiple
        /// instances are enabled and -name gives a different name. It feeds the log file name, the
        /// port and process-ID lookups, and the name passed to Exit.
        /// </summary>
        protected static string slaveConfigName = "";

        /// <summary>
        /// Returns an exit code, but nearly every path ends in Exit, which calls Environment.Exit.
        /// The order of steps matters: the name must be resolved before the log writer and port
        /// lookups, the startup port must be locked before control commands and the duplicate
        /// check, and SlaveManager.Initialize runs only after both control commands have been ruled
        /// out.
        /// </summary>
        internal static int Startup(CommandLineParser cl)
        {
            // Stays null when the GUI is off or the Python engine fails to load; every later
            // message box checks it first.
            DeadlineScriptManager scriptManager = null;
            // Declared and set before the try because the catch blocks read it, even when a
            // failure comes before the real value is computed.
            bool useGui = true;
            // Makes threads in this app domain that have not set their own culture format numbers
            // and dates the same way on every machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Deadline.StorageDB.RepositoryConnect.RepositoryStorageBase.DefaultConnectionLimit = 1;
                ConsoleUtils.AttachConsoleWindowIfNeeded(cl);
                // For a help or parser-information request, exit quietly with success. A null
                // config name makes Exit skip the startup-port unlock, since no lock has been
                // taken yet.
                if (ConsoleUtils.ParserInformationRequested(cl))
                {
                    return Exit(Application2.SuccessCode, null, true);
                }
                // Exit and RequestSlaveToShutdown switch this back off.
                NetworkCallLogger.TrackCallMetrics = cl.GetFlag("-log-api-calls");
                // Control commands imply no GUI. For example, launching with -s leaves useGui
                // false, so the Python engine is never loaded and no dialogs can be shown.
                useGui = !cl.GetFlag("-nogui") && !cl.GetFlag("-shutdown") && !cl.GetFlag("-s");
                // Kept for the main window script path built later in the GUI branch.
                string uiPath = Path.Combine(DeadlineClientPath.DeadlinePythonBin, "UI");
                if (useGui)
                {
                    try
                    {
                        // Loads the Python engine and the GeneralForms module so error dialogs can
                        // be shown. A failure here is logged, dialogs are disabled, and startup
                        // continues.
                        DeadlineConfig.InitCurrentDirectory();
                        scriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                        scriptManager.AddSearchPath(uiPath);
                        scriptManager.ImportModule("DeadlineUI.Forms.GeneralForms", false);
                    }
                    catch (Exception exception)
                    {
                        Trace2.WriteLine("An error occurred while trying to initialize Deadline's Python Engine:\n" + exception.ToString());
                        scriptManager = null;
                    }
                }
                // The configured no-GUI mode can still turn the GUI off after the engine loaded.
                // scriptManager then stays non-null, but every dialog call is also gated on
                // useGui.
                useGui = useGui && !DeadlineConfig.GetNoGuiMode();
                // The default Worker name; it is replaced below only when a distinct, valid -name
                // applies.
                string cleanMachineName = FranticX.Environment2.CleanMachineName;
                try
                {
                    // The handler only logs. A failure to register it is logged and is not fatal.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(DeadlineSlaveApp.OnUnhandledException);
                }
                catch (Exception exception)
                {
                    Trace2.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
                    Trace2.WriteLine("reason: " + ExceptionUtils.ToString(exception));
                }
                try
                {
                    // This keeps system error dialogs from blocking an unattended Worker.
                    Kernel32.SetErrorMode(Kernel32.SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX);
                }
                catch (Exception exception)
                {
                    Trace2.WriteLine("could not set error mode to \"SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX\"");
                    Trace2.WriteLine("reason: " + ExceptionUtils.ToString(exception));
                }
                // The same singleton is read by SlaveMainLoop, Exit, SetSlaveToOffline and
                // RequestSlaveToShutdown.
                SlaveManager slaveManager = SlaveManager.GetInstance();
                slaveManager.AboutText = DeadlineConfig.GetAboutText(null);
                // Decides how control commands find their target: one specific port when true, a
                // scan of every configured Worker when false.
                bool nameGiven = false;
                // Without multiple instances enabled, -name is ignored entirely and nameGiven
                // stays false.
                if (DeadlineConfig.GetMultipleSlaveInstancesEnabled())
                {
                    string nameSetting = cl.GetSetting("-name");
                    if (!string.IsNullOrEmpty(nameSetting))
                    {
                        nameGiven = true;
                        // The -name value is applied only when it differs from the machine name,
                        // compared case-insensitively. Passing the machine name still sets nameGiven,
                        // but it leaves slaveConfigName empty.
                        if (string.Compare(nameSetting, FranticX.Environment2.CleanMachineName, true) != 0)
                        {
                            // An invalid name stops startup before any lock or log writer exists,
                            // so Exit gets a null config name and skips the port unlock.
                            if (!DeadlineConfig.IsSlaveConfigNameValid(nameSetting))
                            {
                                Trace2.WriteLine($"The Worker name specified for the '-name' command line argument contains invalid characters: {nameSetting}{Environment.NewLine}Only alphanumeric characters, underscores, and hyphens should be used.{Environment.NewLine}Deadline Worker will now exit.");
                                if (useGui && scriptManager != null && scriptManager.IsModuleImported("DeadlineUI.Forms.GeneralForms"))
                                {
                                    scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Worker Configuration Error", "The Worker name '" + nameSetting + "' specified for the '-name' command line argument contains invalid characters. Only alphanumeric characters, underscores, and hyphens should be used.\n\nDeadline Worker will now exit.", 20 });
                                }
                                return Exit(Application2.ErrorCode, null, false);
                            }
                            slaveConfigName = DeadlineConfig.CleanSlaveConfigName(nameSetting);
                            // Derives the Worker name from the cleaned config name. It is used for
                            // the per-Worker folders and for the duplicate-instance check.
                            cleanMachineName = DeadlineConfig.GetSlaveNameFromConfigName(slaveConfigName);
                        }
                    }
                }
                // For example, a config name of "render2" gives the log name
                // "deadlineslave_render2", so each instance writes a separate log.
                string logFileName = "deadlineslave";
                if (!string.IsNullOrEmpty(slaveConfigName))
                {
                    logFileName = logFileName + "_" + slaveConfigName;
                }
                TraceLogWriter writer = new TraceLogWriter(DeadlineClientPath.DeadlineClientLogs, logFileName, true, false, true, true, true, new string[] { DeadlineConfig.ApplicationName });
                slaveManager.SetTraceLogWriter(writer);
                DeadlineConfig.InitApplication(false, false);
                // Resolves the per-Worker jobs-data and plugins base folders for the chosen Worker
                // name.
                DeadlineClientPath.GetDeadlineClientSlaveJobsDataBase(cleanMachineName, true);
                DeadlineClientPath.GetDeadlineClientSlavePluginsBase(cleanMachineName, true);
                try
                {
                    // Takes the startup lock that UnlockApplicationStartupPort later releases. If
                    // the lock fails, the process exits with an error, passing the config name so
                    // Exit still runs the unlock step.
                    DeadlineConfig.LockSlaveStartupPort();
                }
                catch (DeadlineStartupException exception)
                {
                    Console.WriteLine(exception?.ToString() + " Worker will now shutdown.");
                    return Exit(Application2.ErrorCode, slaveConfigName, false);
                }
                // A value of zero or less means no port is configured; the control-command
                // branches treat that as "no Worker".
                int slaveListeningPort = DeadlineConfig.GetSlaveListeningPort(slaveConfigName);
                // -aftertask is a one-shot command: it never starts a Worker and always ends in a
                // success exit, even when sending fails.
                string afterTaskSetting = cl.GetSetting("-aftertask");
                if (afterTaskSetting != null)
                {
                    try
                    {
                        // Parsing ignores case. Immediate actions become their AfterTask forms.
                        // For example, "restartmachine" parses to RestartMachine and is sent as
                        // RestartMachineAfterTask. Any other value is sent unchanged.
                        if (Enum.TryParse<SlaveOnLastTaskComplete>(afterTaskSetting, true, out SlaveOnLastTaskComplete action))
                        {
                            if (action == SlaveOnLastTaskComplete.RestartSlave)
                            {
                                action = SlaveOnLastTaskComplete.RestartSlaveAfterTask;
                            }
                            else if (action == SlaveOnLastTaskComplete.RestartMachine)
                            {
                                action = SlaveOnLastTaskComplete.RestartMachineAfterTask;
                            }
                            else if (action == SlaveOnLastTaskComplete.ShutdownMachine)
                            {
                                action = SlaveOnLastTaskComplete.ShutdownMachineAfterTask;
                            }
                            // Without -name, the action goes to every configured Worker whose port
                            // is in use. With -name, it goes only to this Worker's port.
                            if (!nameGiven)
                            {
                                SendLastTaskActionToImplicitWorker(action);
                            }
                            else if (slaveListeningPort > 0)
                            {
                                // A port in use is taken as the sign that the Worker is running.
                                // The messages and exceptions returned by the send are not
                                // inspected.
                                if (SocketUtils.IsSocketInUse(slaveListeningPort))
                                {
                                    Console.WriteLine("Sending Last Task action to Worker '" + cleanMachineName + "'");
                                    MessageCollection messages;
                                    ExceptionCollection exceptions;
                                    RemoteCommandUtils.SendLocalCommandToApplication(slaveListeningPort, RemoteCommandType.SetLastTaskAction, action.ToString(), out messages, out exceptions);
                                }
                                else
                                {
                                    Console.WriteLine("No Worker to send Last Task action to");
                                }
                            }
                            else
                            {
                                Console.WriteLine("No Worker to send Last Task action to");
                            }
                        }
                        else
                        {
                            Console.WriteLine("\"" + afterTaskSetting + "\" is not a valid action for -aftertask, valid actions are Continue, StopSlave, RestartSlave, ShutdownMachine, and RestartMachine");
                        }
                    }
                    catch (SocketException)
                    {
                        Console.WriteLine("A SocketException occurred while checking if the port number " + slaveListeningPort.ToString() + " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Could not send Last Task action to Worker because: " + ExceptionUtils.ToString(exception));
                    }
                    // The exit code is success whatever happened above; failures show up only on
                    // the console.
                    return Exit(Application2.SuccessCode, slaveConfigName, false);
                }
                // Shutdown follows the same targeting rules as -aftertask, and it also waits for
                // the target process to end.
                if (cl.GetFlag("-shutdown") || cl.GetFlag("-s"))
                {
                    try
                    {
                        if (!nameGiven)
                        {
                            SendShutdownToImplicitWorker();
                        }
                        else if (slaveListeningPort > 0)
                        {
                            if (SocketUtils.IsSocketInUse(slaveListeningPort))
                            {
                                Console.WriteLine("Shutting down existing Worker '" + cleanMachineName + "'");
                                MessageCollection messages;
                                ExceptionCollection exceptions;
                                // Sends the shutdown request first; the wait below only enforces a
                                // deadline on it.
                                RemoteCommandUtils.SendLocalCommandToApplication(slaveListeningPort, RemoteCommandType.Shutdown, out messages, out exceptions);
                                try
                                {
                                    // Errors in this block are swallowed, so an already-exited or
                                    // unknown process is not treated as a failure.
                                    int slaveProcessID = DeadlineConfig.GetSlaveProcessID(slaveConfigName);
                                    // A process ID of zero or less means none was recorded, so
                                    // there is nothing to wait for. Otherwise the process gets up
                                    // to 30000 ms to exit and is then killed.
                                    if (slaveProcessID > 0)
                                    {
                                        Process slaveProcess = Process.GetProcessById(slaveProcessID);
                                        if (!slaveProcess.WaitForExit(30000))
                                        {
                                            Trace2.WriteLine("Worker '" + cleanMachineName + "' failed to exit after 30 seconds, killing it...");
                                            slaveProcess.Kill();
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                Console.WriteLine("No Worker to shutdown");
                            }
                        }
                        else
                        {
                            Console.WriteLine("No Worker to shutdown");
                        }
                    }
                    catch (SocketException)
                    {
                        Console.WriteLine("A SocketException occurred while checking if the port number " + slaveListeningPort.ToString() + " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Could not shutdown Worker because: " + ExceptionUtils.ToString(exception));
                    }
                    return Exit(Application2.SuccessCode, slaveConfigName, false);
                }
                // Refuses to start a second Worker with the same name. The exit passes the config
                // name so the startup lock taken above is released.
                if (ActiveApplicationChecks.CheckIfSlaveIsActive(cleanMachineName, slaveConfigName, slaveListeningPort))
                {
                    Trace2.WriteLine(string.Format("Another Worker named '{0}' is already running. Use the '-name' setting to launch a Worker with an alternative name. Worker will now shutdown.", cleanMachineName));
                    return Exit(Application2.ErrorCode, slaveConfigName, false);
                }
                // Runs only after both control-command branches have returned. The script manager
                // then shares the manager's data controller, so the UI scripts work against the
                // same repository connection.
                slaveManager.Initialize(cl, cleanMachineName, slaveConfigName, useGui);
                if (scriptManager != null)
                {
                    scriptManager.DataController = slaveManager.DataController;
                }
                // Releases the lock taken by LockSlaveStartupPort now that this Worker is
                // initialized. Exit would also release it for a non-null config name.
                DeadlineConfig.UnlockApplicationStartupPort();
                if (useGui)
                {
                    // GUI path: run shutdown loop on a background thread
                    Thread slaveThread = Thread2.CreateThread(new ThreadStart(DeadlineSlaveApp.SlaveMainLoop));
                    slaveThread.Name = "SlaveMainThread";
                    // As a background thread, it does not keep the process alive on its own once
                    // the foreground work ends.
                    slaveThread.IsBackground = true;
                    slaveThread.Start();
                    try
                    {
                        // Resolves to uiPath/DeadlineSlave/Forms/MainWindowSlave.dpy.
                        string mainWindowScript = Path.Combine(Path.Combine(Path.Combine(uiPath, "DeadlineSlave"), "Forms"), "MainWindowSlave.dpy");
                        DeadlineScriptManager windowScriptManager = DeadlineScriptManager.GetInstance(null, true, false);
                        windowScriptManager.AddSearchPath(uiPath);
                        // Runs the window script as __main__. The finally block runs when this
                        // returns or throws.
                        windowScriptManager.CreateModuleFromFile(mainWindowScript, "__main__");
                    }
                    finally
                    {
                        // If the Worker is still in shutdown mode, Shutdown is completed here.
                        // Join then waits for SlaveMainLoop, which ends only once the manager
                        // reports the shutdown as requested and complete.
                        if (slaveManager.Slave.Mode == WorkerThreadMode.WorkerShutdown)
                        {
                            slaveManager.Slave.Shutdown();
                        }
                        slaveThread.Join();
                    }
                }
                else
                {
                    // With no GUI, process termination signals become a shutdown request that
                    // SlaveMainLoop picks up and passes on to the manager.
                    ComputerSystem.SetupTerminationHandlers(delegate (object sender, EventArgs args)
                    {
                        RequestSlaveToShutdown();
                    });
                    // This thread is not marked as background. The main thread joins it at the end
                    // of this branch.
                    Thread slaveThread = Thread2.CreateThread(new ThreadStart(DeadlineSlaveApp.SlaveMainLoop));
                    slaveThread.Name = "SlaveMainThread";
                    slaveThread.Start();
                    Trace2.WriteLine("Scanning for auto configuration");
                    AutoConfiguration.AutoConfigRepository();
                    Trace2.WriteLine("Connecting to repository");
                    // Connecting is retried every 10 seconds (10000 ms) for as long as no
                    // shutdown is requested. Only database and config errors are retried; any
                    // other exception falls through to the outer handlers.
                    while (!slaveManager.ShutdownRequested)
                    {
                        try
                        {
                            // All three steps must succeed to leave the loop; a retried error
                            // restarts from Connect.
                            slaveManager.Connect();
                            slaveManager.AutoConfigureLocalSettings(false, true);
                            PluginManager.GetInstance();
                            break;
                        }
                        catch (DatabaseConnectionException exception)
                        {
                            Trace2.WriteLine("Could not connect to Deadline Repository: " + exception.Message + Environment.NewLine + "Deadline Worker will try to connect again in 10 seconds...");
                            Thread2.SleepAndPump(10000);
                        }
                        catch (DeadlineConfigException exception)
                        {
                            Trace2.WriteLine("Could not connect to Deadline Repository: " + exception.Message + Environment.NewLine + "Deadline Worker will try to connect again in 10 seconds...");
                            Thread2.SleepAndPump(10000);
                        }
                    }
                    // Skipped when a shutdown was requested during the connect retries, so a
                    // Worker that never connected does no setup work.
                    if (!slaveManager.ShutdownRequested)
                    {
                        DeadlineLog log = new DeadlineLog();
                        slaveManager.RegisterSlaveLog(log);
                        Trace2.WriteLine("Purging old logs and temp files");
                        DeadlineNetworkSettings recentNetworkSettings = slaveManager.DataController.SettingsStorage.GetRecentNetworkSettings();
                        // History lengths are in days. For example, a SlaveLogHistoryLength of 7
                        // purges logs older than TimeSpan.FromDays(7).
                        slaveManager.PurgeLogs(TimeSpan.FromDays(recentNetworkSettings.SlaveLogHistoryLength));
                        slaveManager.PurgeTempFolder(TimeSpan.FromDays(recentNetworkSettings.TempFolderHistoryLength));
                        // Refreshes the mode first so that Initialize is called only when the
                        // Worker actually reports NeedsInitializing.
                        slaveManager.Slave.UpdateMode();
                        if (slaveManager.Slave.Mode == WorkerThreadMode.NeedsInitializing)
                        {
                            slaveManager.Slave.Initialize();
                        }
                        // Polls every 100 ms while the Worker is in NeedToExit. The Join below
                        // then blocks until SlaveMainLoop ends.
                        while (slaveManager.Slave.Mode == WorkerThreadMode.NeedToExit)
                        {
                            slaveManager.Slave.UpdateMode();
                            Thread2.SleepAndPump(100);
                        }
                    }
                    slaveThread.Join();
                }
            }
            catch (DeadlineConfigException exception)
            {
                Trace2.WriteLine("Deadline Worker Configuration Error: " + exception.Message + Environment.NewLine + "Deadline Worker will now exit.");
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Worker Configuration Error", exception.Message + "\n\nDeadline Worker will now exit.", 20 });
                    }
                    catch
                    {
                    }
                }
                // Passes the config name, so Exit releases the startup lock and keeps the config
                // file, because the exit code is not success.
                return Exit(Application2.ErrorCode, slaveConfigName, false);
            }
            catch (DllNotFoundException exception)
            {
                // These native-library and other unexpected errors show a dialog, then are
                // rethrown rather than passed to Exit. None of Exit's cleanup runs on these paths.
                string message = "The plugin library files could not be loaded. Please run the Deadline Client installer again " +
                                 "so that it can install the Microsoft Visual C++ Redistributable packages that are required.";
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] {
                            "Deadline Configuration Error",
                            message + "\n\nDeadline Worker will now exit.",
                            20
                        });
                    }
                    catch { }
                }
                throw exception;
            }
            catch (EntryPointNotFoundException exception)
            {
                string message = "The plugin library files could not be loaded. Please contact Deadline Support for further assistance.";
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Startup Error", message + "\n\nDeadline Worker will now exit.", 20 });
                    }
                    catch { }
                }
                throw exception;
            }
            catch (Exception exception)
            {
                if (useGui && scriptManager != null)
                {
                    try
                    {
                        scriptManager.CallFunction("DeadlineUI.Forms.GeneralForms", "showMessageTimer", new object[] { "Deadline Startup Error", exception.Message + "\n\nDeadline Worker will now exit.", 20 });
                    }
                    catch { }
                }
                throw exception;
            }
            // Reached when the GUI script or the headless Worker thread finishes normally.
            return Exit(Application2.SuccessCode, slaveConfigName, false);
        }

        /// <summary>
        /// Polls every 50 ms until the manager reports the shutdown as both requested and complete.
        /// On each pass it refreshes the Worker mode and passes the Worker's own shutdown request
        /// to the manager. Roughly every 120 seconds it runs the autoscaling scale-in check and a
        /// health check. It takes two failed checks in a row to shut the Worker down.
        /// </summary>
        private static void SlaveMainLoop()
        {
            try
            {
                // UTC keeps the interval from being thrown off by local clock changes.
                DateTime lastHealthCheck = DateTime.UtcNow;
                bool lastHealthCheckFailed = false;
                // For example, a failed check at about 120 s only sets the flag; a second failure
                // at about 240 s shuts the Worker down, while a pass in between clears the flag.
                int healthCheckIntervalSeconds = 120;

                var slaveManager = SlaveManager.GetInstance();
                while (!slaveManager.ShutdownRequested || !slaveManager.ShutdownComplete)
                {
                    // Slave can be null before the manager is initialized; the loop then only
                    // sleeps.
                    var slave = slaveManager.Slave;
                    if (slave != null)
                    {
                        slave.UpdateMode();
                        // Passes on a shutdown the Worker asked for itself, such as one from
                        // RequestSlaveToShutdown. The guard skips the call when the manager
                        // already has a shutdown requested.
                        if (slave.ShutdownRequested && !slaveManager.ShutdownRequested)
                        {
                            slaveManager.ShutdownSlave();
                        }

                        var timeElapsed = DateTime.UtcNow - lastHealthCheck;
                        if (timeElapsed.TotalSeconds > healthCheckIntervalSeconds)
                        {
                            if (FeatureFlags.AutoscalingWorkerFleet)
                            {
                                slaveManager.AutoscalingWorkerScalingIn();
                            }

                            if (!slave.IsSlaveHealthy(out string reason))
                            {
                                // Prevent flaky shutdown if this is intermittent
                                if (lastHealthCheckFailed)
                                {
                                    Trace2.WriteLine("Shutting down Worker because health-check failed: " + reason + ".");
                                    slaveManager.ShutdownSlave();
                                }
                                else
                                {
                                    lastHealthCheckFailed = true;
                                }
                            }
                            else
                            {
                                lastHealthCheckFailed = false;
                            }

                            // The timer restarts after every check, whether it passed or failed.
                            lastHealthCheck = DateTime.UtcNow;
                        }
                    }
                    Thread.Sleep(50);
                }
            }
            catch (ThreadAbortException)
            {
                // This can be thrown at application exit, gracefully handle it.
            }
            catch (Exception exception)
            {
                Trace2.WriteLine("The Worker encountered an unexpected exception:");
                Trace2.WriteException(exception);

                try
                {
                    // Try to report the error to the repository.
                    var slaveManager = SlaveManager.GetInstance();
                    // The data controller may not exist yet if the failure came before the
                    // repository connection; the error is then only logged.
                    var dataController = slaveManager?.DataController;
                    if (dataController != null)
                    {
                        var slave = slaveManager.Slave;
                        dataController.ReportError(exception, slave, slave?.CurrentPlugin, slave?.CurrentJob, null, TimeSpan.Zero);
                    }
                }
                catch (Exception) { } // Already logged the error at this point

                // Exit ends the whole process from this worker thread, so the Join in Startup
                // never returns normally.
                Exit(Application2.ErrorCode, null);
            }
        }

        /// <summary>
        /// Only logs the exception; it does not stop the runtime from terminating the process.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var ex = (Exception)e.ExceptionObject;
                Trace2.WriteLine("An unhandled exception occurred: " + ExceptionUtils.ToString(ex, true, true));
            }
            catch { } // it failed, it won't be logged :(
        }

        /// <summary>
        /// Cleanup runs in a fixed order: deallocate the plugin version, mark the Worker offline,
        /// release the startup lock, disconnect, clear the config file on success, then end the
        /// process. silent suppresses only the log lines. The parameter hides the static field of
        /// the same name. A null value skips the unlock, while an empty string, meaning the default
        /// Worker, does not.
        /// </summary>
        protected static int Exit(int exitCode, string slaveConfigName, bool silent = false)
        {
            if (!silent)
            {
                Trace2.WriteLine("Worker - Final cleanup");
            }
            var pluginManager = PluginManager.GetInstance();
            if (pluginManager != null)
            {
                pluginManager.DeallocateVersion(true);
            }
            try
            {
                // A failure to go offline is logged and does not stop the remaining cleanup.
                SetSlaveToOffline();
            }
            catch (Exception exception)
            {
                if (!silent) Trace2.WriteLine("Worker - Error setting Worker offline: " + ExceptionUtils.ToString(exception, true));
            }
            if (slaveConfigName != null)
            {
                DeadlineConfig.UnlockApplicationStartupPort();
            }
            if (!silent) Trace2.WriteLine("Worker - Shutdown complete");

            DeadlineApplicationManager.GetBaseInstance()?.Disconnect();

            if (Application2.SuccessCode == exitCode)
            {
                // Only a success exit clears the Worker's config file; error exits leave it in
                // place.
                DeadlineConfig.ClearSlaveConfigFile(slaveConfigName);
            }
            NetworkCallLogger.TrackCallMetrics = false;
            // The process ends here, so the return below is never reached.
            Environment.Exit(exitCode);
            return exitCode;
        }

        /// <summary>
        /// Called from the headless termination handler. It only flags the Worker; SlaveMainLoop
        /// then asks the manager to shut down.
        /// </summary>
        private static void RequestSlaveToShutdown()
        {
            SlaveManager slaveManager = SlaveManager.GetInstance();
            if (slaveManager.Slave != null)
            {
                slaveManager.Slave.RequestShutdown();
            }
            NetworkCallLogger.TrackCallMetrics = false;
        }

        /// <summary>
        /// Writes a final status message based on the Worker's last-task action, marks the Worker
        /// Stopped and reports its info and statistics. The listening threads are closed whenever a
        /// Worker exists, even when it has no data controller.
        /// </summary>
        private static void SetSlaveToOffline()
        {
            SlaveManager slaveManager = SlaveManager.GetInstance();
            if (slaveManager != null)
            {
                Slave slave = slaveManager.Slave;
                if (slave != null)
                {
                    if (slave.DataController != null)
                    {
                        // The timestamp comes from the repository's clock rather than the local
                        // one, in year/month/day order with a 24-hour time.
                        string timestamp = slaveManager.DataController.SettingsStorage.GetRepositoryDateTime().ToString("yyyy/MM/dd HH:mm:ss");
                        // The immediate and AfterTask forms of each action share a message, so a
                        // Worker restarting after its current task reads the same as an immediate
                        // restart.
                        switch (slave.SlaveOnLastTaskComplete)
                        {
                            case SlaveOnLastTaskComplete.RestartSlave:
                            case SlaveOnLastTaskComplete.RestartSlaveAfterTask:
                                slave.SlaveLastMessage = timestamp + " Worker restarting";
                                break;

                            case SlaveOnLastTaskComplete.ShutdownMachine:
                            case SlaveOnLastTaskComplete.ShutdownMachineAfterTask:
                                slave.SlaveLastMessage = timestamp + " Worker machine shutting down";
                                break;

                            case SlaveOnLastTaskComplete.IdleShutdown:
                                slave.SlaveLastMessage = timestamp + " Worker machine shutting down due to Power Management: Idle Shutdown";
                                break;

                            case SlaveOnLastTaskComplete.ShutdownMachineAutoscalingWorkerScalingIn:
                                slave.SlaveLastMessage = timestamp + " Worker machine shutting down due to Autoscaling worker scaling-in.";
                                break;

                            case SlaveOnLastTaskComplete.RestartMachine:
                            case SlaveOnLastTaskComplete.RestartMachineAfterTask:
                                slave.SlaveLastMessage = timestamp + " Worker machine restarting";
                                break;

                            case SlaveOnLastTaskComplete.MachineRestart:
                                slave.SlaveLastMessage = timestamp + " Worker machine restarting due to Power Management: Machine Restart";
                                break;

                            case SlaveOnLastTaskComplete.MachineSuspend:
                                slave.SlaveLastMessage = timestamp + " Worker machine suspending";
                                break;

                            case SlaveOnLastTaskComplete.IdleSuspend:
                                slave.SlaveLastMessage = timestamp + " Worker machine suspending due to Power Management: Idle Shutdown";
                                break;

                            default:
                                // No last-task action matched, so the thermal-shutdown flag
                                // decides between a thermal message and a plain shutdown message.
                                if (slave.ShutdownDueToTemperature)
                                {
                                    slave.SlaveLastMessage = timestamp + " Worker machine shutting down due to Power Management: Thermal Shutdown";
                                }
                                else
                                {
                                    slave.SlaveLastMessage = timestamp + " Worker shutting down";
                                }
                                break;
                        }
                        slave.Status = SlaveStatus.Stopped;
                        slave.ReportSlaveInfo(false, true);
                        slave.ReportSlaveStatistics(true);
                    }
                    slave.CloseListeningThreads();
                }
            }
        }

        /// <summary>
        /// Sends the action to every configured Worker whose listening port is in use, one after
        /// another. Unlike the shutdown scan, it prints nothing when no Worker is found. An
        /// exception from any send ends the scan and reaches the catch in Startup.
        /// </summary>
        private static void SendLastTaskActionToImplicitWorker(SlaveOnLastTaskComplete action)
        {
            string[] slaveConfigNames = DeadlineConfig.GetSlaveConfigNames();
            for (int i = 0; i < slaveConfigNames.Length; i++)
            {
                string configName = slaveConfigNames[i];
                int slaveListeningPort = DeadlineConfig.GetSlaveListeningPort(configName);
                if (slaveListeningPort > 0)
                {
                    // Ports of zero or less are skipped without a console line.
                    Console.WriteLine("Checking port " + slaveListeningPort.ToString() + " for Worker " + configName);
                    if (SocketUtils.IsSocketInUse(slaveListeningPort))
                    {
                        Console.WriteLine("Sending Last Task action to Worker '" + configName + "'");
                        MessageCollection messages;
                        ExceptionCollection exceptions;
                        RemoteCommandUtils.SendLocalCommandToApplication(slaveListeningPort, RemoteCommandType.SetLastTaskAction, action.ToString(), out messages, out exceptions);
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down every configured Worker whose port is in use, one at a time. Each process
        /// gets up to 30000 ms to exit before it is killed, so several Workers can add up to a
        /// longer wait. found tracks whether any port was in use, for the final message.
        /// </summary>
        private static void SendShutdownToImplicitWorker()
        {
            string[] slaveConfigNames = DeadlineConfig.GetSlaveConfigNames();
            bool found = false;
            for (int i = 0; i < slaveConfigNames.Length; i++)
            {
                string configName = slaveConfigNames[i];
                int slaveListeningPort = DeadlineConfig.GetSlaveListeningPort(configName);
                if (slaveListeningPort > 0)
                {
                    Console.WriteLine("Checking port " + slaveListeningPort.ToString() + " for Worker " + configName);
                    if (SocketUtils.IsSocketInUse(slaveListeningPort))
                    {
                        found = true;
                        Console.WriteLine("Shutting down existing Worker '" + configName + "'");
                        MessageCollection messages;
                        ExceptionCollection exceptions;
                        RemoteCommandUtils.SendLocalCommandToApplication(slaveListeningPort, RemoteCommandType.Shutdown, out messages, out exceptions);
                        try
                        {
                            // There is no positive-ID check here. An ID with no matching process
                            // makes GetProcessById throw, and the empty catch absorbs it, just
                            // like a process that has already exited.
                            Process slaveProcess = Process.GetProcessById(DeadlineConfig.GetSlaveProcessID(configName));
                            if (!slaveProcess.WaitForExit(30000))
                            {
                                Trace2.WriteLine("Worker '" + configName + "' failed to exit after 30 seconds, killing it...");
                                slaveProcess.Kill();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            if (!found)
            {
                Console.WriteLine("No Worker to shutdown");
            }
        }
    }
}
