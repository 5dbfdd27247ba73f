namespace FranticX
{
    public static partial class String2
    {
        /// <summary>
        /// Splits "key=value" at its first '='; false when there is none or the key is empty.
        /// </summary>
        public static bool ParseIntoKeyValuePair( string text, out string key, out string value, bool trimKey, bool lowerCaseKey, bool trimValue )
        {
            int equals = text?.IndexOf( '=' ) ?? -1;
            key = equals < 0 ? null : trimKey ? text.Substring( 0, equals ).Trim() : text.Substring( 0, equals );
            key = lowerCaseKey ? key?.ToLowerInvariant() : key;
            value = equals < 0 ? null : trimValue ? text.Substring( equals + 1 ).Trim() : text.Substring( equals + 1 );
            return !string.IsNullOrEmpty( key );
        }
    }
}
