using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FranticX.Management
{
    public static partial class ComputerSystem
    {
        private static readonly List<PosixSignalRegistration> m_registrations = new List<PosixSignalRegistration>();

        /// <summary>
        /// Calls the handler, instead of ending the process, when the process is told to stop (Ctrl+C, the
        /// terminal closing, a termination signal); the handler is then in charge of ending it.
        /// </summary>
        public static void SetupTerminationHandlers( EventHandler handler )
        {
            foreach( PosixSignal signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP } )
            {
                m_registrations.Add( PosixSignalRegistration.Create( signal, context =>
                {
                    context.Cancel = true;
                    handler( null, EventArgs.Empty );
                } ) );
            }
        }
    }
}
