/*
 * Keeps this machine's remote proxy server record in the database current by running a background
 * thread that refreshes it every few seconds. Initialize starts the thread and writes the HTTP
 * server's port into the proxy settings. The thread repeatedly gathers host, hardware and usage
 * figures through UpdateProxyServerInfo and saves them until Shutdown sets the stop flag and waits
 * for the thread to end. Mode is shared between the caller and the thread and is mapped to the
 * stored proxy status, so the saved status follows the worker's lifecycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Deadline;
using Deadline.ASPNet;
using Deadline.Configuration;
using Deadline.ProxyServer;
using Deadline.RCS;

using FranticX;
using FranticX.Diagnostics;
using FranticX.Management;
using FranticX.Net;
using FranticX.Threading;
using FranticX.Units;

namespace DeadlineRCS
{
    public class RCSUpdater
    {
        #region Private Members

        private IHttpServer m_server;
        private HttpsServerSettings m_httpsSettings;
        private RCSManager m_manager;
        private Thread m_thread;
        /// <summary>
        /// Set by Shutdown and polled by the update thread in both its sleep loop and its outer
        /// loop to end the thread.
        /// </summary>
        private bool m_shutdownProcess;
        /// <summary>
        /// Written by Initialize, Shutdown and the update thread; read on each update to work out
        /// the saved status.
        /// </summary>
        private WorkerThreadMode m_mode;

        #endregion
        #region Private Properties

        private IHttpServer Server
        {
            get { return m_server; }
            set { m_server = value; }
        }
        private HttpsServerSettings ServerSettings
        {
            get { return m_httpsSettings; }
            set { m_httpsSettings = value; }
        }
        private RCSManager Manager
        {
            get { return m_manager; }
            set { m_manager = value; }
        }
        private Thread Thread
        {
            get { return m_thread; }
            set { m_thread = value; }
        }
        private bool ShutDownProcess
        {
            get { return m_shutdownProcess; }
            set { m_shutdownProcess = value; }
        }

        #endregion
        #region Public Properties

        public WorkerThreadMode Mode
        {
            get { return m_mode; }
            set { m_mode = value; }
        }

        #endregion
    
    
        #region Constructors
        /// <summary>
        /// Creats and initializes the instance of the RCSUpdater.
        /// </summary>
        /// <param name="server">Instance of the IHttpSever to use to post the proxy information to the database.</param>
        /// <param name="manager">Instance of the RCSManager to use to get proxy information.</param>
        /// <param name="serverSettings">Https server settings for this instance</param>
        public RCSUpdater(IHttpServer server, RCSManager manager, HttpsServerSettings serverSettings)
        {
            // serverSettings may be null; in that case the saved TLS port is -1.
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }
            
            Server = server;
            ServerSettings = serverSettings;
            Manager = manager;

            // Until Initialize runs, the mode maps to ProxyServerStatus.Stopping.
            Mode = WorkerThreadMode.Stopping;
        }
        #endregion

        #region Public Methods
        
        /// <summary>
        /// Updates the state of the thread and launches the background update thread.
        /// </summary>
        public void Initialize()
        {
            // Shutdown joins the thread created here, so Initialize must run before Shutdown. The
            // thread sets Started as soon as it runs, replacing this Paused value.
            Mode = WorkerThreadMode.Paused;
            Thread = FranticX.Threading.Thread2.CreateThread(new ThreadStart(UpdateProxyServerThread));
            Thread.TrySetApartmentState(ApartmentState.STA);
            Thread.Priority = ThreadPriority.AboveNormal;
            Thread.Name = "RCSUpdater";
            Thread.Start();
            // This runs after the thread has started, so the thread's first saved record may come
            // before the port is written to the settings.
            var settings = Manager.DataController.ProxyServerStorage.GetProxyServerSettings(Environment2.CleanMachineName, true);
            settings.Port = Server.Port;
            Manager.DataController.ProxyServerStorage.SaveProxyServerSettings(settings);
        }

        /// <summary>
        /// Reloads the stored record for this machine, overwrites its fields with current values,
        /// sets StateDateTime by comparing with the previous snapshot in old, replaces old and
        /// saves. Any exception makes it return false, and the callers in this class ignore the
        /// result.
        /// </summary>
        private bool UpdateProxyServerInfo(ref ProxyServerInfo old)
        {
            var controller = Manager.DataController;
            try
            {
                var newInfo = controller.ProxyServerStorage.GetProxyServerInfo(Environment2.CleanMachineName, false);
                newInfo.ProxyServerName = Environment2.CleanMachineName;
                newInfo.HostName = controller.SettingsStorage.GetRecentNetworkSettings().UseFullyQualifiedDomainNames
                    ? Environment2.FullyQualifiedDomainName : Environment2.MachineName;
                newInfo.UserName = Environment2.UserName;
                newInfo.Version = DeadlineConfig.VersionText;
                newInfo.ProxyServerStatus = GetProxyStatusFromWorkerState(Mode);
                newInfo.Type = "Remote";

                newInfo.HTTPPort = Server.Port;
                // -1 when no HTTPS settings were supplied.
                newInfo.TLSPort = ServerSettings?.TlsPort ?? -1;
                newInfo.IsAWSPortalInstance = DeadlineConfig.GetIsAWSPortalInstance();
                newInfo.IPAddress = NetUtils.GetIPAddress().ToString();
                newInfo.ProcessorSpeed = Manager.ProcessorClockSpeed;
                newInfo.ProcessorArchitecture = Manager.ProcessorArchitecture;
                newInfo.CPUs = Manager.ProcessorCount;
                newInfo.MACAddress = Manager.MacAddress;
                newInfo.Memory = Manager.TotalPhysicalMemory;
                newInfo.OSShortName = Manager.OperatingSystem;
                newInfo.VideoCard = Manager.VideoCard;
                // Whole seconds since the manager's start time, truncated; for example, 90.7
                // seconds is stored as 90.
                newInfo.UpTimeSeconds = (int)(DateTime.Now - Manager.StartDateTime).TotalSeconds;
                newInfo.CPUUsage = ComputerSystem.CpuUsage;
                newInfo.FreeMemory = ComputerSystem.AvailablePhysicalMemory;
                newInfo.NetworkSent = ComputerSystem.NetworkBytesSent;
                newInfo.NetworkReceived = ComputerSystem.NetworkBytesReceived;
                newInfo.SwapUsage = ComputerSystem.SwapUsage;
                newInfo.DiskReads = ComputerSystem.DiskByteReads;
                newInfo.DiskWrites = ComputerSystem.DiskByteWrites;

                Tuple<long, string> diskSpace = RCSUpdater.GetDiskInformation();
                newInfo.DiskSpace = diskSpace.Item1;
                newInfo.DiskSpaceString = diskSpace.Item2;

                // StateDateTime marks when the current status began. The first call stores
                // DateTime.MinValue. The next call sees MinValue and takes the repository time.
                // Later calls keep that time until the status changes: for example, Started to
                // Stopping gets a new repository time.
                if (old != null)
                {
                    if (old.ProxyServerStatus != newInfo.ProxyServerStatus || old.StateDateTime == DateTime.MinValue)
                    {
                        newInfo.StateDateTime = Manager.DataController.SettingsStorage.GetRepositoryDateTime();
                    }
                    else
                    {
                        newInfo.StateDateTime = old.StateDateTime;
                    }
                }
                else
                {
                    newInfo.StateDateTime = DateTime.MinValue;
                }

                // old is replaced before the save, so if saving throws, the next call still
                // compares against this unsaved record.
                old = newInfo;
                controller.ProxyServerStorage.SaveProxyServerInfo(newInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This method will stop the background update thread.
        /// </summary>
        public void Shutdown()
        {
            // ShuttingDown still maps to Started, so the saved status stays Started until the
            // thread leaves its loop and sets Stopping.
            Mode = WorkerThreadMode.ShuttingDown;
            ShutDownProcess = true;
            // Blocks until the thread has saved its final Stopping record.
            Thread.Join();
        }
        #endregion


        #region Private Methods

        private void UpdateProxyServerThread()
        {
            // Holds the previous snapshot between updates; null makes the first update store
            // DateTime.MinValue as the state time.
            ProxyServerInfo info = null;
            Mode = WorkerThreadMode.Started;
            UpdateProxyServerInfo(ref info);
            while (!ShutDownProcess)
            {
                try
                {
                    var time = DateTime.Now;
                    // Waits at least 5 seconds plus the random extra from Random2.NextInt32(3),
                    // which is redrawn on each check. Sleeping in 200 ms steps lets a shutdown
                    // request end the wait within about one step.
                    while (!ShutDownProcess && ((DateTime.Now - time).TotalSeconds < (5 + Random2.NextInt32(3))))
                    {
                        Thread2.SleepAndPump(200);
                    }

                    UpdateProxyServerInfo(ref info);
                }
                catch (Exception e)
                {
                    // Any error is traced and the loop carries on, so one failed update does not
                    // stop the thread.
                    Trace2.WriteException(e);
                }
            }
            // Once the stop flag is seen, one last update saves the Stopping status before the
            // thread exits.
            Mode = WorkerThreadMode.Stopping;
            UpdateProxyServerInfo(ref info);
        }

        /// <summary>
        /// Paused and ShuttingDown both report Started, Stopping reports Stopping, and any other
        /// mode reports Stopped.
        /// </summary>
        private static ProxyServerStatus GetProxyStatusFromWorkerState(WorkerThreadMode state)
        {
            switch (state)
            {
                case (WorkerThreadMode.Started):
                case (WorkerThreadMode.Paused):
                case (WorkerThreadMode.ShuttingDown):
                    {
                        return ProxyServerStatus.Started;
                    }
                case (WorkerThreadMode.Stopping):
                    {
                        return ProxyServerStatus.Stopping;
                    }
                default:
                    {
                        return ProxyServerStatus.Stopped;
                    }
            }
        }

        /// <summary>
        /// Returns the total free space in bytes together with a display string made of the
        /// formatted total, a space and, when more than one drive was counted, a parenthesised list
        /// of free space per drive.
        /// </summary>
        private static Tuple<long, string> GetDiskInformation()
        {
            try
            {
                long driveCount = 0;
                long totalFreeSpace = 0;
                StringBuilder buffer = new StringBuilder("(");
                foreach (string drive in Environment.GetLogicalDrives())
                {
                    // A drive that throws while being read is skipped, and the loop moves on to
                    // the next one.
                    try
                    {
                        // The case-insensitive compare keeps only the drive named "/"; every other
                        // entry is skipped.
                        if (string.Compare(drive, "/", true) != 0)
                        {
                            continue;
                        }
                        System.IO.DriveInfo info = new System.IO.DriveInfo(drive);
                        driveCount += 1;
                        var freeSpace = info.AvailableFreeSpace;
                        totalFreeSpace += freeSpace;
                        buffer.Append(UnitFormatters.BytesFormatter.ToString(freeSpace));
                        buffer.Append(" on ");
                        buffer.Append(info.Name);
                        buffer.Append(", ");
                    }
                    catch (Exception) { }
                }
                //Remove the last ", " appended above.
                if (driveCount <= 1 || buffer[buffer.Length - 2] != ',')
                {
                    // With zero or one drive counted, the list is dropped, so one drive yields
                    // just the formatted total followed by a space.
                    buffer = new StringBuilder();
                }
                else
                {
                    // With two or more drives, the trailing ", " becomes ")", giving a list such
                    // as "(free on name, free on name)".
                    buffer.Remove(buffer.Length - 2, 2);
                    buffer.Append(")");
                }

                return new Tuple<long, string>(totalFreeSpace, String2.BuildString([UnitFormatters.BytesFormatter.ToString(totalFreeSpace), " ", buffer.ToString()]));
            }
            catch (Exception)
            {
                // -1 and an empty string are returned when gathering disk information fails as a
                // whole.
                return new Tuple<long, string>(-1, "");
            }
        }
        #endregion
    }
}
