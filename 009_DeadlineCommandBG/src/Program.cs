/*
 * Runs a Deadline command as a background child process and captures both its console output and
 * its exit code in files. Main picks and initializes a Python runtime from the arguments, then
 * passes the remaining arguments to Run. Run may replace the arguments with lines read from a
 * single argument file and strips an optional "-outputfiles" flag. It then writes output and exit
 * code to temporary names with a random four-character suffix and moves them to their final names
 * once both are closed. Console output is redirected only while initialization and Submit.Perform
 * run, and is restored in a finally block.
 */
namespace DeadlineCommandBG
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Deadline;
    using Deadline.Applications;
    using Deadline.Configuration;
    using Deadline.IO;
    using Deadline.StorageDB.RepositoryConnect;
    using Deadline.Submission;
    using FranticX;
    using FranticX.Applications;
    using FranticX.Collections.Specialized;
    using FranticX.Diagnostics;
    using FranticX.Diagnostics.Tracing;
    using FranticX.Interop;
    using FranticX.IO;
    using FranticX.Utils;

    public class DeadlineCommandBGApp
    {
        #region Main Functions

        /// <summary>
        /// Returns the same error code it writes to the exit code file, so callers can use either
        /// the process exit code or the file.
        /// </summary>
        internal static int Run( string[] args )
        {
            //Set the default culture to InvariantCulture, where possible.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            //Force the trace to a reasonable mode for the child process.
            Trace2.DefaultRouting = TraceRouting.WriteLog;

            RepositoryStorageBase.DefaultLeanConnection = true;

            RepositoryStorageBase.DefaultConnectionLimit = 1;

            //Have to do it here so we can adjust the DeadlineConfig & DeadlineSettings directories
            //on the fly
            DeadlineConfig.InitCurrentDirectory();

            //If there is only one argument, and it's a path to a file, we're most likely being called from
            //another class using the resource file as some form of re-direction.
            List<string> cmdLineArgs = new List<string>(args);
            // A single argument is treated as a possible argument file unless it is "Version",
            // compared ignoring case. For example, a file holding " -a ", an empty line and "b"
            // becomes the arguments {"-a", "b"}: each line is trimmed and blank lines are dropped.
            if( args.Length == 1 && string.Compare( args[0], "Version", true ) != 0 )
            {
                string argFilePathOrFileName = args[0];

                argFilePathOrFileName =
                    DeadlineConfig.CheckIfFileNameIsUnrooted( argFilePathOrFileName );

                // If the path is not rooted or the file does not exist, the single argument is
                // passed on unchanged as the command.
                if( Path2.IsPathRooted( argFilePathOrFileName ) && File.Exists( argFilePathOrFileName ) )
                {
                    cmdLineArgs = new List<string>();
                    using( StreamReader sr = new StreamReader
                               ( argFilePathOrFileName, System.Text.Encoding.Default ) )
                    {
                        string line = sr.ReadLine();
                        while( line != null )
                        {
                            line = line.Trim();
                            if( line.Length > 0 )
                            {
                                cmdLineArgs.Add( line );
                            }
                            line = sr.ReadLine();
                        }
                        sr.Close();
                    }
                    //Reset args with the new command line args.
                    args = cmdLineArgs.ToArray();
                }
            }

            bool outputToFiles = false;
            string outputFilePath = "";
            string exitCodeFilePath = "";
            StringCollection2 cmds = new StringCollection2( args );
            // Expects the layout "-outputfiles <outputPath> <exitCodePath>". The flag and its two
            // values are removed together so that Submit.Perform never sees them.
            int outputFilesIndex = cmds.IndexOf( "-outputfiles", true );
            if( outputFilesIndex >= 0 )
            {
                outputFilePath = cmds[outputFilesIndex + 1];
                exitCodeFilePath = cmds[outputFilesIndex + 2];
                outputToFiles = true;

                cmds.RemoveRange( outputFilesIndex, 3 );
                args = cmds.ToArray();
            }

            //Generate a unique random extension for this dsubmit, so we don't accidentally overrite something.
            string random = Random2.NextAlphaNumericString( 4 );
            string outputFile, exitCodeFile, outputFileRedirected, exitCodeFileRedirected;
            if( outputToFiles )
            {
                // With outputFilePath "out" and suffix "a1B2", the temporary name is
                // "out_a1B2.tmp". The final names stay exactly as the caller gave them.
                outputFile = FranticX.String2.BuildString( new string[] { outputFilePath, "_", random, ".tmp" } );
                outputFile = DeadlineConfig.CheckIfFileNameIsUnrooted( outputFile );

                exitCodeFile = FranticX.String2.BuildString( new string[] { exitCodeFilePath, "_", random, ".tmp" } );
                exitCodeFile = DeadlineConfig.CheckIfFileNameIsUnrooted( exitCodeFile );

                outputFileRedirected = outputFilePath;
                exitCodeFileRedirected = exitCodeFilePath;
            }
            else
            {
                // Without -outputfiles, both files go to the client temp directory, which is
                // created if missing. The final names are fixed, so each run replaces the previous
                // run's files.
                string temp = DeadlineClientPath.DeadlineClientTemp;
                if( !Directory.Exists( temp ) )
                {
                    Directory.CreateDirectory( temp );
                }

                outputFile = Path2.Combine( temp, FranticX.String2.BuildString( new string[] { "dsubmitoutput_", random, ".tmp" } ) );
                exitCodeFile = Path2.Combine( temp, FranticX.String2.BuildString( new string[] { "dsubmitexitcode_", random, ".tmp" } ) );

                outputFileRedirected = Path2.Combine( temp, "dsubmitoutput.txt" );
                exitCodeFileRedirected = Path2.Combine( temp, "dsubmitexitcode.txt" );
            }

            //Just in case this dsubmit instance has the same tmp file name, which could cause an overwrite.
            if( File.Exists( outputFile ) )
            {
                File.Delete( outputFile );
            }
            // The final targets must be removed beforehand because File.Move in MoveOutputFiles
            // throws if the destination already exists.
            if( File.Exists( outputFileRedirected ) )
            {
                File.Delete( outputFileRedirected );
            }

            if( File.Exists( exitCodeFile ) )
            {
                File.Delete( exitCodeFile );
            }
            if( File.Exists( exitCodeFileRedirected ) )
            {
                File.Delete( exitCodeFileRedirected );
            }

            int errorCode;

            //Initialize DeadlineConfig (and DeadlineSettings) to work with piped command line.
            using( StreamWriter sw = new StreamWriter( outputFile, false ) )
            {
                // The original writer is kept so the finally block can restore it. Until then,
                // everything written through Console lands in the temporary output file.
                TextWriter stdOut = Console.Out;
                Console.SetOut( sw );
                try
                {
                    // Initialization runs inside the try so that configuration or library failures
                    // are reported in the output file and end with Application2.ErrorCode instead
                    // of escaping.
                    TryInitialize();

                    errorCode = Submit.Perform( args );
                }
                catch( System.Reflection.ReflectionTypeLoadException )
                {
                    Console.WriteLine( "A Type Load exception occurred when trying to run this application. This is often caused by a missing mono component." );

                    errorCode = Application2.ErrorCode;
                }
                catch( FileNotFoundException fileNotFound )
                {
                    Console.WriteLine(
                        String2.BuildString(
                            "A Missing Library exception occurred when trying to initialize the database connection. This is often caused by a missing mono component.",
                            "\n\n",
                            ExceptionUtils.ToString( fileNotFound ) ) );
                    errorCode = Application2.ErrorCode;
                }
                catch( Exception ex )
                {
                    // Submission errors are written with full exception details, configuration
                    // errors with only their message, and anything else with ex.ToString().
                    if( ex is DeadlineSubmissionException )
                    {
                        Console.WriteLine( "A Submission Error Occurred:" );
                        Console.WriteLine( ExceptionUtils.ToString( ex ) );
                    }
                    else if( ex is DeadlineConfigException )
                    {
                        Console.WriteLine( "Deadline Configuration Error: " );
                        Console.WriteLine( ex.Message );
                    }
                    else
                    {
                        Console.WriteLine( "An Unexpected Error Occurred:" );
                        Console.WriteLine( ex.ToString() );
                    }
                    errorCode = Application2.ErrorCode;
                }
                finally
                {
                    Console.SetOut( stdOut );
                    // The null-conditional call skips the disconnect when no base instance exists.
                    DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
                }
                sw.Close();
            }

            // The exit code file is written after the output file has been closed.
            using( StreamWriter exitCodeWriter = new StreamWriter( exitCodeFile, false, System.Text.Encoding.Default ) )
            {
                // The code is written as decimal text, e.g. "0" or the value of
                // Application2.ErrorCode.
                exitCodeWriter.Write( errorCode );
                exitCodeWriter.Close();
            }

            // Runs only after both writers are closed. Output is moved before the exit code, so
            // once the final exit code file exists, the final output file is already in place.
            MoveOutputFiles( outputFile, outputFileRedirected, exitCodeFile, exitCodeFileRedirected );

            return errorCode;
        }

        /// <summary>
        /// Neither move overwrites: an existing destination makes File.Move throw, and the
        /// exception propagates out of Run to Main.
        /// </summary>
        static void MoveOutputFiles( string outputFile, string outputFileRedirected, string exitCodeFile, string exitCodeFileRedirected )
        {
            File.Move( outputFile, outputFileRedirected );
            File.Move( exitCodeFile, exitCodeFileRedirected );
        }

        /// <summary>
        /// Every failure while logging is swallowed, including a failed cast when the exception
        /// object is not an Exception, so the handler itself never throws.
        /// </summary>
        private static void UnhandledExceptionThrownHandler( object sender, UnhandledExceptionEventArgs args )
        {
            try
            {
                Exception ex = (Exception)args.ExceptionObject;
                Trace2.WriteLine( String2.BuildString( "An unhandled exception occurred: ", ExceptionUtils.ToString( ex, true, true ) ) );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Failure to register the unhandled exception handler is only reported. Configuration
        /// setup must come before the base application instance is created, and the process name is
        /// set last.
        /// </summary>
        static void TryInitialize()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler( UnhandledExceptionThrownHandler );
            }
            catch( Exception ex )
            {
                Console.WriteLine( "could not set AppDomain.CurrentDomain.UnhandledException" );
                Console.WriteLine( String2.BuildString( "reason: ", ExceptionUtils.ToString( ex ) ) );
            }

            DeadlineConfig.InitApplication( true, false );
            DeadlineApplicationManager.CreateBaseInstance( DeadlineApplication.CommandBG );
            libc.SetProcessName( DeadlineConfig.CommandBGAppName );
        }

        #endregion
    }

    public class DeadlineCommandBGAppStartup : DeadlineCommandBGApp
    {
        [STAThread]
        private static int Main( string[] args )
        {
            try
            {
                // The args array is passed by reference so the runtime option can be taken out
                // before Run parses the remaining arguments.
                var runtime = DeadlinePythonRuntime.ExtractPythonVersion( ref args );
                DeadlinePythonRuntime.Initialize( DeadlinePythonRuntime.ResolvePythonVersion( DeadlineApplication.CommandBG, runtime ) );
                return DeadlineCommandBGApp.Run( args );
            }
            catch( Exception e )
            {
                // Reached for failures outside Run's own handling, such as Python runtime setup or
                // the file moves. These are traced rather than written to the output files.
                Trace2.WriteException( e );

                return Application2.ErrorCode;
            }
            finally
            {
                // Turn off network call metrics tracking.
                NetworkCallLogger.TrackCallMetrics = false;
            }
        }
    }
}
