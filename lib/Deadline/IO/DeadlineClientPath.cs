using System;
using System.IO;

namespace Deadline.IO
{
    /// <summary>
    /// The client's folders: the bin folder that holds every program, and the client folder
    /// (DEADLINE_HOME, else ~/.deadline) with its settings, logs and temp files.
    /// </summary>
    public static class DeadlineClientPath
    {
        public static string DeadlineClientBin
        {
            get { return AppContext.BaseDirectory; }
        }

        public static string DeadlineClientHome
        {
            get
            {
                string home = Environment.GetEnvironmentVariable( "DEADLINE_HOME" );
                return string.IsNullOrEmpty( home )
                    ? Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), ".deadline" )
                    : Path.GetFullPath( home );
            }
        }

        public static string DeadlineClientLogs
        {
            get { return Path.Combine( DeadlineClientHome, "logs" ); }
        }

        public static string DeadlineClientTemp
        {
            get { return Path.Combine( DeadlineClientHome, "temp" ); }
        }

        /// <summary>
        /// The Python scripts that the programs' user interfaces run.
        /// </summary>
        public static string DeadlinePythonBin
        {
            get { return Path.Combine( DeadlineClientBin, "python" ); }
        }

        /// <summary>
        /// The folder where a worker keeps the data of the jobs it renders.
        /// </summary>
        public static string GetDeadlineClientSlaveJobsDataBase( string slaveName, bool create )
        {
            return GetSlaveFolder( slaveName, "jobsData", create );
        }

        /// <summary>
        /// The folder where a worker keeps the plugins it renders with.
        /// </summary>
        public static string GetDeadlineClientSlavePluginsBase( string slaveName, bool create )
        {
            return GetSlaveFolder( slaveName, "plugins", create );
        }

        private static string GetSlaveFolder( string slaveName, string folderName, bool create )
        {
            string folder = Path.Combine( DeadlineClientHome, "slave", slaveName, folderName );
            if( create )
            {
                Directory.CreateDirectory( folder );
            }
            return folder;
        }
    }
}
