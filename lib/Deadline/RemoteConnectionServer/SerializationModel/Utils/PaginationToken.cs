using System;
using System.Security.Cryptography;
using System.Text;

using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Newtonsoft.Json;

namespace Deadline.RemoteConnectionServer.SerializationModel.Utils
{
    public static class SerializationUtils
    {
        /// <summary>
        /// The SHA-256 of the object's JSON, in base64.
        /// </summary>
        public static string HashSerializedObjectToBase64Sha256( object value )
        {
            return Convert.ToBase64String( SHA256.HashData( Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( value ) ) ) );
        }
    }

    /// <summary>
    /// Where the next page of a listing starts: after LastId, under the filters whose hash it keeps. It travels as
    /// base64 JSON.
    /// </summary>
    public class PaginationToken
    {
        public string LastId { get; set; }
        public string FilterHash { get; set; }

        public static string CreateToken( string lastId, string filterHash )
        {
            return Convert.ToBase64String( Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( new PaginationToken { LastId = lastId, FilterHash = filterHash } ) ) );
        }

        /// <summary>
        /// The token; RequestValidationException when it is not one, or was made under other filters.
        /// </summary>
        public static PaginationToken VerifyAndDeserializeToken( string token, string filterHash )
        {
            PaginationToken result = null;
            try
            {
                result = JsonConvert.DeserializeObject<PaginationToken>( Encoding.UTF8.GetString( Convert.FromBase64String( token ) ) );
            }
            catch( Exception e ) when( e is FormatException || e is JsonException )
            {
            }
            return result?.FilterHash == filterHash ? result : throw new RequestValidationException( "The next token is not one for these filters." );
        }
    }
}
