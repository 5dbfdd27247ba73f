using Deadline.Configuration;
using Deadline.Controllers;

namespace Deadline.Applications
{
    /// <summary>
    /// The process-wide base application instance.
    /// </summary>
    public class DeadlineApplicationManager : DeadlineApplication
    {
        private static DeadlineApplicationManager m_baseInstance;

        public DeadlineApplicationManager( string applicationType ) : base( applicationType )
        {
            m_baseInstance = this;
        }

        public static DeadlineApplicationManager CreateBaseInstance( string applicationType )
        {
            return new DeadlineApplicationManager( applicationType );
        }

        public static DeadlineApplicationManager GetBaseInstance()
        {
            return m_baseInstance;
        }

        /// <summary>
        /// The connection to the repository; null until Connect.
        /// </summary>
        public DataController DataController { get; private set; }

        /// <summary>
        /// Connects to the repository that the client settings name.
        /// </summary>
        public void Connect()
        {
            RepositoryConnectionSettings settings = DeadlineConfig.GetDefaultConnectionSettings();
            Disconnect();
            DataController = new DataController( settings );
        }

        public override void Disconnect()
        {
            DataController?.Dispose();
            DataController = null;
        }
    }
}
