using System;
using System.Runtime.InteropServices;

namespace FranticX.Interop
{
    /// <summary>
    /// Windows kernel calls; off Windows they do nothing and return the neutral value.
    /// </summary>
    public static class Kernel32
    {
        public const uint SEM_FAILCRITICALERRORS = 0x0001;
        public const uint SEM_NOGPFAULTERRORBOX = 0x0002;

        [DllImport( "kernel32.dll", EntryPoint = "SetErrorMode" )]
        private static extern uint NativeSetErrorMode( uint mode );

        public static uint SetErrorMode( uint mode )
        {
            return OperatingSystem.IsWindows() ? NativeSetErrorMode( mode ) : 0u;
        }
    }
}
