using Deadline.Configuration;
using Deadline.StorageDB.MongoDB;
using MongoServer;

namespace Deadline.Controllers
{
    /// <summary>
    /// The repository's environment: its environment variables (by name: "environment", "environment2"), the
    /// names of the third-party applications that it knows, and the oldest client version that it accepts.
    /// </summary>
    public class EnvironmentStorage
    {
        private const string ApplicationNamesID = "applicationnames";
        private const string MinimumVersionID = "minimumversion";

        private readonly MongoGenericStorage<EnvironmentDBEntry> m_environments;
        private readonly MongoGenericStorage<string[]> m_applicationNames;
        private readonly MongoGenericStorage<DeadlineMinimumVersion> m_minimumVersion;

        public EnvironmentStorage( MongoDatabase database )
        {
            m_environments = new MongoGenericStorage<EnvironmentDBEntry>( database, "Environment" );
            m_applicationNames = new MongoGenericStorage<string[]>( database, "ApplicationNames" );
            m_minimumVersion = new MongoGenericStorage<DeadlineMinimumVersion>( database, "MinimumVersion" );
        }

        /// <summary>
        /// The environment variables saved under that name; empty when none are.
        /// </summary>
        public byte[] GetEnvironment( string name )
        {
            return m_environments.Get( name )?.Data ?? new byte[0];
        }

        public void SaveEnvironment( string name, EnvironmentDBEntry entry )
        {
            m_environments.Save( name, entry );
        }

        public string[] GetApplicationNames()
        {
            return m_applicationNames.Get( ApplicationNamesID ) ?? new string[0];
        }

        public void SaveApplicationNames( string[] names )
        {
            m_applicationNames.Save( ApplicationNamesID, names );
        }

        /// <summary>
        /// The minimum version as saved; none (an empty version) when it was not.
        /// </summary>
        public DeadlineMinimumVersion GetMinimumVersion()
        {
            return m_minimumVersion.Get( MinimumVersionID ) ?? new DeadlineMinimumVersion();
        }

        public void SaveMinimumVersion( DeadlineMinimumVersion version )
        {
            m_minimumVersion.Save( MinimumVersionID, version );
        }
    }
}
