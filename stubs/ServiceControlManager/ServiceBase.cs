// Stand-in for the Windows service control manager, built into deadlinelauncherservice off Windows, where the
// System.ServiceProcess.ServiceController package only throws: the part of ServiceBase that the service calls.
// Run does the manager's part: OnStart with the program's arguments, OnStop on SIGTERM or SIGINT, then it returns
// and the program exits.
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        public bool CanStop { get; set; }

        public bool CanShutdown { get; set; }

        public bool AutoLog { get; set; }

        protected virtual void OnStart( string[] args )
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        public static void Run( ServiceBase service )
        {
            using( ManualResetEventSlim stop = new ManualResetEventSlim() )
            using( PosixSignalRegistration terminate = PosixSignalRegistration.Create( PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); } ) )
            using( PosixSignalRegistration interrupt = PosixSignalRegistration.Create( PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); } ) )
            {
                service.OnStart( Environment.GetCommandLineArgs().Skip( 1 ).ToArray() );
                stop.Wait();
                service.OnStop();
            }
            service.Dispose();
        }
    }
}
