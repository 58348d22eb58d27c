using System.Windows;
using System.Windows.Interop;

namespace PluginCommon.Utils
{
    /// <summary>
    /// Extensions of WPF windows.
    /// </summary>
    public static class WindowExtensions
    {
        /// <summary>
        /// Brings the window to the foreground and activates it.
        /// </summary>
        public static void ForegroundAndActivate(this Window window)
        {
            NativeMethods.SetForegroundWindow(new WindowInteropHelper(window).Handle);
            window.Activate();
        }
    }
}
