using System;
using System.Collections.Generic;

using Deadline.Configuration;
using Python.Runtime;

namespace Deadline
{
    /// <summary>
    /// Loads the machine's CPython through pythonnet, once per process.
    /// </summary>
    public static class DeadlinePythonRuntime
    {
        private static readonly object m_lock = new object();

        public const int PythonMajorVersion = 3;

        /// <summary>
        /// Takes "-py-ver &lt;version&gt;" out of the arguments and returns the version, or null when it is not given.
        /// </summary>
        public static string ExtractPythonVersion( ref string[] args )
        {
            List<string> remaining = new List<string>( args );
            int index = remaining.FindIndex( a => string.Equals( a, "-py-ver", StringComparison.OrdinalIgnoreCase ) );
            if( index < 0 || index + 1 >= remaining.Count )
            {
                return null;
            }
            string version = remaining[index + 1];
            remaining.RemoveRange( index, 2 );
            args = remaining.ToArray();
            return version;
        }

        /// <summary>
        /// The major Python version that the application runs: the requested one, else the default.
        /// </summary>
        public static int ResolvePythonVersion( string applicationType, string requestedVersion )
        {
            if( string.IsNullOrWhiteSpace( requestedVersion ) )
            {
                return PythonMajorVersion;
            }
            if( !int.TryParse( requestedVersion.Split( '.' )[0], out int major ) || major != PythonMajorVersion )
            {
                throw new DeadlineConfigException( "Python version " + requestedVersion + " is not available to " + applicationType + "; the supported version is " + PythonMajorVersion + "." );
            }
            return major;
        }

        /// <summary>
        /// Starts the Python runtime and releases the GIL so any thread can take it. The library is
        /// PYTHONNET_PYDLL when set, else the system's libpython3.11 (python311.dll on Windows).
        /// </summary>
        public static void Initialize( int majorVersion )
        {
            lock( m_lock )
            {
                if( PythonEngine.IsInitialized )
                {
                    return;
                }
                string library = Environment.GetEnvironmentVariable( "PYTHONNET_PYDLL" );
                if( string.IsNullOrEmpty( library ) )
                {
                    library = OperatingSystem.IsWindows() ? "python311.dll" : "libpython3.11.so.1.0";
                }
                Runtime.PythonDLL = library;
                PythonEngine.Initialize();
                PythonEngine.BeginAllowThreads();
            }
        }
    }
}
