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

        public enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }

        public delegate bool ConsoleCtrlEventHandler( CtrlType ctrlType );

        [DllImport( "kernel32.dll", EntryPoint = "SetConsoleCtrlHandler", SetLastError = true )]
        private static extern bool NativeSetConsoleCtrlHandler( ConsoleCtrlEventHandler handler, bool add );

        /// <summary>
        /// Off Windows there is no console control handler to set (ComputerSystem's signal handlers stand in), so
        /// it succeeds at doing nothing.
        /// </summary>
        public static bool SetConsoleCtrlHandler( ConsoleCtrlEventHandler handler, bool add )
        {
            return !OperatingSystem.IsWindows() || NativeSetConsoleCtrlHandler( handler, add );
        }

        /// <summary>
        /// The message of the last error that a native call left.
        /// </summary>
        public static string GetLastErrorMessage()
        {
            return Marshal.GetLastPInvokeErrorMessage();
        }
    }
}
