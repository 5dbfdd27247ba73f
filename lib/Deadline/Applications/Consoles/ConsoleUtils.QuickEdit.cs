using System;
using System.Runtime.InteropServices;

namespace Deadline.Applications.Consoles
{
    /// <summary>
    /// The Windows console's input mode (Quick-Edit); off Windows there is none, so these do nothing.
    /// </summary>
    public static partial class ConsoleUtils
    {
        private const int STD_INPUT_HANDLE = -10;
        private const uint ENABLE_QUICK_EDIT_MODE = 0x0040;
        private const uint ENABLE_EXTENDED_FLAGS = 0x0080;

        [DllImport( "kernel32.dll" )]
        private static extern IntPtr GetStdHandle( int handle );

        [DllImport( "kernel32.dll" )]
        private static extern bool GetConsoleMode( IntPtr handle, out uint mode );

        [DllImport( "kernel32.dll" )]
        private static extern bool SetConsoleMode( IntPtr handle, uint mode );

        /// <summary>
        /// The console's input mode, or null when there is no Windows console.
        /// </summary>
        public static uint? GetInputConsoleModeWindowsOnly()
        {
            return OperatingSystem.IsWindows() && GetConsoleMode( GetStdHandle( STD_INPUT_HANDLE ), out uint mode ) ? mode : null;
        }

        public static void DisableQuickEditModeWindowsOnly()
        {
            uint? mode = GetInputConsoleModeWindowsOnly();
            if( mode != null )
            {
                SetConsoleMode( GetStdHandle( STD_INPUT_HANDLE ), ( mode.Value & ~ENABLE_QUICK_EDIT_MODE ) | ENABLE_EXTENDED_FLAGS );
            }
        }

        public static void SetConsoleInputModeWindowsOnly( uint mode )
        {
            if( OperatingSystem.IsWindows() )
            {
                SetConsoleMode( GetStdHandle( STD_INPUT_HANDLE ), mode );
            }
        }
    }
}
