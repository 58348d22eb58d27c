using System;
using System.Diagnostics;

namespace WebUtil
{
    /// <summary>
    /// The user's default web browser.
    /// </summary>
    internal sealed class Browser
    {
        /// <summary>
        /// Opens the given URL in a new window of the default web browser.
        /// </summary>
        /// <param name="url"> The URL to open. </param>
        public void OpenNewWindow(Uri url)
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
