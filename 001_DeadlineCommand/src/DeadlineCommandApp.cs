using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

using Deadline;
using Deadline.Applications;
using Deadline.Configuration;
using Deadline.StorageDB.RepositoryConnect;
using Deadline.Submission;

using FranticX;
using FranticX.Diagnostics;
using FranticX.Diagnostics.Profiling;
using FranticX.Diagnostics.Tracing;
using FranticX.IO;
using FranticX.Utils;

namespace DeadlineCommand {
	public class DeadlineCommandApp {
	/// <summary>
	/// The main entry point for the application. Will attempt to submit items to the repository.
	/// </summary>
	internal static int Run(string[] arguments) {
        // Setting the default thread culture to invariant makes number and date formatting
        // independent of the machine's locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        Trace2.DefaultRouting = TraceRouting.Always;
        RepositoryStorageBase.DefaultLeanConnection = true;
        RepositoryStorageBase.DefaultConnectionLimit = 1;

        try {
            // Failures here and below are only traced, so startup continues without the crash
            // handler or error mode.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }
        catch (Exception e) {
            Trace2.WriteLine("could not set AppDomain.CurrentDomain.UnhandledException");
            Trace2.WriteLine(String2.BuildString("reason: ", ExceptionUtils.ToString(e)));
        }

        try {
            FranticX.Interop.Kernel32.SetErrorMode(FranticX.Interop.Kernel32.SEM_FAILCRITICALERRORS | FranticX.Interop.Kernel32.SEM_NOGPFAULTERRORBOX);
        }
        catch (Exception e) {
            Trace2.WriteLine("could not set error mode to \"SEM_FAILCRITICALERRORS | Kernel32.SEM_NOGPFAULTERRORBOX\"");
            Trace2.WriteLine(String2.BuildString("reason: ", ExceptionUtils.ToString(e)));
        }

        DeadlineConfig.InitApplication(true, false);
        DeadlineApplicationManager.CreateBaseInstance(DeadlineApplication.DeadlineCommand);

        List<string> args = new List<string>(arguments);

        // A single argument other than "Version" (case-insensitive) may name a file of real
        // arguments; "Version" is passed through unchanged so it is never treated as a file name.
        if (arguments.Length == 1 && String.Compare(arguments[0], "Version", true) != 0) {
            string fileName = arguments[0];
            fileName = DeadlineConfig.CheckIfFileNameIsUnrooted(fileName);

            // If the name does not resolve to an existing rooted file, the original single
            // argument is passed on as given.
            if (Path2.IsPathRooted(fileName) && File.Exists(fileName)) {
                args = new List<string>();

                // Encoding.Default on .NET is UTF-8, so the file is read as UTF-8.
                using (StreamReader sr = new StreamReader(fileName, Encoding.Default)) {
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        // Each line becomes one argument after trimming, and blank lines are
                        // dropped, so an argument cannot contain leading or trailing whitespace.
                        line = line.Trim();
                        if (line.Length > 0) {
                            args.Add(line);
                        }
                    }
                    sr.Close();
                }

                arguments = args.ToArray();
            }
        }

        return Submit.Perform(arguments);
    }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            try {
                // The handler swallows its own failures, since throwing from an
                // unhandled-exception handler would mask the original error.
                Exception exception = (Exception)e.ExceptionObject;
                Console.WriteLine(String2.BuildString("An unhandled exception occurred: ", ExceptionUtils.ToString(exception, true, true)));
            }
            catch {
            }
        }
        private static ProfilingSection initializationSection = new ProfilingSection("DeadlineCommand", "Initilization");
        private static ProfilingSection argumentCheckSection = new ProfilingSection("DeadlineCommand", "Argument Check");
        private static ProfilingSection performSection = new ProfilingSection("DeadlineCommand", "Perform");
		
	}
	
	public class DeadlineCommandAppStartup : DeadlineCommandApp	{
        [STAThread]
        private static int Main(string[] args) {
            try {
                var runtime = DeadlinePythonRuntime.ExtractPythonVersion(ref args);
                DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.ResolvePythonVersion(DeadlineApplication.DeadlineCommand, runtime));
                return DeadlineCommandApp.Run(args);
            }
            catch (Exception e) {
                Trace2.WriteException(e);
                return FranticX.Applications.Application2.ErrorCode;
            }
            finally {
                DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
                Deadline.IO.NetworkCallLogger.TrackCallMetrics = false;
            }
        }
	}
}
