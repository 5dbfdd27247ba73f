using System.Net;

using Deadline.Applications;
using FranticX.Applications.Consoles;

namespace Deadline.ASPNet
{
    /// <summary>
    /// Where an HTTP server of the suite listens, from its command line: -httpport, -tlsport, -tlscert (a
    /// PKCS#12 file; given, the server serves HTTPS on the TLS port) and -listenaddress.
    /// </summary>
    public class HttpsServerSettings
    {
        public enum HttpServerOwner
        {
            RCS,
            WebService
        }

        public int HttpPort { get; set; }

        public int TlsPort { get; set; }

        public string CertificateFile { get; set; }

        public bool ServingTls => !string.IsNullOrEmpty( CertificateFile );

        public bool LocalOnly { get; set; }

        public IPAddress ListeningIP { get; set; } = IPAddress.Any;

        /// <summary>
        /// A parser with the server's options; the program adds its own.
        /// </summary>
        public static CommandLineParser SetupCommandLineParser( HttpServerOwner owner )
        {
            CommandLineParser parser = new CommandLineParser( CommandLineParserErrorMode.Exit );
            parser.AddSetting( "-httpport", "The HTTP port to listen on (default: the saved port, else " + DefaultHttpPort( owner ) + ")." );
            parser.AddSetting( "-tlsport", DefaultTlsPort( owner ).ToString(), "The HTTPS port to listen on when a certificate is given." );
            parser.AddSetting( "-tlscert", "A PKCS#12 (.pfx) certificate file: serve HTTPS instead of HTTP." );
            parser.AddSetting( "-listenaddress", "0.0.0.0", "The address to listen on." );
            return parser;
        }

        /// <summary>
        /// The settings from the parsed options; without -httpport the given default port, else the owner's.
        /// Local only, the server listens on 127.0.0.1 whatever the address.
        /// </summary>
        public static HttpsServerSettings ParseSettings( CommandLineParser parser, int defaultPort, bool localOnly, HttpServerOwner owner )
        {
            int.TryParse( parser.GetSetting( "-httpport" ), out int httpPort );
            int.TryParse( parser.GetSetting( "-tlsport" ), out int tlsPort );
            return new HttpsServerSettings
            {
                HttpPort = httpPort > 0 ? httpPort : defaultPort > 0 ? defaultPort : DefaultHttpPort( owner ),
                TlsPort = tlsPort,
                CertificateFile = parser.GetSetting( "-tlscert" ),
                LocalOnly = localOnly,
                ListeningIP = localOnly ? IPAddress.Loopback : IPAddress.Parse( parser.GetSetting( "-listenaddress" ) ),
            };
        }

        /// <summary>
        /// The web service's is the network settings' once connected.
        /// </summary>
        private static int DefaultHttpPort( HttpServerOwner owner ) => owner == HttpServerOwner.RCS ? 8080
            : DeadlineApplicationManager.GetDataController()?.SettingsStorage.GetRecentNetworkSettings().WebServiceListeningPort ?? 8081;

        private static int DefaultTlsPort( HttpServerOwner owner ) => owner == HttpServerOwner.RCS ? 4433 : 4434;
    }
}
