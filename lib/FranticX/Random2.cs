using System;

namespace FranticX
{
    public static class Random2
    {
        private const string AlphaNumericCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string NextAlphaNumericString( int length )
        {
            char[] characters = new char[length];
            for( int i = 0; i < length; i++ )
            {
                // Each character is one of the 62 in the set, each equally likely, from
                // Random.Shared. A length of 0 gives an empty string.
                characters[i] = AlphaNumericCharacters[Random.Shared.Next( AlphaNumericCharacters.Length )];
            }
            return new string( characters );
        }

        /// <summary>
        /// A random number from 0 up to, not including, the maximum.
        /// </summary>
        public static int NextInt32( int maxExclusive )
        {
            // A maximum of 0 returns 0. A negative maximum throws ArgumentOutOfRangeException.
            return Random.Shared.Next( maxExclusive );
        }
    }
}
