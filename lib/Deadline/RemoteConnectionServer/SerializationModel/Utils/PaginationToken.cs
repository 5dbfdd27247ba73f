using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Deadline.Models.Autoscaling;
using Deadline.RemoteConnectionServer.SerializationModel.Common;
using Newtonsoft.Json;

namespace Deadline.RemoteConnectionServer.SerializationModel.Utils
{
    public static class SerializationUtils
    {
        /// <summary>
        /// Signs the tokens that this server hands out, so that a client cannot change them.
        /// </summary>
        private static readonly byte[] s_signingKey = RandomNumberGenerator.GetBytes( 32 );

        /// <summary>
        /// The SHA-256 of the object's JSON, in base64.
        /// </summary>
        public static string HashSerializedObjectToBase64Sha256( object value )
        {
            return Convert.ToBase64String( SHA256.HashData( Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( value ) ) ) );
        }

        /// <summary>
        /// The SHA-256 of the text, in hex.
        /// </summary>
        public static string HashStringToBase16Sha256( string value )
        {
            return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( value ?? "" ) ) );
        }

        /// <summary>
        /// The object's JSON and its HMAC, in base64.
        /// </summary>
        public static string SignAndSerializeObjectToBase64( object value )
        {
            byte[] json = Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( value ) );
            return Convert.ToBase64String( HMACSHA256.HashData( s_signingKey, json ).Concat( json ).ToArray() );
        }

        /// <summary>
        /// The object that SignAndSerializeObjectToBase64 made; RequestValidationException when the text is not one.
        /// </summary>
        public static T DeserializeAndVerifySignedObjectFromBase64<T>( string text )
        {
            try
            {
                byte[] data = Convert.FromBase64String( text );
                if( data.Length > 32 && CryptographicOperations.FixedTimeEquals( data.AsSpan( 0, 32 ), HMACSHA256.HashData( s_signingKey, data.AsSpan( 32 ) ) ) )
                {
                    return JsonConvert.DeserializeObject<T>( Encoding.UTF8.GetString( data, 32, data.Length - 32 ) );
                }
            }
            catch( Exception e ) when( e is FormatException || e is JsonException )
            {
            }
            throw new RequestValidationException( "Invalid token provided." );
        }
    }

    /// <summary>
    /// Where the next page of a listing starts: after LastId, under the filters whose hash it keeps. It travels
    /// signed, as base64.
    /// </summary>
    public class PaginationToken
    {
        public string LastId { get; set; }
        public string FilterHash { get; set; }

        public static string CreateToken( string lastId, string filterHash )
        {
            return SerializationUtils.SignAndSerializeObjectToBase64( new PaginationToken { LastId = lastId, FilterHash = filterHash } );
        }

        public static string CreateToken( List<IDeadlineWorkerFleet> fleets, string filterHash ) => CreateToken( fleets.LastOrDefault()?.WorkerFleetId, filterHash );

        public static string CreateToken( List<TruncWorkerInfo> workers, string filterHash ) => CreateToken( workers.LastOrDefault()?.Name, filterHash );

        /// <summary>
        /// The token; RequestValidationException when it is not one, or was made under other filters.
        /// </summary>
        public static PaginationToken VerifyAndDeserializeToken( string token, string filterHash )
        {
            PaginationToken result = SerializationUtils.DeserializeAndVerifySignedObjectFromBase64<PaginationToken>( token );
            return result?.FilterHash == filterHash ? result : throw new RequestValidationException( "The next token is not one for these filters." );
        }

        /// <summary>
        /// At most max of the items after lastId, in the order of their ids; whether more follow.
        /// </summary>
        public static List<T> GetPage<T>( IEnumerable<T> items, Func<T, string> id, string lastId, int max, out bool hasMore )
        {
            List<T> page = items.Where( i => string.CompareOrdinal( id( i ), lastId ?? "" ) > 0 ).OrderBy( id, StringComparer.Ordinal ).Take( max + 1 ).ToList();
            hasMore = page.Count > max;
            return page.Take( max ).ToList();
        }
    }
}
