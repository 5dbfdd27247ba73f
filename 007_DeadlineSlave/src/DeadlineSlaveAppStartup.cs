/*
 * Entry point for the Worker process. It registers every command-line flag and setting, parses the
 * arguments, starts the Python runtime with a version resolved for the Worker, and then passes the
 * parsed options to DeadlineSlaveApp.Startup, whose result becomes the process exit code. Any
 * exception during these steps is logged through Trace2 and ends in Exit with
 * Application2.ErrorCode and the inherited slaveConfigName.
 */
using System;

using Deadline;
using Deadline.Configuration;
using Deadline.Applications;
using FranticX.Applications;
using FranticX.Diagnostics;
using FranticX.Applications.Consoles;

namespace DeadlineSlave
{
    public class DeadlineSlaveAppStartup : DeadlineSlaveApp
    {
        /// <summary>
        /// Runs the main thread as a single-threaded apartment, which COM-based UI components such
        /// as Windows Forms require.
        /// </summary>
        [STAThread]
        private static int Main( string[] args )
        {
            try
            {
                // ExceptionErrors mode makes parse problems throw, so they reach the catch blocks
                // below.
                CommandLineParser options = new CommandLineParser( CommandLineParserErrorMode.ExceptionErrors, false, null );

                options.AddFlag( "-about", "Specify this flag to show the about message" );
                options.AddFlag( "-help", "Specify this flag to show the command line usage" );
                options.AddFlag( "-version", "Specify this flag to show the current version information" );
                options.AddFlag( "-nogui", "Specify this flag to run in headless mode with no user interface" );
                options.AddFlag( "-nosplash", "Specify this flag to disable the splash screen (not required if using -nogui)" );
                options.AddFlag( "-shutdown", "Specify this flag to shutdown all running Workers on this machine (use with -name to target a specific Worker)" );
                // Short alias for -shutdown with the same description. It is registered as a
                // separate flag.
                options.AddFlag( "-s", "Specify this flag to shutdown all running Workers on this machine (use with -name to target a specific Worker)" );
                options.AddFlag( "-log-api-calls", "Specify this flag to enable detailed logging of API requests." );
                options.AddFlag( "-idle", "Specify this flag if the Worker is being started because the machine is idle." );
                // A setting rather than a flag, so it expects a value such as RestartSlave.
                options.AddSetting( "-aftertask", "Action to take (Continue, StopSlave, RestartSlave, ShutdownMachine, or RestartMachine) after the Worker finishes its current task (use with -name to target a specific Worker)" );
                options.AddSetting( "-name", "Specify this option to start a Worker instance with the given name" );
                options.AddFlag( "-console", "Specify this flag to attach a console window to the main process" );
                options.AddFlag( "-service", "Specify this flag to run the Worker as a service." );
                options.AddSetting( "-py-ver", "Specify the Python version for this Worker instance to use" );

                // Parsing must come after all registrations, since only options added above are
                // recognized.
                options.ParseArguments( args );

                // Python is initialized before Startup. The version comes from -py-ver if it is
                // given; otherwise ResolvePythonVersion decides it for the Worker application.
                DeadlinePythonRuntime.Initialize( DeadlinePythonRuntime.ResolvePythonVersion( DeadlineApplication.Worker, options.GetSetting( "-py-ver" ) ) );

                return DeadlineSlaveApp.Startup( options );
            }
            catch( DeadlineConfigException e )
            {
                // Configuration problems get their own message prefix but the same error exit as
                // the other failures.
                Trace2.WriteLine( "Deadline Worker Configuration Error: " + e.Message + Environment.NewLine + "Deadline Worker will now exit." );
                return Exit( Application2.ErrorCode, slaveConfigName, false );
            }
            catch( System.DllNotFoundException )
            {
                string message = "The plugin library files could not be loaded. Please run the Deadline Client installer again so that it can install the Microsoft Visual C++ Redistributable packages that are required.";
                Trace2.WriteLine( "Deadline Configuration Error: " + message + Environment.NewLine + "Deadline Worker will now exit." );
                return Exit( Application2.ErrorCode, slaveConfigName, false );
            }
            catch( System.EntryPointNotFoundException )
            {
                string message = "The plugin library files could not be loaded. Please contact Deadline Support for further assistance.";
                Trace2.WriteLine( "Exception on Startup: " + message + "\n\nDeadline Worker will now exit." );
                return Exit( Application2.ErrorCode, slaveConfigName, false );
            }
            catch( Exception ex )
            {
                Trace2.WriteLine( $"Exception on Startup: {ex}{Environment.NewLine}{Environment.NewLine}Deadline Worker will now exit." );
                return Exit( Application2.ErrorCode, slaveConfigName, false );
            }
        }
    }
}
