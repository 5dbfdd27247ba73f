using System.Collections.Specialized;
using System.Net;

using Newtonsoft.Json;

namespace Deadline.Scripting
{
    /// <summary>
    /// A resource of the web service's /api: each method takes the request's query (GET, DELETE) or body (PUT, POST,
    /// OPTIONS) and gives the reply's body and status.
    /// </summary>
    public interface HTTPCommand
    {
        string Get( NameValueCollection query, out HttpStatusCode status );

        string Delete( NameValueCollection query, out HttpStatusCode status );

        string Put( string body, out HttpStatusCode status );

        string Post( string body, out HttpStatusCode status );

        string Options( string body, out HttpStatusCode status );
    }

    /// <summary>
    /// An HTTP command whose methods answer 405 unless the resource serves them.
    /// </summary>
    public abstract class DeadlineHTTPCommand : HTTPCommand
    {
        public virtual string Get( NameValueCollection query, out HttpStatusCode status ) => NotAllowed( "GET", out status );

        public virtual string Delete( NameValueCollection query, out HttpStatusCode status ) => NotAllowed( "DELETE", out status );

        public virtual string Put( string body, out HttpStatusCode status ) => NotAllowed( "PUT", out status );

        public virtual string Post( string body, out HttpStatusCode status ) => NotAllowed( "POST", out status );

        public virtual string Options( string body, out HttpStatusCode status ) => NotAllowed( "OPTIONS", out status );

        private string NotAllowed( string method, out HttpStatusCode status )
        {
            status = HttpStatusCode.MethodNotAllowed;
            return method + " is not supported by " + GetType().Name + ".";
        }

        protected static string BadRequest( string reason, out HttpStatusCode status )
        {
            status = HttpStatusCode.BadRequest;
            return reason;
        }

        protected static string Json( object value, out HttpStatusCode status )
        {
            status = HttpStatusCode.OK;
            return JsonConvert.SerializeObject( value );
        }
    }

    /// <summary>
    /// A command of the repository's UI; the web service does not serve these.
    /// </summary>
    public abstract class DeadlineRepositoryUICommand : DeadlineHTTPCommand
    {
    }
}
