/*
 * Starts a sandbox process from command-line arguments. Main registers the accepted flags and
 * settings, initialises the Python runtime for the requested version, and passes the parsed
 * arguments to RunSandbox. RunSandbox sets process-wide culture and repository connection defaults
 * and answers help or version requests. When a valid integer socket is given, it builds a
 * SandboxManager, connects it unless running standalone, and starts a CommandListener on that
 * port. Paths after setup end in Exit, which disposes the base application manager, while the
 * termination handler only disconnects it.
 */
using System;
using System.Globalization;

using FranticX.Applications;
using FranticX.Applications.Consoles;
using FranticX.Management;

using Deadline;
using Deadline.StorageDB.RepositoryConnect;
using Deadline.Slaves;
using Deadline.Sandbox;
using Deadline.Configuration;
using Deadline.Applications;
using Deadline.Applications.Consoles;

namespace DeadlinePython
{
    public class DeadlineSandboxApp
    {
        internal static int RunSandbox( CommandLineParser parser )
        {
            // Threads that do not set their own culture format and parse numbers without following
            // the machine's locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            // Configure the default connection limit
            RepositoryStorageBase.DefaultConnectionLimit = 1;

            // Use lean connections that "check out" a database pool connection for each request while available
            RepositoryStorageBase.DefaultLeanConnection = true;

            // Attach a console window to this process if we need to.
            ConsoleUtils.AttachConsoleWindowIfNeeded( parser );

            // Handle version and help requests...
            if( ConsoleUtils.ParserInformationRequested( parser ) )
            {
                // Help, version and about requests return here before any configuration or
                // connection, so Exit's cleanup is not run on this path.
                return Application2.SuccessCode;
            }

            DeadlineConfig.InitApplication(true, false);

            // Fetch the configured parameters
            string repositoryRoot = parser.GetSetting("-repository");
            string proxyServer = parser.GetSetting("-proxy");
            string region = parser.GetSetting("-region");
            string port = parser.GetSetting("-socket");

            // Set up a termination handler
            ComputerSystem.SetupTerminationHandlers((sender, args) => DeadlineSandboxApp.Terminate());

            // Parse the port
            if (port != null)
            {
                port = port.Trim();
                int intPort;
                // Values such as "abc" or "50.5" fail here and reach the error branch. A missing
                // -socket never reaches this check, and the method ends with success without
                // starting a listener.
                if( int.TryParse( port, out intPort ) )
                {
                    bool standaloneSandbox = parser.GetFlag("-standalone");

                    // The manager is created before the connection choice because Connect is
                    // called on it. In standalone mode it is created but never connected.
                    SandboxManager sandboxManager = new SandboxManager(region, standaloneSandbox);

                    if (!standaloneSandbox)
                    {
                        RepositoryConnectionSettings connectionSettings;

                        // The connection source follows a fixed precedence: an explicit repository
                        // root as a mapped drive, then a proxy, then the configured defaults. For
                        // example, when both -repository and -proxy are given, the proxy value is
                        // ignored.
                        if (!string.IsNullOrEmpty(repositoryRoot))
                        {
                            connectionSettings = new RepositoryConnectionSettings(ConnectionType.MappedDrive, repositoryRoot);
                        }
                        else if (!string.IsNullOrEmpty(proxyServer))
                        {
                            connectionSettings = new RepositoryConnectionSettings(ConnectionType.Proxy, proxyServer);
                        }
                        else
                        {
                            connectionSettings = DeadlineConfig.GetDefaultConnectionSettings();
                        }

                        sandboxManager.Connect(connectionSettings, true);
                    }

                    // This will start listening on a port and only return when it is shutdown by the owning application
                    CommandListener listener = new CommandListener(intPort, parser.GetFlag("-service"));

                    // Terminate the Sandbox
                    return Exit(Application2.SuccessCode);
                }
                else
                {
                    // The trimmed socket value is echoed back. The method then returns ErrorCode
                    // through Exit so the application manager is still cleaned up.
                    Console.WriteLine(String.Format("ERROR: Invalid socket '{0}' specified, please specify a valid integer.", port));
                    return Exit(Application2.ErrorCode);
                }
            }

            return Exit(Application2.SuccessCode);
        }

        /// <summary>
        /// Shared cleanup for the success and error paths. It disposes the base application manager
        /// if one exists and disables network call metric tracking. It returns exitCode unchanged
        /// so callers can return its result directly.
        /// </summary>
        protected static int Exit(int exitCode)
        {
            DeadlineApplicationManager baseInstance = DeadlineApplicationManager.GetBaseInstance();
            if( baseInstance != null )
                baseInstance.Dispose();

            Deadline.IO.NetworkCallLogger.TrackCallMetrics = false;
            
            return exitCode;
        }

        /// <summary>
        /// Runs from the termination handler registered in RunSandbox. Unlike Exit, it disconnects
        /// rather than disposes the base instance and produces no exit code.
        /// </summary>
        private static void Terminate() 
        {
            DeadlineApplicationManager baseInstance = DeadlineApplicationManager.GetBaseInstance();
            
            if(baseInstance != null)
                baseInstance.Disconnect();

            Deadline.IO.NetworkCallLogger.TrackCallMetrics = false;
        }
    }

    /*******************************************************
     * Startup class
     ******************************************************/

    public class DeadlineSandboxAppStartup : DeadlineSandboxApp
    {
        /// <summary>
        /// Unknown arguments are ignored by the parser's error mode rather than failing startup.
        /// Any exception from parsing, runtime setup or the sandbox run is printed and turned into
        /// ErrorCode through Exit.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // configure the command line parser.
                CommandLineParser parser = new CommandLineParser(CommandLineParserErrorMode.CommandIgnoreUnknownArgs);

                parser.AddFlag( "-about", "Specify this flag to show the about message" );
                parser.AddFlag( "-help", "Specify this flag to show the command line usage" );
                parser.AddFlag( "-version", "Specify this flag to show the current version information" );
                parser.AddFlag( "-standalone", "Specify this flag to prevent the sandbox from connecting to the Deadline Repository" );
                parser.AddFlag( "-nogui", "Specify this flag to run in headless mode with no user interface" );
                parser.AddSetting( "-socket", "Specify the socket to listen on for commands." );
                parser.AddSetting( "-region", "Specify the Deadline region to which this sandbox belongs." );
                parser.AddSetting( "-repository", "Specify the repository root to which this sandbox should point to." );
                parser.AddSetting( "-proxy", "Specify the proxy server which will be used to connect to the Repository. Expected format is <server>:<port>[;certificate]" );
                parser.AddFlag( "-console", "Specify this flag to attach a console window to the main process" );
                parser.AddFlag( "-service", "Specify this flag to denote that the sandbox is running in a service context" );
                parser.AddSetting( "-py-ver", "Specify the Python version for this Sandbox instance to use" );

                parser.ParseArguments( args );

                // The Python runtime is initialised before RunSandbox so it is in place before any
                // sandbox work. The raw -py-ver value is passed to version resolution even when
                // the setting was not given.
                DeadlinePythonRuntime.Initialize(DeadlinePythonRuntime.ResolvePythonVersion( DeadlineApplication.Sandbox, parser.GetSetting( "-py-ver" ) ));

                return DeadlineSandboxApp.RunSandbox( parser );
            }
            catch( Exception e )
            {
                Console.WriteLine( e.ToString() );
                return Exit( Application2.ErrorCode );
            }
        }
    }
}
