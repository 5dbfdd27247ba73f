/*
 * Starts the Deadline Monitor process. Main registers the Monitor's flags and settings on a parser
 * that exits on bad input, parses the arguments, and initializes the Python runtime with the
 * version resolved from -py-ver. It then hands the parsed parser to the inherited RunMonitor and
 * returns that method's result. Failures anywhere in these steps are written to the trace with a
 * message chosen by exception type, and the process ends through Exit with the application error
 * code.
 */
using System;
using System.IO;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;
using FranticX.IO;
using FranticX.Utils;
using Deadline;
using Deadline.Applications;
using Deadline.Configuration;
using DeadlineMonitor;

/// <summary>
/// Derives from DeadlineMonitorApp to reach the protected Exit helper.
/// </summary>
internal class MonitorLauncher : DeadlineMonitorApp
{
    /// <summary>
    /// The scripted desktop UI needs the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // The try covers RunMonitor as well as setup, so an exception escaping the running Monitor
        // is reported by the handlers below rather than left unhandled.
        try
        {
            // Parse errors exit the process inside ParseArguments, so bad arguments never reach
            // RunMonitor.
            CommandLineParser cl = new CommandLineParser(CommandLineParserErrorMode.Exit);

            //Add process commands
            cl.AddFlag("-about", "Specify this flag to show the about message");
            // The informational flags are only registered here; the parser holds them for
            // RunMonitor to read through cl.
            cl.AddFlag("-help", "Specify this flag to show the command line usage");
            cl.AddFlag("-version", "Specify this flag to show the current version information");
            cl.AddFlag("-nosplash", "Specify this flag to disable the splash screen");

            // -shutdown and -s are aliases. RunMonitor checks both flags.
            cl.AddFlag("-shutdown", "Specify this flag to shutdown all running monitors on this machine");
            cl.AddFlag("-s", "Specify this flag to shutdown all running monitors on this machine");
            // Without -new, startup fails when the Monitor port is already in use.
            cl.AddFlag("-new", "Specify this flag to start up a new Monitor if another one is already running");
            cl.AddFlag("-log-api-calls", "Specify this flag to enable detailed logging of API requests.");
            // The console and no-interface modes are separate flags, so each must be checked on
            // its own.
            cl.AddFlag("-nogui", "Specify this flag to use the Monitor with a console user interface");
            cl.AddFlag("-test-nogui", "Specify this flag to run the Monitor in testing mode with no interface");

            // -repository takes priority over -rcs and -proxyserver when a connection is chosen.
            cl.AddSetting("-repository", "Specify this option to have the Monitor connect to the given repository path");

            // Each custom viewer has four settings that share a numeric suffix from 1 to 3.
            // Registering them only adds them to the parser and its usage text; their values are
            // read later from cl by name.
            cl.AddSetting("-imageviewer1", "Sets the Image Viewer 1 Executable in the Monitor Options");
            cl.AddSetting("-imageviewerargs1", "Sets the Image Viewer 1 Arguments in the Monitor Options");
            cl.AddSetting("-imageviewername1", "Sets the Image Viewer 1 Name in the Monitor Options");
            cl.AddSetting("-imageviewerchunked1", "Sets Image Viewer 1 Supports Chunked Tasks in the Monitor Options");

            cl.AddSetting("-imageviewer2", "Sets the Image Viewer 2 Executable in the Monitor Options");
            cl.AddSetting("-imageviewerargs2", "Sets the Image Viewer 2 Arguments in the Monitor Options");
            cl.AddSetting("-imageviewername2", "Sets the Image Viewer 2 Name in the Monitor Options");
            cl.AddSetting("-imageviewerchunked2", "Sets Image Viewer 2 Supports Chunked Tasks in the Monitor Options");

            cl.AddSetting("-imageviewer3", "Sets the Image Viewer 3 Executable in the Monitor Options");
            cl.AddSetting("-imageviewerargs3", "Sets the Image Viewer 3 Arguments in the Monitor Options");
            cl.AddSetting("-imageviewername3", "Sets the Image Viewer 3 Name in the Monitor Options");
            cl.AddSetting("-imageviewerchunked3", "Sets Image Viewer 3 Supports Chunked Tasks in the Monitor Options");

            // The index matches the numeric suffix of the viewer settings above, so 2 refers to
            // the -imageviewer2 group.
            cl.AddSetting("-preferredviewer", "A number from 0 to 3 that sets the Preferred Image Viewer in the Monitor Options (0=DefaultViewer, and 1, 2, and 3 represent the three Custom Viewers)");

            // These options are settings rather than flags, so each takes a true or false value
            // and can switch an option off as well as on, which a flag could not do.
            cl.AddSetting("-draganddropdep", "True or false to enable or disable Drag & Drop Dependencies in the Monitor Options");
            cl.AddSetting("-housecleanupdates", "True or false to enable or disable Show House Cleaning Updates In Status Bar in the Monitor Options");
            cl.AddSetting("-pendingjobupdates", "True or false to enable or disable Show Pending Job Scan Updates In Status Bar in the Monitor Options");
            cl.AddSetting("-reporepairupdates", "True or false to enable or disable Show Repository Repair Updates In Status Bar in the Monitor Options");
            cl.AddSetting("-slavepinging", "True or false to enable or disable Enable Worker Pinging in the Monitor Options");
            cl.AddSetting("-taskstateprogress", "True or false to enable or disable Show Task States In Job Progress Bar in the Monitor Options");
            cl.AddSetting("-joberrorcolors", "True or false to enable or disable Change Color Of Jobs That Accumulate Errors in the Monitor Options");
            cl.AddSetting("-groupjobbatches", "True or false to enable or disable the 'Group Jobs by Batch Name' setting in the Monitor Options.");
            cl.AddSetting("-taskerrorcolors", "True or false to enable or disable Change Color Of Tasks That Accumulate Errors in the Monitor Options");
            // Registration takes no range, so the 0 to 2 bound given in the help text is not
            // checked by the parser.
            cl.AddSetting("-taskdoubleclick", "A number from 0 to 2 that sets the Default Task Double-click Behaviour in the Monitor Options (0=Automatic, 1=Connect To Worker Log, 2=View Image)");
            cl.AddSetting("-rendertaskdoubleclick", "A number from 0 to 2 that sets the Render Task Double-click Behaviour in the Monitor Options (0=Automatic, 1=Connect To Worker Log, 2=View Image)");
            cl.AddSetting("-completetaskdoubleclick", "A number from 0 to 2 that sets the Complete Task Double-click Behaviour in the Monitor Options (0=Automatic, 1=Connect To Worker Log, 2=View Image)");
            cl.AddSetting("-failtaskdoubleclick", "A number from 0 to 2 that sets the Fail Task Double-click Behaviour in the Monitor Options (0=Automatic, 1=Connect To Worker Log, 2=View Image)");

            cl.AddSetting("-searchhistorylength", "The length for history in the monitor.");
            // Kept for older command lines. Only the help text names -poweruser as its
            // replacement.
            cl.AddSetting("-superuser", "(Deprecated) Synonym for '-poweruser'. See documentation for details.");
            // Both names are registered, so either one parses without error.
            cl.AddSetting("-poweruser", "True or false to enable or disable Start In Power User Mode in the Monitor Options");
            cl.AddSetting("-streampulselogs", "True or false to enable or disable Stream Job Logs from Pulse in the Monitor Options");
            // Deprecated alias. RunMonitor reads it only when -rcs is empty.
            cl.AddSetting("-proxyserver", "(Deprecated) Synonym for '-rcs'.");
            // Both -rcs and its alias are registered, so an older command line using -proxyserver
            // still parses.
            cl.AddSetting("-rcs", "Specify this option to have the Monitor connect to the given remote connection server");

            // The value is read right after parsing and passed as given, together with the Monitor
            // application type, to ResolvePythonVersion; Initialize receives the version it
            // resolves.
            cl.AddSetting("-py-ver", "Specify the Python version for this Monitor instance to use");

            //Parse the command line
            cl.ParseArguments(args);

            // The Python runtime has to be initialized before RunMonitor, because RunMonitor
            // imports the UI modules through the script manager.
            DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.ResolvePythonVersion(DeadlineApplication.Monitor, cl.GetSetting("-py-ver")));

            // Main returns int, so RunMonitor's result becomes the process exit code.
            return RunMonitor(cl);
        }
        catch (DeadlineConfigException ex)
        {
            // This handler comes before the general Exception handler so configuration errors get
            // their own message, which carries only the exception message and not its full text.
            Trace2.WriteLine("Deadline Configuration Error: " + ex.Message + Environment.NewLine + "Deadline Monitor will now exit.");
            // Exit ends the process, so this return is never reached at runtime.
            return Exit(FranticX.Applications.Application2.ErrorCode);
        }
        catch (Exception ex)
        {
            string exceptionString = ExceptionUtils.ToString(ex, true, true);
            // These two exception types get a short hint instead of the full exception text. The
            // FileNotFoundException case still appends the exception details.
            if (ex is System.Reflection.ReflectionTypeLoadException)
            {
                // The checks use "is", so exception types derived from these two also get the
                // short hint.
                exceptionString = "A Type Load exception occurred when trying to run this application. This is often caused by a missing mono component.";
            }
            else if (ex is FileNotFoundException)
            {
                exceptionString = "A Missing Library exception occurred when trying to initialize the database connection. This is often caused by a missing mono component.\n\n" + ExceptionUtils.ToString(ex);
            }

            Trace2.WriteLine("Exception on Startup: " + exceptionString + Environment.NewLine + Environment.NewLine + "Deadline Monitor will now exit.");
            // Both handlers exit with the same error code, so the exit code alone does not show
            // which kind of startup failure occurred.
            return Exit(FranticX.Applications.Application2.ErrorCode);
        }
    }
}
