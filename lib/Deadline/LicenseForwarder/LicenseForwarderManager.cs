using Deadline.Applications;
using FranticX.Applications.Consoles;

namespace Deadline.LicenseForwarder
{
    /// <summary>
    /// The licence forwarder program's base instance: its connection to the repository and its logs.
    /// </summary>
    public class LicenseForwarderManager : DeadlineApplicationManager
    {
        private static LicenseForwarderManager m_instance;

        private LicenseForwarderManager() : base( "LicenseForwarder" )
        {
        }

        public static LicenseForwarderManager GetInstance()
        {
            return m_instance ??= new LicenseForwarderManager();
        }

        /// <summary>
        /// The program takes no options beyond those it reads itself; the forwarder starts with
        /// LicenseForwarder.StartLicenseForwarder.
        /// </summary>
        public void Initialize( CommandLineParser parser )
        {
        }
    }
}
