using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Jobs;
using FranticX.Applications;

namespace Deadline.Submission
{
    /// <summary>
    /// Carries out a deadlinecommand command line: the version, or the submission of a job to the repository.
    /// </summary>
    public static class Submit
    {
        /// <summary>
        /// The job info keys that set the Job member of that name (or "Job" and that name).
        /// </summary>
        internal static readonly string[] JobInfoKeys =
        {
            "Name", "UserName", "Comment", "Department", "Pool", "SecondaryPool", "Group", "Priority",
            "ChunkSize", "ConcurrentTasks", "MachineLimit", "BatchName"
        };

        /// <summary>
        /// With "Version" as the only argument, prints the version. With two or more arguments,
        /// submits a job. Anything else prints the usage and returns the error code. "Version"
        /// followed by more arguments is treated as a submission.
        /// </summary>
        public static int Perform( string[] args )
        {
            if( args.Length == 1 && string.Equals( args[0], "Version", StringComparison.OrdinalIgnoreCase ) )
            {
                Console.WriteLine( DeadlineConfig.VersionText );
                return Application2.SuccessCode;
            }
            if( args.Length >= 2 )
            {
                return SubmitJob( args );
            }

            PrintUsage();
            return Application2.ErrorCode;
        }

        /// <summary>
        /// Submits the job that the job info and plugin info files describe, with its auxiliary files.
        /// </summary>
        private static int SubmitJob( string[] args )
        {
            Job job;
            List<Task> tasks;
            // Auxiliary files are every argument after the two info files. Their names are
            // resolved once here, so the existence check and the copy use the same path.
            string[] auxiliaryFiles = args.Skip( 2 ).Select( DeadlineConfig.CheckIfFileNameIsUnrooted ).ToArray();
            try
            {
                Dictionary<string, string> jobInfo = ReadInfoFile( args[0], "job info" );
                Dictionary<string, string> pluginInfo = ReadInfoFile( args[1], "plugin info" );
                // All input is checked before connecting, so a missing file fails without touching
                // the repository.
                string missing = auxiliaryFiles.FirstOrDefault( f => !File.Exists( f ) );
                if( missing != null )
                {
                    throw new DeadlineSubmissionException( "The auxiliary file \"" + missing + "\" does not exist." );
                }
                job = CreateJob( jobInfo, pluginInfo, auxiliaryFiles );
                tasks = CreateTasks( job );
            }
            catch( DeadlineSubmissionException e )
            {
                Console.WriteLine( "Error: " + e.Message );
                return Application2.ErrorCode;
            }

            // Only reached once the job and tasks are built. Failures from here on are not caught
            // as submission errors and propagate to the caller.
            DeadlineApplicationManager manager = DeadlineApplicationManager.GetBaseInstance();
            manager.Connect();
            DataController dataController = manager.DataController;
            Console.WriteLine( "Submitting to Repository: " + dataController.RepositoryStorage.Root );

            // Files are copied before AddJob, so the job never appears without its auxiliary
            // folder filled. Two files with the same name from different folders overwrite each
            // other, and the last one wins.
            if( auxiliaryFiles.Length > 0 )
            {
                string folder = dataController.RepositoryStorage.GetJobAuxiliaryFolder( job.ID );
                Directory.CreateDirectory( folder );
                foreach( string file in auxiliaryFiles )
                {
                    File.Copy( file, Path.Combine( folder, Path.GetFileName( file ) ), true );
                }
            }
            dataController.JobStorage.AddJob( job, tasks );

            Console.WriteLine( "Result=Success" );
            // Callers parse the "JobID=" line from the output.
            Console.WriteLine( "JobID=" + job.ID );
            return Application2.SuccessCode;
        }

        internal static Job CreateJob( Dictionary<string, string> jobInfo, Dictionary<string, string> pluginInfo, string[] auxiliaryFiles )
        {
            // These values are defaults. The job info loop below runs afterwards, so a "UserName"
            // key overrides the environment's user.
            Job job = new Job
            {
                ID = NewJobID(),
                UserName = Environment.UserName,
                JobSubmitMachine = Environment.MachineName,
                SubmitDateTime = DateTime.Now,
                PluginInfo = pluginInfo,
                AuxiliarySubmissionFileNames = auxiliaryFiles.Select( Path.GetFileName ).ToArray(),
            };

            if( !jobInfo.TryGetValue( "Plugin", out string plugin ) || plugin.Length == 0 )
            {
                throw new DeadlineSubmissionException( "The job info file does not give the Plugin." );
            }
            job.PluginName = plugin;

            if( !jobInfo.TryGetValue( "Frames", out string frames ) || frames.Length == 0 )
            {
                throw new DeadlineSubmissionException( "The job info file does not give the Frames." );
            }
            job.JobFrames = frames;

            // A key maps to the Job property of that name, else to "Job" plus the name; for
            // example, "ChunkSize" may set JobChunkSize. Keys that are absent leave the defaults
            // untouched.
            foreach( string key in JobInfoKeys.Where( jobInfo.ContainsKey ) )
            {
                PropertyInfo property = typeof( Job ).GetProperty( key ) ?? typeof( Job ).GetProperty( "Job" + key );
                if( property.PropertyType == typeof( int ) )
                {
                    if( !int.TryParse( jobInfo[key], out int number ) )
                    {
                        throw new DeadlineSubmissionException( "The job info's " + key + " must be a whole number, not \"" + jobInfo[key] + "\"." );
                    }
                    property.SetValue( job, number );
                }
                else
                {
                    property.SetValue( job, jobInfo[key] );
                }
            }
            return job;
        }

        internal static string NewJobID()
        {
            // The first 8 hex digits are the Unix seconds, so IDs sort by submission second. They
            // are followed by 16 hex digits of a non-negative random long, giving 24 characters.
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString( "x8" ) + Random.Shared.NextInt64().ToString( "x16" );
        }

        /// <summary>
        /// Splits the job's frames into tasks of ChunkSize frames each.
        /// </summary>
        internal static List<Task> CreateTasks( Job job )
        {
            int[] frames;
            try
            {
                frames = FrameUtils.Parse( job.JobFrames );
            }
            catch( FormatException e )
            {
                // A bad frame list is reported as "Error: ..." with the error code instead of
                // escaping as a FormatException.
                throw new DeadlineSubmissionException( e.Message );
            }

            // A chunk size of zero or less becomes 1. With frames 1-5 and chunk size 2, this gives
            // tasks 0:[1,2], 1:[3,4] and 2:[5].
            int chunkSize = Math.Max( 1, job.JobChunkSize );
            List<Task> tasks = frames.Chunk( chunkSize ).Select( ( chunk, index ) => new Task
            {
                JobID = job.ID,
                TaskID = index,
                FrameList = chunk,
                Frames = FrameUtils.ToFrameString( chunk ),
            } ).ToList();
            // TaskCount is set from the list that is handed to AddJob, so the two always agree.
            job.TaskCount = tasks.Count;
            return tasks;
        }

        /// <summary>
        /// Reads a file of "key=value" lines.
        /// </summary>
        private static Dictionary<string, string> ReadInfoFile( string fileName, string kind )
        {
            string path = DeadlineConfig.CheckIfFileNameIsUnrooted( fileName );
            if( !File.Exists( path ) )
            {
                throw new DeadlineSubmissionException( "The " + kind + " file \"" + path + "\" does not exist." );
            }

            return DeadlineConfig.ReadKeyValueFile( path );
        }

        private static void PrintUsage()
        {
            Console.WriteLine( "Usage: deadlinecommand <command>" );
            Console.WriteLine( "Commands:" );
            Console.WriteLine( "  Version                                                 Prints the version." );
            Console.WriteLine( "  <job info file> <plugin info file> [auxiliary files...]  Submits a job." );
        }
    }
}
