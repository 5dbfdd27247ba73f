using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

using Deadline.Applications;
using Deadline.Configuration;
using Deadline.Controllers;
using Deadline.Notifications;
using Deadline.ProxyServer.API.Commands;
using Deadline.RemoteConnectionServer;

namespace Deadline.RCS
{
    /// <summary>
    /// The remote connection server's application: its connection to the repository (an RCSDataController,
    /// the process's data controller), the services that serve its clients, and its machine's details.
    /// </summary>
    public class RCSManager : DeadlineApplicationManager
    {
        private static RCSManager m_instance;

        private RCSManager() : base( "RemoteConnectionServer" )
        {
            StartDateTime = DateTime.Now;
        }

        public static RCSManager GetInstance()
        {
            return m_instance ??= new RCSManager();
        }

        public SessionServer SessionServer { get; set; }

        public DataControllerUpdateServer UpdateServer { get; set; }

        public CacheExpiryThread ProxyCacheExpiryThread { get; set; }

        public SecretsManagementKeyRotationService KeyRotationService { get; set; }

        public SQSNotifier SqsNotifier { get; set; }

        internal PeriodicMaintenanceOperations Maintenance { get; set; }

        public DateTime StartDateTime { get; }

        /// <summary>
        /// Connects to the repository that the client settings name; throws DeadlineConfigException when
        /// none is set and DatabaseConnectionException when it cannot be reached.
        /// </summary>
        public void Connect( ConnectionType connectionType, bool unused )
        {
            Disconnect();
            DataController = new RCSDataController( DeadlineConfig.GetDefaultConnectionSettings() );
        }

        /// <summary>
        /// Stops the services and closes the connection.
        /// </summary>
        public override void Disconnect()
        {
            foreach( IDisposable service in new IDisposable[] { Maintenance, ProxyCacheExpiryThread, SqsNotifier, SessionServer } )
            {
                service?.Dispose();
            }
            Maintenance = null;
            ProxyCacheExpiryThread = null;
            SqsNotifier = null;
            SessionServer = null;
            UpdateServer = null;
            base.Disconnect();
        }

        /// <summary>
        /// MHz of the first processor (0 when unknown).
        /// </summary>
        public int ProcessorClockSpeed
        {
            get
            {
                string line = ReadLines( "/proc/cpuinfo" ).FirstOrDefault( l => l.StartsWith( "cpu MHz" ) );
                return line != null && double.TryParse( line.Split( ':' )[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mhz ) ? (int)mhz : 0;
            }
        }

        public string ProcessorArchitecture => RuntimeInformation.OSArchitecture.ToString();

        public int ProcessorCount => Environment.ProcessorCount;

        public string MacAddress => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault( n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up )?.GetPhysicalAddress().ToString() ?? "";

        public long TotalPhysicalMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        public string OperatingSystem => RuntimeInformation.OSDescription;

        /// <summary>
        /// The graphics devices that the kernel names (/sys/class/drm), "" when none.
        /// </summary>
        public string VideoCard => string.Join( ", ", Directory.Exists( "/sys/class/drm" ) ? Directory.GetDirectories( "/sys/class/drm", "card?" ).Select( Path.GetFileName ) : Enumerable.Empty<string>() );

        private static string[] ReadLines( string file )
        {
            return File.Exists( file ) ? File.ReadAllLines( file ) : new string[0];
        }
    }
}
