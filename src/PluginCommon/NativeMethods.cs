/*
 * Declares the Win32 entry points the plug-in uses: user32's SetForegroundWindow, which
 * WindowExtensions calls, and wininet's InternetSetOption, which UtilityMethods calls with the two
 * option constants below, plus a wrapper over InternetGetConnectedState.
 */
using System;
using System.Runtime.InteropServices;

namespace PluginCommon.Utils
{
    /// <summary>
    /// Windows functions the plug-in calls.
    /// </summary>
    internal static class NativeMethods
    {
        internal const int InternetOptionSuppressBehavior = 81;
        internal const int InternetSuppressCookiePersist = 3;

        /// <summary>
        /// Whether the system has a connection to the internet.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            // Only the returned BOOL is used; the connection flags are discarded, and the reserved
            // argument must be zero.
            return InternetGetConnectedState(out _, 0);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("wininet.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool InternetSetOption(IntPtr hInternet, int option, ref int buffer, int bufferLength);

        [DllImport("wininet.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);
    }
}
