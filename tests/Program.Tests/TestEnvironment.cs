using System;
using System.Diagnostics;
using System.IO;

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

        protected TestEnvironment()
        {
            Root = Path.Combine( Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( Path.Combine( Root, "work" ) );
            Environment.SetEnvironmentVariable( "DEADLINE_HOME", Path.Combine( Root, "home" ) );
            Environment.CurrentDirectory = Path.Combine( Root, "work" );
        }

        protected string Root { get; }

        protected string WorkFile( string name, params string[] lines )
        {
            string path = Path.Combine( Root, "work", name );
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
