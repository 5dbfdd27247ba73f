using System;
using System.Security.Cryptography;
using System.Text;

namespace FranticX.Security
{
    public enum HashAlgorithm
    {
        Md5
    }

    public static class Hash
    {
        /// <summary>
        /// The hash of the text's UTF-8 bytes, in lower-case hex.
        /// </summary>
        public static string ComputeHashString( string text, HashAlgorithm algorithm )
        {
            return Convert.ToHexString( MD5.HashData( Encoding.UTF8.GetBytes( text ?? "" ) ) ).ToLowerInvariant();
        }
    }
}
