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
