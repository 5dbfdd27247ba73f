using System;
using System.Diagnostics;

using Deadline.Configuration;
using FranticX.Net;

namespace Deadline.Applications
{
    public static partial class ActiveApplicationChecks
    {
        /// <summary>
        /// Whether the worker instance already runs: its recorded port is listened on and its recorded process
        /// is alive. Stale records count as not running.
        /// </summary>
        public static bool CheckIfSlaveIsActive( string slaveName, string configName, int listeningPort )
        {
            return SocketUtils.IsSocketInUse( listeningPort ) && IsProcessAlive( DeadlineConfig.GetSlaveProcessID( configName ) );
        }

        public static bool IsProcessAlive( int processId )
        {
            if( processId <= 0 )
            {
                return false;
            }
            try
            {
                using( Process process = Process.GetProcessById( processId ) )
                {
                    return !process.HasExited;
                }
            }
            catch( ArgumentException )
            {
                return false;
            }
        }
    }
}
