/*
 * Entry point that declares the command-line flags and the Python version setting, parses the
 * arguments, initializes the Python runtime and hands control to Run. Any exception that escapes,
 * including those rethrown by Run's own catch blocks, is written to the trace log and turned into
 * Exit with the error code.
 */
using System;

using FranticX.Applications.Consoles;
using FranticX.Applications.Windows;
using FranticX.Diagnostics;
using FranticX.IO;
using FranticX.Management;
using FranticX.Processes;

using Deadline;
using Deadline.Applications;
using Deadline.Applications.Consoles;
using Deadline.Balancer;
using Deadline.Configuration;
using Deadline.Configuration.Plugins;
using Deadline.Scripting;
using Deadline.Threading;

namespace DeadlineBalancer
{
    /// <summary>
    /// Inheriting gives Main access to the protected static Exit.
    /// </summary>
    public class DeadlineBalancerAppStartup: DeadlineBalancerApp
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                CommandLineParser parser = new CommandLineParser(CommandLineParserErrorMode.Strict, false);
                parser.AddFlag("-help", "Specify this flag to show the command line usage");
                parser.AddFlag("-about", "Specify this flag to show the about message");
                parser.AddFlag("-version", "Specify this flag to show the current version information");
                parser.AddFlag("-nogui", "Specify this flag to run in headless mode with no user interface");
                parser.AddFlag("-nosplash", "Specify this flag to disable the splash screen (not required if using -nogui)");
                parser.AddFlag("-shutdown", "Specify this flag to shutdown all running balancers on this machine");
                // Alias of -shutdown; Run checks both names.
                parser.AddFlag("-s", "Specify this flag to shutdown all running balancers on this machine");
                parser.AddSetting("-py-ver", "3", "Specify the Python version for this Balancer instance to use");
                // Must happen before the Python runtime setup below, which reads the -py-ver
                // value.
                parser.ParseArguments(args);

                // The Python runtime has to be initialized before Run, since the script manager
                // there depends on it; -py-ver defaults to "3", the only Python here.
                DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.ResolvePythonVersion(DeadlineApplication.Balancer, parser.GetSetting("-py-ver")));

                // Run usually ends the process through Exit, so this return rarely completes
                // normally.
                return DeadlineBalancerApp.Run(parser);
            }
            catch (DeadlineConfigException e)
            {
                // Configuration errors log only their message; other errors log the full
                // exception.
                Trace2.WriteLine("Deadline Configuration Error: " + e.Message + Environment.NewLine + "Deadline Balancer will now exit.");

                return DeadlineBalancerApp.Exit(FranticX.Applications.Application2.ErrorCode);
            }
            catch (Exception e)
            {
                Trace2.WriteLine($"Exception on Startup: {e.ToString()}{Environment.NewLine}{Environment.NewLine}Deadline Balancer will now exit.");
                return DeadlineBalancerApp.Exit(FranticX.Applications.Application2.ErrorCode);
            }
        }
    }
}
