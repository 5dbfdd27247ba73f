using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Deadline.IO;

namespace Deadline.Configuration
{
    /// <summary>
    /// The client's configuration: the settings file deadline.ini in the client folder, a "Key=Value" line
    /// each, and the version.
    /// </summary>
    public static class DeadlineConfig
    {
        private static string m_currentDirectory;

        public const string ApplicationName = "Deadline";
        public const string CommandBGAppName = "deadlinecommandbg";

        /// <summary>
        /// The settings file key that holds the repository folder.
        /// </summary>
        public const string NetworkRootKey = "NetworkRoot";

        public static string ConfigFileName
        {
            get { return Path.Combine( DeadlineClientPath.DeadlineClientHome, "deadline.ini" ); }
        }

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
    
        /// <summary>
        /// The repository that the client connects to, from the settings file.
        /// </summary>
        public static RepositoryConnectionSettings GetDefaultConnectionSettings()
        {
            string root = GetConfigValue( NetworkRootKey );
            if( string.IsNullOrWhiteSpace( root ) )
            {
                throw new DeadlineConfigException( "No repository is set: give its folder as \"" + NetworkRootKey + "=<folder>\" in " + ConfigFileName + "." );
            }
            return new RepositoryConnectionSettings( ConnectionType.MappedDrive, root.Trim() );
        }

        /// <summary>
        /// A value of the settings file, or null when it is not set.
        /// </summary>
        public static string GetConfigValue( string key )
        {
            return ReadConfig().TryGetValue( key, out string value ) ? value : null;
        }

        /// <summary>
        /// Sets a value of the settings file (null removes it). Programs that write at once take turns.
        /// </summary>
        public static void SetConfigValue( string key, string value )
        {
            using( Mutex mutex = new Mutex( false, "deadline-config-" + Convert.ToHexString( SHA1.HashData( Encoding.UTF8.GetBytes( ConfigFileName ) ) ) ) )
            {
                mutex.WaitOne();
                try
                {
                    Dictionary<string, string> values = ReadConfig();
                    if( value == null )
                    {
                        values.Remove( key );
                    }
                    else
                    {
                        values[key] = value;
                    }
                    Directory.CreateDirectory( DeadlineClientPath.DeadlineClientHome );
                    List<string> lines = new List<string> { "[Deadline]" };
                    foreach( KeyValuePair<string, string> pair in values )
                    {
                        lines.Add( pair.Key + "=" + pair.Value );
                    }
                    File.WriteAllLines( ConfigFileName, lines );
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static Dictionary<string, string> ReadConfig()
        {
            return ReadKeyValueFile( ConfigFileName );
        }

        /// <summary>
        /// Reads a file of "Key=Value" lines (keys in any case); other lines are passed over. A missing file
        /// reads as empty.
        /// </summary>
        public static Dictionary<string, string> ReadKeyValueFile( string fileName )
        {
            Dictionary<string, string> values = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            if( File.Exists( fileName ) )
            {
                foreach( string line in File.ReadAllLines( fileName ) )
                {
                    int equals = line.IndexOf( '=' );
                    if( equals > 0 )
                    {
                        values[line.Substring( 0, equals ).Trim()] = line.Substring( equals + 1 ).Trim();
                    }
                }
            }
            return values;
        }
    }
}
