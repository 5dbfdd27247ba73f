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
    }
}
