using System;
using System.IO;
using System.Net.Http;

using FranticX.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Deadline.StorageDB.RepositoryConnect
{
    /// <summary>
    /// A connection to the repository through a Remote Connection Server ("host:port[;certificate]"): it holds once
    /// the server's handshake answers {"result":true}; the repository's documents and files are read through the
    /// server's legacy routes.
    /// </summary>
    public class RemoteConnectionServerClient
    {
        private readonly HttpClient m_client;

        /// <summary>
        /// Checks the server's handshake; throws DatabaseConnectionException when it cannot be reached or fails.
        /// </summary>
        public RemoteConnectionServerClient( string proxy )
        {
            Address = proxy.Split( ';' )[0].Trim();
            string reason;
            try
            {
                m_client = new HttpClient { BaseAddress = new Uri( "http://" + Address + "/" ) };
                reason = JObject.Parse( ReadText( "control/handshake" ) ).Value<bool>( "result" ) ? null : "its handshake failed";
            }
            catch( Exception e ) when( e is HttpRequestException || e is IOException || e is UriFormatException || e is JsonException )
            {
                reason = e.Message;
            }
            if( reason != null )
            {
                throw new DatabaseConnectionException( "Could not connect to the Remote Connection Server at " + Address + ": " + reason );
            }
        }

        public string Address { get; }

        /// <summary>
        /// The document that the route answers (null for none).
        /// </summary>
        public T Get<T>( string route )
        {
            return JsonConvert.DeserializeObject<T>( ReadText( route ) );
        }

        /// <summary>
        /// Copies a repository file (its path under the repository's root) to the same path under the folder.
        /// </summary>
        public void CopyFile( string file, string folder )
        {
            string copy = Path.Combine( folder, file );
            Directory.CreateDirectory( Path.GetDirectoryName( copy ) );
            using( FileStream stream = File.Create( copy ) )
            {
                Read( "fs/folder/load/file?file=" + Uri.EscapeDataString( file ) ).CopyTo( stream );
            }
        }

        private string ReadText( string route )
        {
            return new StreamReader( Read( route ) ).ReadToEnd();
        }

        /// <summary>
        /// The route's answer; an error answer throws an IOException that says which.
        /// </summary>
        private Stream Read( string route )
        {
            HttpResponseMessage answer = m_client.Send( new HttpRequestMessage( HttpMethod.Get, route ) );
            if( !answer.IsSuccessStatusCode )
            {
                throw new IOException( "The Remote Connection Server at " + Address + " answered " + (int)answer.StatusCode + " " + answer.ReasonPhrase + " to " + route + "." );
            }
            return answer.Content.ReadAsStream();
        }
    }
}
