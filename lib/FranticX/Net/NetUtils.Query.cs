using System.Collections.Specialized;
using System.Web;

namespace FranticX.Net
{
    public static partial class NetUtils
    {
        /// <summary>
        /// The decoded values of a URL's query string (a leading '?' is passed over).
        /// </summary>
        public static NameValueCollection ParseQueryString( string query )
        {
            return HttpUtility.ParseQueryString( query ?? "" );
        }
    }
}
