// Stand-in for the machine's power actions (power off, restart, suspend), device actions that are not done here: a
// request is written, with the machine's name, as one line of power.log in the client's logs folder, and nothing else
// happens. The Deadline library compiles this file in.
using System;
using System.IO;

using Deadline.IO;

namespace MachinePower
{
    public static class PowerActions
    {
        public static void Request( string action, string machineName )
        {
            Directory.CreateDirectory( DeadlineClientPath.DeadlineClientLogs );
            File.AppendAllText( Path.Combine( DeadlineClientPath.DeadlineClientLogs, "power.log" ),
                DateTime.Now.ToString( "yyyy/MM/dd HH:mm:ss" ) + " " + action + " " + machineName + Environment.NewLine );
        }
    }
}
