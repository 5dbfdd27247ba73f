/*
 * Entry point for Deadline Pulse. It declares the supported command-line flags, parses the
 * arguments and starts the Python runtime for the requested version, then hands control to
 * CliMainMethod. Any exception that escapes startup is logged and ends the process with the error
 * code.
 */
using System;
using System.IO;
using System.Reflection;
using FranticX;
using FranticX.Applications.Consoles;
using Deadline.Configuration;
using Deadline.Applications;
using FranticX.Diagnostics;
using FranticX.Utils;
using FranticX.Applications;

namespace DeadlinePulse
{
    public class DeadlinePulseAppStartup : DeadlinePulseApp
    {
        /// <summary>
        /// Runs on a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        static int Main( string[] args )
        {
            try
            {
                CommandLineParser parser = new CommandLineParser(CommandLineParserErrorMode.Ignore, false, null);
                parser.AddFlag("-about", "Specify this flag to show the about message");
                parser.AddFlag("-help", "Specify this flag to show the command line usage");
                parser.AddFlag("-version", "Specify this flag to show the current version information");
                parser.AddFlag("-nogui", "Specify this flag to run in headless mode with no user interface");
                parser.AddFlag("-nosplash", "Specify this flag to disable the splash screen (not required if using -nogui)");
                // -shutdown and -s are handled identically by CliMainMethod.
                parser.AddFlag("-shutdown", "Specify this flag to shutdown all running pulses on this machine");
                parser.AddFlag("-s", "Specify this flag to shutdown all running pulses on this machine");
                parser.AddSetting("-py-ver", "Specify the Python version for this Pulse instance to use");
                parser.ParseArguments(args);
                // The Python runtime has to be initialized here, before CliMainMethod uses the
                // Python script engine for the UI.
                Deadline.DeadlinePythonRuntime.Initialize(Deadline.DeadlinePythonRuntime.ResolvePythonVersion(Deadline.Applications.DeadlineApplication.Pulse, parser.GetSetting("-py-ver")));

                return DeadlinePulseApp.CliMainMethod(parser);
            }
            catch ( DeadlineConfigException dce )
            {
                Trace2.WriteLine("Deadline Configuration Error: " + dce.Message + Environment.NewLine + "Deadline Pulse will now exit.");
                return Exit(Application2.ErrorCode);
            }
            catch ( Exception e )
            {
                string eStr = e.ToString();
                // Type-load and missing-file failures are replaced by a short explanation, keeping
                // the logged startup error readable.
                if ( e is ReflectionTypeLoadException )
                    eStr = "A Type Load exception occurred when trying to run this application. This is often caused by a missing mono component.";
                else if ( e is FileNotFoundException )
                    eStr = String2.BuildString( new string[] {
                        "A Missing Library exception occurred when trying to initialize the database connection. This is often caused by a missing mono component.\n\n",
                        ExceptionUtils.ToString( e ) } );

                Trace2.WriteLine( $"Exception on Startup: {eStr}{Environment.NewLine}{Environment.NewLine}Deadline Pulse will now exit." );
                return Exit( Application2.ErrorCode );
            }
        }
    }
}
