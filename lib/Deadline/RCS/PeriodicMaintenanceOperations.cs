using System;
using System.Threading;

using FranticX.Diagnostics;
using FranticX.Utils;

namespace Deadline.RCS
{
    /// <summary>
    /// The server's housekeeping, every hour from its start until the manager disconnects: clears the
    /// client's temp folder of files older than the network settings keep.
    /// </summary>
    public class PeriodicMaintenanceOperations : IDisposable
    {
        private readonly Timer m_timer;

        public PeriodicMaintenanceOperations( RCSManager manager )
        {
            manager.Maintenance = this;
            m_timer = new Timer( delegate
            {
                try
                {
                    manager.PurgeTempFolder( TimeSpan.FromDays( manager.DataController.SettingsStorage.GetRecentNetworkSettings().TempFolderHistoryLength ) );
                }
                catch( Exception e )
                {
                    Trace2.WriteLine( "Periodic maintenance failed: " + ExceptionUtils.ToString( e ) );
                }
            }, null, TimeSpan.Zero, TimeSpan.FromHours( 1 ) );
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
