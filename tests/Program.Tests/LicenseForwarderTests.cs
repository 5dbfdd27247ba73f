using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Deadline.Configuration;
using Deadline.LicenseForwarder;
using FranticX;
using FranticX.Net;

using Xunit;

namespace Program.Tests
{
    public class LicenseForwarderTests : TestEnvironment
    {
        public LicenseForwarderTests()
        {
            UseRepository();
        }

        /// <summary>
        /// One self-signed certificate, valid for a day, is written in three forms: PEM certificate
        /// only, PEM certificate plus PKCS#8 key, and PKCS#12.
        /// </summary>
        private void WriteCertificates()
        {
            using( RSA key = RSA.Create( 2048 ) )
            using( X509Certificate2 certificate = new CertificateRequest( "CN=farm", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ).CreateSelfSigned( DateTimeOffset.Now, DateTimeOffset.Now.AddDays( 1 ) ) )
            {
                File.WriteAllText( WorkPath( "cert.pem" ), certificate.ExportCertificatePem() );
                File.WriteAllText( WorkPath( "both.pem" ), certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() );
                File.WriteAllBytes( WorkPath( "cert.pfx" ), certificate.Export( X509ContentType.Pkcs12 ) );
            }
        }

        /// <summary>
        /// Runs a program built next to the tests. The work folder is the working directory, so
        /// relative paths such as "cert.pem" resolve there.
        /// </summary>
        private Process Start( string name, params string[] args )
        {
            ProcessStartInfo info = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, name ) )
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = WorkPath( "" ),
            };
            args.ToList().ForEach( info.ArgumentList.Add );
            return Process.Start( info );
        }

        [Fact]
        public void OnlyFilesThatLoadAsCertificatesAreValid()
        {
            WriteCertificates();
            // Well-formed PEM armour around a body that doesn't load as a certificate.
            WorkFile( "broken.pem", "-----BEGIN CERTIFICATE-----", "bm90IGEgY2VydGlmaWNhdGU=", "-----END CERTIFICATE-----" );
            Assert.True( LicenseForwarder.ValidateSSLPath( WorkPath( "cert.pem" ) ) );
            Assert.True( LicenseForwarder.ValidateSSLPath( WorkPath( "both.pem" ) ) );
            Assert.True( LicenseForwarder.ValidateSSLPath( WorkPath( "cert.pfx" ) ) );
            Assert.False( LicenseForwarder.ValidateSSLPath( WorkPath( "broken.pem" ) ) );
            Assert.False( LicenseForwarder.ValidateSSLPath( WorkPath( "missing.pem" ) ) );
            Assert.False( LicenseForwarder.ValidateSSLPath( "" ) );
        }

        [Fact]
        public void ForwardedRequestIsRefusedByTheLicenseServerAndTheForwarderIsRecorded()
        {
            WriteCertificates();
            int serverPort = FreePort(), forwarderPort = FreePort();
            DeadlineConfig.SetConfigValue( DeadlineConfig.LicenseServerKey, "http://localhost:" + serverPort + "/" );
            // The forwarder takes its port from the settings saved under this machine's name.
            OpenRepository().LicenseForwarderStorage.SaveSettings( new LicenseForwarderSettings { Name = Environment2.CleanMachineName, Port = forwarderPort } );

            // With an unusable path the forwarder prompts for another. "q" ends it with a nonzero
            // exit code.
            using( Process prompted = Start( "deadlinelicenseforwarder", "-sslpath", "missing.pem" ) )
            {
                prompted.StandardInput.WriteLine( "q" );
                Assert.Contains( "Enter a valid SSL Certificate path", prompted.StandardOutput.ReadToEnd() );
                prompted.WaitForExit();
                Assert.NotEqual( 0, prompted.ExitCode );
            }

            Process server = Start( "licenseserver", serverPort.ToString() );
            Process forwarder = Start( "deadlinelicenseforwarder", "-sslpath", "cert.pem" );
            HttpClient client = new HttpClient();
            try
            {
                // Waits up to 200 x 100 ms = 20 s for both processes to bind their ports.
                for( int i = 0; i < 200 && !( SocketUtils.IsSocketInUse( forwarderPort ) && SocketUtils.IsSocketInUse( serverPort ) ); i++ )
                {
                    Thread.Sleep( 100 );
                }
                HttpResponseMessage answer = client.PostAsync( "http://localhost:" + forwarderPort + "/license/checkout", new StringContent( "feature=render" ) ).Result;
                // The server's refusal is passed through as 403 with the server's own body.
                Assert.Equal( HttpStatusCode.Forbidden, answer.StatusCode );
                Assert.StartsWith( "Licence refused", answer.Content.ReadAsStringAsync().Result );
                Assert.Equal( LicenseForwarderStatus.Running, OpenRepository().LicenseForwarderStorage.Infos.Get( Environment2.CleanMachineName ).Status );
                Assert.Contains( "Another License Forwarder instance is already running", RunProgram( "deadlinelicenseforwarder" ).Output );

                server.Kill();
                // With the license server gone, the forwarder answers 502.
                Assert.Equal( HttpStatusCode.BadGateway, client.GetAsync( "http://localhost:" + forwarderPort + "/" ).Result.StatusCode );

                // "quit" on standard input must stop the forwarder with exit code 0 within 30 s.
                forwarder.StandardInput.WriteLine( "quit" );
                Assert.True( forwarder.WaitForExit( 30000 ) );
                Assert.Equal( 0, forwarder.ExitCode );
            }
            finally
            {
                // Runs even when an assertion fails, so neither process outlives the test.
                Array.ForEach( new[] { server, forwarder }, p => p.Kill() );
            }
            LicenseForwarderInfo info = OpenRepository().LicenseForwarderStorage.Infos.Get( Environment2.CleanMachineName );
            // After shutdown the record stays, with status Shutdown and the port unchanged.
            Assert.Equal( (LicenseForwarderStatus.Shutdown, forwarderPort), (info.Status, info.Port) );
        }
    }
}
