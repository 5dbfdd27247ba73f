// Stand-in for the licence server, a host that can't be had here. It answers every licence request that the
// licence forwarder sends it with a refusal and its reason, always: no request, key or setting makes it grant one.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class LicenseServer
    {
        public const int DefaultPort = 18390;

        /// <summary>
        /// licenseserver [port]: listens on this machine's port (DefaultPort when none is given) until stopped.
        /// </summary>
        public static int Main( string[] args )
        {
            int port = args.Length > 0 ? int.Parse( args[0] ) : DefaultPort;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add( "http://localhost:" + port + "/" );
            listener.Start();
            Console.WriteLine( "Licence server stand-in listening on port " + port + "; it refuses every request." );
            while( true )
            {
                HttpListenerContext context = listener.GetContext();
                context.Request.InputStream.CopyTo( Stream.Null );
                byte[] reason = Encoding.UTF8.GetBytes( "Licence refused: this licence server grants no licences (request " + context.Request.Url.AbsolutePath + ")." );
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.OutputStream.Write( reason, 0, reason.Length );
                context.Response.Close();
            }
        }
    }
}
