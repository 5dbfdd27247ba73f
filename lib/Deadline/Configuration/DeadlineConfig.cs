using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Deadline.Applications;
using Deadline.Controllers;
using Deadline.IO;
using FranticX;

namespace Deadline.Configuration
{
    /// <summary>
    /// The client's configuration: the settings file deadline.ini in the client folder, a "Key=Value" line
    /// each, and the version.
    /// </summary>
    public static partial class DeadlineConfig
    {
        private static string m_currentDirectory;
        private static FileStream m_startupLock;

        public const string ApplicationName = "Deadline";
        public const string CommandBGAppName = "deadlinecommandbg";
        public const string MonitorAppName = "deadlinemonitor";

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

        public static string GetAboutText( DataController dataController = null )
        {
            string text = ApplicationName + " " + VersionText;
            return dataController == null ? text : text + Environment.NewLine + "Repository: " + dataController.RepositoryStorage.Root;
        }

        /// <summary>
        /// Whether the client settings ask every program to run without its user interface.
        /// </summary>
        public static bool GetNoGuiMode()
        {
            return GetBoolValue( "NoGuiMode" );
        }

        /// <summary>
        /// Takes the machine-wide startup lock, so that programs start one at a time; waits up to 30 seconds.
        /// </summary>
        public static void LockApplicationStartupPort()
        {
            Directory.CreateDirectory( DeadlineClientPath.DeadlineClientHome );
            string lockFile = Path.Combine( DeadlineClientPath.DeadlineClientHome, "startup.lock" );
            for( DateTime until = DateTime.Now.AddSeconds( 30 ); m_startupLock == null; Thread.Sleep( 100 ) )
            {
                try
                {
                    m_startupLock = new FileStream( lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
                }
                catch( IOException ) when( DateTime.Now < until )
                {
                }
                catch( IOException e )
                {
                    throw new DeadlineStartupException( "Could not take the startup lock " + lockFile + ": " + e.Message );
                }
            }
        }

        public static void LockSlaveStartupPort()
        {
            LockApplicationStartupPort();
        }

        public static void UnlockApplicationStartupPort()
        {
            m_startupLock?.Dispose();
            m_startupLock = null;
        }

        /// <summary>
        /// Whether several named worker instances may run on this machine (the -name setting).
        /// </summary>
        public static bool GetMultipleSlaveInstancesEnabled()
        {
            return GetBoolValue( "MultipleSlavesEnabled" );
        }

        public static bool IsSlaveConfigNameValid( string configName )
        {
            return Regex.IsMatch( configName, "^[A-Za-z0-9_-]+$" );
        }

        public static string CleanSlaveConfigName( string configName )
        {
            return configName.Trim();
        }

        /// <summary>
        /// A named instance's worker name: the machine's name and the instance's.
        /// </summary>
        public static string GetSlaveNameFromConfigName( string configName )
        {
            return string.IsNullOrEmpty( configName ) ? Environment2.CleanMachineName : Environment2.CleanMachineName + "-" + configName;
        }

        /// <summary>
        /// The worker instances that have left records: "" for the machine's own worker, then the named ones.
        /// </summary>
        public static string[] GetSlaveConfigNames()
        {
            return ReadConfig().Keys.Where( k => k.StartsWith( SlaveListeningPortKey, StringComparison.OrdinalIgnoreCase ) )
                .Select( k => k.Substring( SlaveListeningPortKey.Length ).TrimStart( '_' ) ).ToArray();
        }

        public static int GetSlaveListeningPort( string configName )
        {
            return GetIntValue( SlaveKey( SlaveListeningPortKey, configName ) );
        }

        public static void SetSlaveListeningPort( string configName, int port )
        {
            SetConfigValue( SlaveKey( SlaveListeningPortKey, configName ), port.ToString() );
        }

        public static int GetSlaveProcessID( string configName )
        {
            return GetIntValue( SlaveKey( SlaveProcessIDKey, configName ) );
        }

        public static void SetSlaveProcessID( string configName, int processId )
        {
            SetConfigValue( SlaveKey( SlaveProcessIDKey, configName ), processId.ToString() );
        }

        /// <summary>
        /// Clears a worker instance's records (listening port, process id), unless another live process holds them.
        /// </summary>
        public static void ClearSlaveConfigFile( string configName )
        {
            int processId = GetSlaveProcessID( configName );
            if( processId == Environment.ProcessId || !ActiveApplicationChecks.IsProcessAlive( processId ) )
            {
                SetConfigValue( SlaveKey( SlaveListeningPortKey, configName ), null );
                SetConfigValue( SlaveKey( SlaveProcessIDKey, configName ), null );
            }
        }

        public static int GetMonitorListeningPort()
        {
            return GetIntValue( "MonitorListeningPort" );
        }

        public static void SetMonitorListeningPort( int port )
        {
            SetConfigValue( "MonitorListeningPort", port.ToString() );
        }

        public static int GetMonitorProcessID()
        {
            return GetIntValue( "MonitorProcessID" );
        }

        public static void SetMonitorProcessID( int processId )
        {
            SetConfigValue( "MonitorProcessID", processId.ToString() );
        }

        private const string SlaveListeningPortKey = "SlaveListeningPort";
        private const string SlaveProcessIDKey = "SlaveProcessID";

        private static string SlaveKey( string key, string configName )
        {
            return string.IsNullOrEmpty( configName ) ? key : key + "_" + configName;
        }

        private static int GetIntValue( string key )
        {
            return int.TryParse( GetConfigValue( key ), out int value ) ? value : 0;
        }

        internal static bool GetBoolValue( string key )
        {
            return bool.TryParse( GetConfigValue( key ), out bool value ) && value;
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
                    // Replaced whole, so that a program reading it at the same time never sees it half written.
                    string newFile = ConfigFileName + "." + Environment.ProcessId + ".new";
                    File.WriteAllLines( newFile, lines );
                    File.Move( newFile, ConfigFileName, true );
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
