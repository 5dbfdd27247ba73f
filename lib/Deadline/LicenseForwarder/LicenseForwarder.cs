/*
 * Relays licence requests from the farm to the licence server named in the client settings and
 * sends each answer back. StartLicenseForwarder looks up this machine's repository settings to
 * choose the port and region and builds one HttpClient, adding the certificate when the file
 * loads. It then starts an HttpListener and a background thread. Listen accepts each request and
 * queues it for Forward on the thread pool. Status and the other fields of m_info are written to
 * the repository through ReportLicenseForwarderInfo. Shutdown ends the loop by closing the
 * listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using Deadline.Configuration;
using Deadline.Controllers;
using FranticX;
using FranticX.Applications.Consoles;
using FranticX.Diagnostics;

namespace Deadline.LicenseForwarder
{
    /// <summary>
    /// Forwards the farm's licence requests to the licence server (the client setting LicenseServer): it listens on
    /// its port (its settings in the repository give it and its region, else DefaultPort) and sends each request on
    /// with its SSL certificate; the licence server's answer goes back to the requester.
    /// </summary>
    public class LicenseForwarder
    {
        /// <summary>
        /// Used when the repository settings give a port of 0 or less.
        /// </summary>
        public const int DefaultPort = 18300;

        /// <summary>
        /// One process-wide slot; registering again replaces the earlier forwarder.
        /// </summary>
        private static LicenseForwarder m_registered;

        /// <summary>
        /// Its Name (the cleaned machine name) is the key both for reading the settings and for
        /// saving this info.
        /// </summary>
        private readonly LicenseForwarderInfo m_info;
        private HttpListener m_listener;
        private HttpClient m_client;
        private Thread m_thread;

        public LicenseForwarder( DataController dataController )
        {
            DataController = dataController;
            m_info = new LicenseForwarderInfo { Name = Environment2.CleanMachineName, Host = Environment.MachineName };
        }

        public DataController DataController { get; }

        public bool VerboseLogging { get; set; }

        /// <summary>
        /// False before StartLicenseForwarder and again once Listen has returned.
        /// </summary>
        public bool IsRunning => m_thread != null && m_thread.IsAlive;

        public bool ShutdownRequested { get; private set; }

        public LicenseForwarderStatus Status
        {
            get => m_info.Status;
            set => m_info.Status = value;
        }

        /// <summary>
        /// Gives the forwarder's recent log text.
        /// </summary>
        public event Func<string> LicenseForwarderLogHistoryProvider;

        public static void RegisterLicenseForwarder( LicenseForwarder licenseForwarder )
        {
            m_registered = licenseForwarder;
        }

        /// <summary>
        /// The registered forwarder, or null.
        /// </summary>
        public static LicenseForwarder GetLicenseForwarder()
        {
            return m_registered;
        }

        /// <summary>
        /// Whether the path names a file that loads as an X.509 certificate (PEM or PFX).
        /// </summary>
        public static bool ValidateSSLPath( string path )
        {
            try
            {
                // The certificate is loaded only as a test, so it is disposed at once; a missing
                // file, a null path or unreadable content all give false.
                LoadCertificate( path ).Dispose();
                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Loads a PFX file, or a PEM file with its key (else the certificate alone).
        /// </summary>
        private static X509Certificate2 LoadCertificate( string path )
        {
            byte[] data = File.ReadAllBytes( path );
            if( X509Certificate2.GetCertContentType( data ) == X509ContentType.Pkcs12 )
            {
                // A PFX is opened with no password.
                return X509CertificateLoader.LoadPkcs12( data, null );
            }
            try
            {
                // This reads the certificate and its key from the same PEM file and throws
                // CryptographicException when it holds no key, so the fallback loads the
                // certificate alone.
                return X509Certificate2.CreateFromPemFile( path );
            }
            catch( CryptographicException )
            {
                return X509CertificateLoader.LoadCertificate( data );
            }
        }

        /// <summary>
        /// Starts listening for licence requests, records the port and this process in the client settings and
        /// reports itself Running.
        /// </summary>
        public void StartLicenseForwarder( CommandLineParser parser )
        {
            LicenseForwarderSettings settings = DataController.LicenseForwarderStorage.GetLicenseForwarderSettings( m_info.Name );
            // Example: a stored port of 0 gives 18300, while 18400 is kept as it is.
            m_info.Port = settings.Port > 0 ? settings.Port : DefaultPort;
            m_info.Region = settings.Region;

            HttpClientHandler handler = new HttpClientHandler();
            string sslPath = DeadlineConfig.GetSSLPathForLicenseForwarder();
            if( ValidateSSLPath( sslPath ) )
            {
                // The file is loaded a second time here, and this copy stays in the handler for
                // every forwarded request.
                handler.ClientCertificates.Add( LoadCertificate( sslPath ) );
            }
            else
            {
                Trace2.WriteLine( "No valid SSL certificate at '" + sslPath + "': requests are forwarded without one." );
            }
            m_client = new HttpClient( handler );

            m_listener = new HttpListener();
            // The "+" host accepts requests for any host name on the port. If Start throws, no
            // port or process is recorded and no thread starts.
            m_listener.Prefixes.Add( "http://+:" + m_info.Port + "/" );
            m_listener.Start();
            // With the port in use and the process id recorded, the Launcher can find this program
            // and stop it with a termination signal.
            DeadlineConfig.SetLicenseForwarderListeningPort( m_info.Port );
            DeadlineConfig.SetLicenseForwarderProcessID( Environment.ProcessId );
            // A background thread, so it does not keep the process alive on its own.
            m_thread = new Thread( Listen ) { IsBackground = true, Name = "LicenseForwarder" };
            m_thread.Start();

            Trace2.WriteLine( "License Forwarder listening on port " + m_info.Port + ", forwarding to "
                + ( DeadlineConfig.GetConfigValue( DeadlineConfig.LicenseServerKey ) ?? "no licence server" ) );
            // Called after the thread starts, so IsRunning makes the status Running.
            UpdateMode();
        }

        public void Shutdown()
        {
            // The flag is set first. Closing the listener makes the blocked GetContext throw,
            // which ends Listen, and Join then waits for it. Requests already queued to the pool
            // are not waited for.
            ShutdownRequested = true;
            m_listener?.Close();
            m_thread?.Join();
        }

        /// <summary>
        /// Brings the forwarder's status up to date and reports it.
        /// </summary>
        public void UpdateMode()
        {
            Status = IsRunning ? LicenseForwarderStatus.Running : LicenseForwarderStatus.Shutdown;
            ReportLicenseForwarderInfo();
        }

        public void ReportLicenseForwarderInfo()
        {
            // Stamped on every report. Without a DataController, nothing is saved.
            m_info.LastUpdate = DateTime.Now;
            DataController?.LicenseForwarderStorage.SaveLicenseForwarderInfo( m_info );
        }

        private void Listen()
        {
            while( !ShutdownRequested )
            {
                try
                {
                    HttpListenerContext context = m_listener.GetContext();
                    // Each request runs on the pool, so a slow licence server does not hold up
                    // accepting the next one.
                    ThreadPool.QueueUserWorkItem( _ => Forward( context ) );
                }
                catch( Exception e ) when( e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException )
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the request on to the licence server and its answer back; an unset or unreachable licence server
        /// is answered with the reason.
        /// </summary>
        private void Forward( HttpListenerContext context )
        {
            HttpListenerResponse response = context.Response;
            // Read again for every request.
            string server = DeadlineConfig.GetConfigValue( DeadlineConfig.LicenseServerKey );
            try
            {
                if( string.IsNullOrWhiteSpace( server ) )
                {
                    Answer( response, HttpStatusCode.ServiceUnavailable, "No licence server is set: give its address as \""
                        + DeadlineConfig.LicenseServerKey + "=http://<host>:<port>/\" in " + DeadlineConfig.ConfigFileName + "." );
                    return;
                }
                using( HttpRequestMessage request = new HttpRequestMessage( new HttpMethod( context.Request.HttpMethod ), new Uri( new Uri( server ), context.Request.Url.PathAndQuery ) ) )
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo( body );
                    // The whole body is buffered in memory and sent as content even when it is
                    // empty.
                    request.Content = new ByteArrayContent( body.ToArray() );
                    // A blocking send, made on the pool thread that holds this request.
                    using( HttpResponseMessage answer = m_client.Send( request ) )
                    {
                        response.StatusCode = (int)answer.StatusCode;
                        // Left null when the licence server's answer has no content type.
                        response.ContentType = answer.Content.Headers.ContentType?.ToString();
                        answer.Content.ReadAsStream().CopyTo( response.OutputStream );
                    }
                }
                if( VerboseLogging )
                {
                    Trace2.WriteLine( "Forwarded licence request " + context.Request.Url.PathAndQuery + " from " + context.Request.RemoteEndPoint + ": " + response.StatusCode );
                }
            }
            catch( Exception e ) when( e is HttpRequestException || e is UriFormatException )
            {
                Answer( response, HttpStatusCode.BadGateway, "The licence server at " + server + " could not be reached: " + e.Message );
            }
            finally
            {
                // Runs on every path, including the early return when no server is set, so the
                // requester always gets its response closed.
                response.Close();
            }
        }

        private static void Answer( HttpListenerResponse response, HttpStatusCode status, string reason )
        {
            // The reason is logged and also sent to the requester as a UTF-8 body with the given
            // status.
            Trace2.WriteLine( reason );
            response.StatusCode = (int)status;
            byte[] text = Encoding.UTF8.GetBytes( reason );
            response.OutputStream.Write( text, 0, text.Length );
        }
    }
}
