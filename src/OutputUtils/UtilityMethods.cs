using System;
using System.Windows;
using PluginCommon.Utils;

namespace OutputUtils
{
    /// <summary>
    /// Helpers of the plug-in's dialogs.
    /// </summary>
    public static class UtilityMethods
    {
        /// <summary>
        /// Keeps the cookies of the dialog's embedded browser from being stored on disk, so a sign-in is not remembered.
        /// </summary>
        public static void SuppressCookiePersistence(Window window)
        {
            int option = NativeMethods.InternetSuppressCookiePersist;
            NativeMethods.InternetSetOption(IntPtr.Zero, NativeMethods.InternetOptionSuppressBehavior, ref option, sizeof(int));
        }
    }
}
