using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Deadline.RCS.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Deadline.ASPNet
{
    public interface IHttpServer
    {
        void Start();

        void Stop();

        /// <summary>
        /// True once the server has stopped.
        /// </summary>
        bool Shutdown { get; }

        /// <summary>
        /// The port it listens on.
        /// </summary>
        int Port { get; }
    }

    /// <summary>
    /// Carries the inner exception's message and the port that could not be bound.
    /// </summary>
    public class PortReservedException : Exception
    {
        public PortReservedException( int port, Exception inner ) : base( inner.Message, inner )
        {
            Port = port;
        }

        public int Port { get; }
    }

    /// <summary>
    /// An ASP.NET Core (Kestrel) server with a conventional startup class, whose assembly holds the controllers.
    /// It leaves the process's signals to the program.
    /// </summary>
    public class HttpServer<TStartup> : IHttpServer where TStartup : class
    {
        private readonly IHost m_host;
        private readonly int m_port;
        private int m_stopped;

        public HttpServer( bool loopbackOnly, string listenAddress, int port, string scheme, HttpsServerSettings settings, bool unused )
        {
            m_port = port;
            // These are process-wide static settings; the last server constructed sets them for
            // all.
            HttpServerContext.LocalLoopbackOnly = loopbackOnly;
            HttpServerContext.TLSEnabled = scheme == "https";
            // In loopback mode listenAddress is ignored. Otherwise it must parse as an IP address,
            // or the constructor throws.
            IPAddress address = loopbackOnly ? IPAddress.Loopback : IPAddress.Parse( listenAddress );
            // ProgramLifetime replaces the default lifetime, which would react to Ctrl+C and
            // SIGTERM by itself. The program's own handlers decide when to stop.
            m_host = new HostBuilder()
                .ConfigureServices( services => services.AddSingleton<IHostLifetime, ProgramLifetime>() )
                .ConfigureWebHost( web => web
                    .UseKestrel( options => options.Listen( address, port, listen =>
                    {
                        if( HttpServerContext.TLSEnabled )
                        {
                            // The certificate file is read as PKCS#12 with no password.
                            listen.UseHttps( X509CertificateLoader.LoadPkcs12FromFile( settings.CertificateFile, null ) );
                        }
                    } ) )
                    .UseStartup<TStartup>() )
                .Build();
        }

        public bool Shutdown => m_stopped != 0;

        /// <summary>
        /// Stays zero until Start succeeds.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Starts listening; throws PortReservedException when the port is taken.
        /// </summary>
        public void Start()
        {
            try
            {
                m_host.Start();
            }
            catch( IOException e )
            {
                // Kestrel reports an address already in use as an IOException.
                throw new PortReservedException( m_port, e );
            }
            // Read back from the running server, so Port is the port actually bound.
            string address = m_host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Port = new Uri( address ).Port;
        }

        public void Stop()
        {
            // Only the first call stops and disposes the host. Shutdown reads true from that
            // moment, before the stop completes.
            if( Interlocked.Exchange( ref m_stopped, 1 ) == 0 )
            {
                // Blocks the caller until the host has stopped.
                m_host.StopAsync().Wait();
                m_host.Dispose();
            }
        }

        private class ProgramLifetime : IHostLifetime
        {
            public System.Threading.Tasks.Task WaitForStartAsync( CancellationToken cancellationToken ) => System.Threading.Tasks.Task.CompletedTask;

            public System.Threading.Tasks.Task StopAsync( CancellationToken cancellationToken ) => System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
