using System;
using System.Runtime.InteropServices;

namespace FranticX.Interop
{
    /// <summary>
    /// Linux C library calls; elsewhere they do nothing.
    /// </summary>
    public static class libc
    {
        private const int PR_SET_NAME = 15;

        [DllImport( "libc", EntryPoint = "prctl", SetLastError = true )]
        private static extern int prctl( int option, string arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5 );

        [DllImport( "libc", EntryPoint = "kill", SetLastError = true )]
        private static extern int kill( int processId, int signal );

        /// <summary>
        /// Sends the termination signal (SIGTERM) to the process, which may end it in its own way.
        /// </summary>
        public static void Terminate( int processId )
        {
            if( !OperatingSystem.IsWindows() )
            {
                kill( processId, 15 );
            }
        }

        /// <summary>
        /// Sets the name that the system shows for this process.
        /// </summary>
        public static void SetProcessName( string name )
        {
            if( OperatingSystem.IsLinux() )
            {
                prctl( PR_SET_NAME, name, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero );
            }
        }
    }
}
