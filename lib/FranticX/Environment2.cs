using System;
using System.Linq;

namespace FranticX
{
    public static class Environment2
    {
        /// <summary>
        /// The machine's name without its domain, keeping letters, digits, '-' and '_'.
        /// </summary>
        public static string CleanMachineName
        {
            get
            {
                string name = Environment.MachineName.Split( '.' )[0];
                return new string( name.Where( c => char.IsLetterOrDigit( c ) || c == '-' || c == '_' ).ToArray() );
            }
        }

        /// <summary>
        /// Whether someone can answer a prompt: the process runs for a user, not as a service.
        /// </summary>
        public static bool IsAcceptingInput()
        {
            return Environment.UserInteractive;
        }
        public static string MachineName => Environment.MachineName;

        public static string FullyQualifiedDomainName => System.Net.Dns.GetHostEntry( "" ).HostName;

        public static string UserName => Environment.UserName;
    }
}
