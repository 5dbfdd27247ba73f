using System;
using System.Security.Cryptography;
using System.Text;

namespace Deadline.Users
{
    /// <summary>
    /// A user of the farm. The web service password comes in plain (WebServicePassword) only on its way to the
    /// storage, which keeps a salted hash of it instead.
    /// </summary>
    public class UserInfo
    {
        private const int Iterations = 10000;

        public string Name { get; set; } = "";
        public string WebServicePassword { get; set; }
        public string WebServicePasswordHash { get; set; }
        public string WebServicePasswordSalt { get; set; }

        /// <summary>
        /// Replaces a plain web service password with its salted hash.
        /// </summary>
        public void HashWebPassword()
        {
            if( WebServicePassword != null )
            {
                (WebServicePasswordHash, WebServicePasswordSalt) = HashSecret( WebServicePassword );
                WebServicePassword = null;
            }
        }

        /// <summary>
        /// A salted hash of a password or secret, and its salt (base64).
        /// </summary>
        public static (string Hash, string Salt) HashSecret( string secret )
        {
            byte[] salt = RandomNumberGenerator.GetBytes( 16 );
            return (Convert.ToBase64String( Hash( secret, salt ) ), Convert.ToBase64String( salt ));
        }

        public static bool VerifySecret( string secret, string hash, string salt )
        {
            return CryptographicOperations.FixedTimeEquals( Hash( secret ?? "", Convert.FromBase64String( salt ) ), Convert.FromBase64String( hash ) );
        }

        /// <summary>
        /// Whether the password is the user's web service password; a user without one has the empty password.
        /// </summary>
        public bool VerifyWebPassword( string password )
        {
            if( string.IsNullOrEmpty( WebServicePasswordHash ) )
            {
                return string.IsNullOrEmpty( password );
            }
            return VerifySecret( password, WebServicePasswordHash, WebServicePasswordSalt );
        }

        private static byte[] Hash( string password, byte[] salt )
        {
            return Rfc2898DeriveBytes.Pbkdf2( Encoding.UTF8.GetBytes( password ), salt, Iterations, HashAlgorithmName.SHA256, 32 );
        }
    }
}
