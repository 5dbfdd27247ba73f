using System;
using System.IO;
using System.Reflection;

using Deadline.IO;

namespace Deadline.Configuration
{
    /// <summary>
    /// The client's configuration.
    /// </summary>
    public static class DeadlineConfig
    {
        private static string m_currentDirectory;

        public const string ApplicationName = "Deadline";
        public const string CommandBGAppName = "deadlinecommandbg";

        public static string ShortVersionText
        {
            get
            {
                Version version = typeof( DeadlineConfig ).Assembly.GetName().Version;
                return version.Major + "." + version.Minor;
            }
        }

        public static string VersionText
        {
            get { return "v" + typeof( DeadlineConfig ).Assembly.GetName().Version + " Release"; }
        }

        /// <summary>
        /// Prepares the client folder (settings, logs and temp) for this program; the command-line tools
        /// also record the current folder here. No caller sets the second flag.
        /// </summary>
        public static void InitApplication( bool initCurrentDirectory, bool unused = false )
        {
            if( initCurrentDirectory )
            {
                InitCurrentDirectory();
            }
            Directory.CreateDirectory( DeadlineClientPath.DeadlineClientLogs );
            Directory.CreateDirectory( DeadlineClientPath.DeadlineClientTemp );
        }

        /// <summary>
        /// Records the folder against which relative file names resolve.
        /// </summary>
        public static void InitCurrentDirectory()
        {
            m_currentDirectory = Environment.CurrentDirectory;
        }

        /// <summary>
        /// Returns a relative file name resolved against the current folder; a rooted one is returned as it is.
        /// </summary>
        public static string CheckIfFileNameIsUnrooted( string fileName )
        {
            if( string.IsNullOrEmpty( fileName ) || Path.IsPathRooted( fileName ) )
            {
                return fileName;
            }
            return Path.Combine( m_currentDirectory ?? Environment.CurrentDirectory, fileName );
        }
    }
}
