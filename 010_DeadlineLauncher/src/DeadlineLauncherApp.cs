using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Deadline;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Launcher;
using Deadline.IO;
using Deadline.RemoteCommands;
using Deadline.Scripting;
using Deadline.StorageDB.RepositoryConnect;
using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Collections;
using FranticX.Diagnostics;
using FranticX.Management;
using FranticX.Net;
using FranticX.Threading;
using FranticX.Utils;

namespace DeadlineLauncher
{
    /// <summary>
    /// The main class for the bin version of the Deadline Launcher
    /// </summary>
    public class DeadlineLauncherApp
    {
        /// <summary>
        /// Main entry point for the bin version of the Deadline Launcher
        /// </summary>
        /// <param name="parser">The parsed command-line arguments provided by the user</param>
        /// <returns>An exit code (0 if successful)</returns>
        internal static int Main(CommandLineParser parser)
        {
            // Set the current culture to invariant mode so that all casting and
            // string formatting operations are done the same, regardless of culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            try {
                // Changes the default connection limit to 1 so that Repository Connect client queries are queued instead 
                // of simultaneously creating new TCP connections to the Repository Connect webservices. 
                RepositoryStorageBase.DefaultConnectionLimit = 1;
                
                // If this application was launched without a console window, then attach a console window if the '-console' flag was used
                ConsoleUtils.AttachConsoleWindowIfNeeded(parser);

                //We only want to do the next step if we're not trying to just show version information
                if (ConsoleUtils.ParserInformationRequested(parser))
                {
                    // Help, about and version requests exit before any installation checks or
                    // launcher start.
                    return Exit(FranticX.Applications.Application2.SuccessCode);
                }

                // Set a handler for unhandled exceptions
                try {
                    // If the handler cannot be attached, the failure is logged and startup goes on
                    // without it.
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                }
                catch (Exception e) {
                    Trace2.WriteLine( "could not set AppDomain.CurrentDomain.UnhandledException" );
                    Trace2.WriteLine( "reason: " + ExceptionUtils.ToString(e) );
                }

                // Checks for a proper Deadline installation, upgrades if appropriate and waits for conversions/renderers to finish
                DeadlineConfig.InitApplication(true, false);
                
                int launcherPort = DeadlineConfig.GetLauncherListeningPort();
                // -shutdownall implies a plain shutdown too, so it enters the shutdown branch even
                // without -shutdown or -s.
                bool shutdownWorkersOrPulse = parser.GetFlag("-shutdownall");

                // Check for command line flags that specify what to do with the Launcher
                if (parser.GetFlag("-shutdown") || parser.GetFlag("-s") || shutdownWorkersOrPulse)
                {
                    // Shutdown all running launchers...
                    try
                    {
                        // A launcher port of zero or less, or a port nobody listens on, means
                        // there is no running launcher to shut down.
                        if (launcherPort > 0 && SocketUtils.IsSocketInUse(launcherPort))
                        {
                            int localPort = DeadlineConfig.GetLauncherLocalListeningPort();
                            if (localPort > 0)
                            {
                                MessageCollection responseMessages;
                                ExceptionCollection exceptions;

                                // With -shutdownall, each service the launcher started is stopped
                                // first, through the launcher's local port, before the launcher
                                // itself is told to exit. The replies and errors from each command
                                // are not checked.
                                if (shutdownWorkersOrPulse)
                                {
                                    Console.WriteLine("Shutting down existing Workers before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownSlave, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing Pulse before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownPulse, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing Balancer before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownBalancer, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing Monitor before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownMonitor, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing Remote Connection Server before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownRemoteConnectionServer, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing License Forwarder before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownLicenseForwarder, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);

                                    Console.WriteLine("Shutting down existing Web Service before shutting down Launcher");
                                    RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownWebService, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);
                                }

                                Console.WriteLine("Shutting down existing Launcher");

                                // Sent in every shutdown case, after the optional per-service
                                // commands above, so the launcher is the last thing stopped.
                                RemoteCommandUtils.SendLocalCommandToApplication(localPort, RemoteCommandType.ShutdownLauncher, RemoteCommandTimeout.LongOperation, out responseMessages, out exceptions);
                            }
                            else
                            {
                                Console.WriteLine("Another Launcher is running, but its local listening port could not be determined.");
                            }

                            // And wait until it is really gone.
                            try
                            {
                                // The process id is read after the shutdown command, so a launcher
                                // whose local port was unknown is still waited on and killed here.
                                int pid = DeadlineConfig.GetLauncherProcessID();
                                if (pid > 0)
                                {
                                    Process p = Process.GetProcessById(pid);
                                    // Wait at most 30000 ms (30 seconds) for the old launcher
                                    // process to end, then kill it so a later start does not find
                                    // the port still held.
                                    if (!p.WaitForExit(30000))
                                    {
                                        Trace2.WriteLine("Launcher failed to exit after 30 seconds, killing it...");
                                        p.Kill();
                                    }
                                }
                            }
                            catch (Exception) { /* We'll be optimistic for now */ }
                        }
                        else
                        {
                            Console.WriteLine("No Launcher to shutdown");
                        }
                    }
                    catch (System.Net.Sockets.SocketException) {
                        Console.WriteLine("A SocketException occurred while checking if the port number " + launcherPort.ToString() +
                            " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                    }
                    catch (Exception) {

                    }

                    return Exit(FranticX.Applications.Application2.SuccessCode);
                }

                bool startLauncher = true;

                // First check if there is another launcher process running.
                try
                {
                    // If the port is already in use, another launcher is assumed to be running and
                    // this one is not started. If the check throws, startLauncher stays true.
                    startLauncher = !SocketUtils.IsSocketInUse( launcherPort );
                }
                catch (System.Net.Sockets.SocketException) {
                    Console.WriteLine("A SocketException occurred while checking if the port number " + launcherPort.ToString() +
                        " is in use. Check to make sure that this machine is getting its host name from your DNS server correctly.");
                }
                
                // InitApplication() causes a stub DeadlineApplication instance to be created. So here we simply update
                // the AboutText of the instance previously created by InitApplication().
                DeadlineApplication myInfo = DeadlineApplicationManager.CreateBaseInstance( DeadlineApplication.DeadlineLauncher );
                myInfo.AboutText = Deadline.Configuration.DeadlineConfig.GetAboutText( null );
                
                // The GUI is shown only when neither the command line nor the configuration asks
                // for headless mode. -daemon below also forces headless mode.
                bool showGui = !parser.GetFlag("-nogui") &&
                               !DeadlineConfig.GetNoGuiMode() &&
                               !parser.GetFlag("-shutdown") &&
                               !parser.GetFlag("-s"); // (launch in daemon mode if shutting down)
                
                // -daemon overrides all other settings and always runs headless.
                if( parser.GetFlag( "-daemon" ) )  showGui = false;

                //Start us up!
                string exeName = Process.GetCurrentProcess().MainModule.FileName;
                Launcher launcherObject = new Launcher();
                // startLauncher is passed through, so StartLauncher is called even when another
                // launcher holds the port.
                launcherObject.StartLauncher(exeName, parser, startLauncher);

                //Check if we need to start the UI/dispatch loop.
                if( String.Compare( Path.GetFileNameWithoutExtension( exeName ), "deadlinelaunchernew", true ) != 0 &&
                    startLauncher && launcherObject.IsRunning )
                {
                    //First register this launcher with our single instance list.
                    Launcher.RegisterLauncher(launcherObject);

                    // The GUI path runs the Python main window as "__main__" and returns once that
                    // script returns. The headless path instead blocks until the launcher stops.
                    if( showGui )
                    {
                        string pythonPath = Path.Combine(DeadlineClientPath.DeadlinePythonBin, "UI");
                        string newFilePath = Path.Combine(Path.Combine(Path.Combine(pythonPath, "DeadlineLauncher"), "Forms"), "MainWindowLauncher.dpy");
                        DeadlineScriptManager scriptManager = DeadlineScriptManager.GetInstance(null, true, false);

                        scriptManager.AddSearchPath(pythonPath);
                        scriptManager.CreateModuleFromFile(newFilePath, "__main__");
                    }
                    else
                    {
                        // create handler for launcher if ctrl-c, shutdown, or other termination signals
                        ComputerSystem.SetupTerminationHandlers(delegate(object s, EventArgs e)
                        {
                            ExitLauncherThread();
                        });

                        // process off the main thread. non foreground, allow process to exit when application thread dies 
                        Thread waitForLaunchThread = Thread2.CreateThread(new ThreadStart(ProcessLaunchThread)); 

                        // start thread
                        waitForLaunchThread.Start();

                        // Wait until the Launcher stops running...
                        waitForLaunchThread.Join();
                    }
                }
            }catch(Exception e) {
                //we want to rethrow the exception to be caught by the Startup version in case there's more cleanup to
                //do before exiting.
                throw e;
            }

            // Exit calls Environment.Exit, so this process ends here once the launcher is running;
            // the return value only satisfies the signature.
            return Exit(FranticX.Applications.Application2.SuccessCode);
        }


        /// <summary>
        /// Polls every 250 ms and returns once the registered launcher reports that it is no longer
        /// running. The main thread joins on this thread.
        /// </summary>
        private static void ProcessLaunchThread()
        {
            while (Launcher.GetLauncher().IsRunning)
            {
                Thread.Sleep(250);
            }
        }


        /// <summary>
        /// Exit the application (after doing some cleanup)
        /// </summary>
        /// <param name="exitCode">The exit code to use when shutting down.</param>
        /// <returns>The exit code that was passed in</returns>
        protected static int Exit(int exitCode)
        {
            // Do some application cleanup
            DeadlineApplication baseInstance = DeadlineApplicationManager.GetBaseInstance();
            // The base instance can be null when Exit runs before InitApplication, for example for
            // help output or on a startup error.
            if (baseInstance != null) baseInstance.Disconnect();

            NetworkCallLogger.TrackCallMetrics = false;
            // Environment.Exit ends the process, so the return below is reached only in form;
            // callers still write "return Exit(...)" so every path yields an int.
            Environment.Exit(exitCode);
            return exitCode;
        }

        /// <summary>
        /// Called from termination handlers. It does nothing to the launcher if none has been
        /// registered, but still turns off call-metric tracking.
        /// </summary>
        static private void ExitLauncherThread()
        {
            // Tell the existing launcher to exit.
            if (Launcher.HasLauncher())
            {
                Launcher.GetLauncher().ExitLauncher();
            }
            NetworkCallLogger.TrackCallMetrics = false;
        }
        
        /// <summary>
        /// Only logs the exception. Any failure while logging is swallowed so the handler itself
        /// never throws.
        /// </summary>
        static private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                Exception e = (Exception)args.ExceptionObject;
                Trace2.WriteLine("An unhandled exception occurred: " + ExceptionUtils.ToString(e, true, true));
            }
            catch { }
        }
    }

    public class DeadlineLauncherAppStartup : DeadlineLauncherApp
    {
        /// <summary>
        /// STAThread keeps the main thread single-threaded apartment, which the GUI started from
        /// this thread may rely on.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            //this catches exceptions thrown anywhere in the Deadline apps
            try
            {
                // Add flags/options to command line parser
                CommandLineParser parser = new CommandLineParser(CommandLineParserErrorMode.Exception, false, null);
                parser.AddFlag("-about", "Specify this flag to show the about message");
                parser.AddFlag("-help", "Specify this flag to show the command line usage");
                parser.AddFlag("-version", "Specify this flag to show the current version information");
                parser.AddFlag("-nogui", "Specify this flag to run in headless mode with no user interface");
                parser.AddFlag("-daemon", "Specify this flag to run in headless mode, whatever the client settings say");
                parser.AddFlag("-shutdown", "Specify this flag to shutdown the running launcher on this machine");
                parser.AddFlag("-shutdownall", "Specify this flag to shutdown the Workers, pulse, or balancer before shutting down the launcher on this machine");
                parser.AddFlag("-noslave", "Specify this flag to prevent the Worker from being started if the Launcher is configured to launch the Worker at startup");
                parser.AddFlag("-slave", "Specify this flag to launch the Worker");
                parser.AddFlag("-pulse", "Specify this flag to launch Pulse");
                parser.AddFlag("-monitor", "Specify this flag to launch the Monitor");
                parser.AddFlag("-balancer", "Specify this flag to launch the Balancer");
                parser.AddFlag("-webservice", "Specify this flag to launch the Web Service");
                parser.AddFlag("-rcs", "Specify this flag to launch the Remote Connection Server");
                // The deprecated flag is still registered so that older command lines still parse.
                parser.AddFlag("-proxyserver", "(Deprecated) Synonym for '-rcs'." );
                parser.AddFlag("-licenseforwarder", "Specify this flag to launch the License Forwarder");
                parser.AddFlag("-upgrade", "Specify this flag to trigger an automatic upgrade if an upgrade is available");
                parser.AddSetting("-slavenames", "Used with -slave to launch specific Workers using a comma-separated list of Worker names");
                
                // Commonly used alternatives to options
                parser.AddFlag("-s", "Specify this flag to shutdown the running launcher on this machine");
                
                // Console support
                parser.AddFlag("-console", "Specify this flag to attach a console window to the main process");
                
                // Use provided Python version
                parser.AddSetting("-py-ver", "Specify the Python version for this Launcher instance to use");

                // Parse the command line arguments
                parser.ParseArguments(args);

                // Initialize deadline python runtime for deadlinelauncher
                DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.ResolvePythonVersion(DeadlineApplication.DeadlineLauncher, parser.GetSetting("-py-ver")));

                // Actually Run (in this way the exception handling actually applies to thread throws)
                return Main(parser);
            }catch(Exception e)  {
                string errormessage;
                // Configuration errors get their own prefix so they can be told apart from
                // unexpected failures in the log.
                if( e is DeadlineConfigException )
                {
                    errormessage = "Deadline Configuration Error: " + e.Message;
                }
                else
                {
                    errormessage = "An Unexpected Error Occurred: " + e.Message;
                }

                Trace2.WriteLine("Exception on Startup: " + errormessage + Environment.NewLine + Environment.NewLine + "Deadline Launcher will now exit.");
                // Flushed before Exit, because Environment.Exit ends the process and buffered
                // trace output could otherwise be lost.
                Trace2.Flush();

                // Any exception from parsing, Python setup or Main ends here with the error code.
                // That includes exceptions rethrown by Main.
                return Exit(FranticX.Applications.Application2.ErrorCode);
            }
        }
    }
}
