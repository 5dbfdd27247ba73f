using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Controllers;

using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Program.Tests
{
    /// <summary>
    /// Gives each test its own client folder and a working folder, and captures what the code prints.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        private readonly string m_previousDirectory = Environment.CurrentDirectory;
        private readonly List<DataController> m_connections = new List<DataController>();

        protected TestEnvironment()
        {
            Root = Path.Combine( Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( Path.Combine( Root, "work" ) );
            Environment.SetEnvironmentVariable( "DEADLINE_HOME", Path.Combine( Root, "home" ) );
            Environment.CurrentDirectory = Path.Combine( Root, "work" );
        }

        protected string Root { get; }

        /// <summary>
        /// A free port below the system's ephemeral range, so that neither a program binding port 0 nor an outgoing
        /// connection takes it before the program under test listens on it.
        /// </summary>
        internal static int FreePort()
        {
            for( int port = Random.Shared.Next( 20000, 30000 ); ; port++ )
            {
                try
                {
                    TcpListener listener = new TcpListener( IPAddress.Loopback, port );
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch( SocketException )
                {
                }
            }
        }

        protected string RepositoryFolder => Path.Combine( Root, "repository" );

        /// <summary>
        /// Makes a repository with the shipped render and cloud plugins (repository/plugins, repository/cloud) and
        /// points the client settings at it.
        /// </summary>
        protected void UseRepository()
        {
            string source = AppContext.BaseDirectory;
            while( !File.Exists( Path.Combine( source, "Program.sln" ) ) )
            {
                source = Path.GetDirectoryName( source.TrimEnd( Path.DirectorySeparatorChar ) );
            }
            source = Path.Combine( source, "repository" );
            foreach( string file in new[] { "plugins", "cloud" }.SelectMany( f => Directory.GetFiles( Path.Combine( source, f ), "*", SearchOption.AllDirectories ) ) )
            {
                string copy = Path.Combine( RepositoryFolder, Path.GetRelativePath( source, file ) );
                Directory.CreateDirectory( Path.GetDirectoryName( copy ) );
                File.Copy( file, copy );
            }
            DeadlineConfig.SetConfigValue( DeadlineConfig.NetworkRootKey, RepositoryFolder );
        }

        /// <summary>
        /// A connection of the test's own to the repository, to read back what the programs stored.
        /// </summary>
        protected DataController OpenRepository()
        {
            DataController dataController = new DataController( new RepositoryConnectionSettings( ConnectionType.MappedDrive, RepositoryFolder ) );
            m_connections.Add( dataController );
            return dataController;
        }

        /// <summary>
        /// Submits a job with deadlinecommand (the job info lines and the plugin info file); returns its id.
        /// </summary>
        protected string SubmitJob( string pluginInfo, params string[] jobInfo )
        {
            WorkFile( "job.info", jobInfo );
            var result = Capture( () => DeadlineCommand.DeadlineCommandApp.Run( new[] { "job.info", pluginInfo } ) );
            Assert.Equal( 0, result.Code );
            return result.Output.Split( '\n' ).Single( l => l.StartsWith( "JobID=" ) ).Substring( 6 ).Trim();
        }

        protected string WorkPath( string name )
        {
            return Path.Combine( Root, "work", name );
        }

        protected string WorkFile( string name, params string[] lines )
        {
            string path = WorkPath( name );
            File.WriteAllLines( path, lines );
            return path;
        }

        /// <summary>
        /// Runs the code with the console captured; returns its result and what it printed.
        /// </summary>
        protected static (int Code, string Output) Capture( Func<int> run )
        {
            TextWriter previous = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut( output );
            try
            {
                return (run(), output.ToString());
            }
            finally
            {
                Console.SetOut( previous );
            }
        }

        /// <summary>
        /// Starts one of the built programs from the shared bin folder and waits for it.
        /// </summary>
        protected (int Code, string Output) RunProgram( string name, params string[] args )
        {
            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, name ) )
            {
                RedirectStandardOutput = true,
                WorkingDirectory = Path.Combine( Root, "work" ),
            };
            foreach( string arg in args )
            {
                info.ArgumentList.Add( arg );
            }
            using( Process process = Process.Start( info ) )
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = m_previousDirectory;
            DeadlineApplicationManager.GetBaseInstance()?.Disconnect();
            m_connections.ForEach( c => c.Dispose() );
            try
            {
                Directory.Delete( Root, true );
            }
            catch( IOException )
            {
            }
        }
    }
}
