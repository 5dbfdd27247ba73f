using Deadline.Configuration;
using Deadline.Controllers;

namespace Deadline.ProxyServer.API.Commands.DB
{
    /// <summary>
    /// /db/environment: the repository's environment in the EnvironmentStorage.
    /// </summary>
    public partial class ProxyWebService
    {
        /// <summary>
        /// These names are the keys the saved environments live under; Get and Save share them, so
        /// changing one hides what was already saved.
        /// </summary>
        private const string EnvironmentName = "environment";
        private const string EnvironmentAWSName = "environment2";

        private static EnvironmentStorage EnvironmentStorage => DataController.EnvironmentStorage;

        public string[] Get3PLNames()
        {
            return EnvironmentStorage.GetApplicationNames();
        }

        public byte[] GetEnvironment()
        {
            return EnvironmentStorage.GetEnvironment( EnvironmentName );
        }

        public byte[] GetEnvironmentAWS()
        {
            return EnvironmentStorage.GetEnvironment( EnvironmentAWSName );
        }

        public DeadlineMinimumVersion GetMinimumVersion()
        {
            return EnvironmentStorage.GetMinimumVersion();
        }

        public bool Save3PLNames( string[] names )
        {
            // A null list is saved as an empty one, so sending null clears the names instead of
            // failing.
            EnvironmentStorage.SaveApplicationNames( names ?? new string[0] );
            return true;
        }

        public bool SaveEnvironment( EnvironmentDBEntry entry )
        {
            EnvironmentStorage.SaveEnvironment( EnvironmentName, entry );
            return true;
        }

        public bool SaveEnvironmentAWS( EnvironmentDBEntry entry )
        {
            EnvironmentStorage.SaveEnvironment( EnvironmentAWSName, entry );
            return true;
        }

        public bool SaveMinimumVersion( DeadlineMinimumVersion version )
        {
            EnvironmentStorage.SaveMinimumVersion( version );
            return true;
        }
    }
}
