using System;
using Twitter;

namespace Host
{
    /// <summary>
    /// The host's part: creates the plug-in and calls it. "Host share FILE TYPE" shares a file and prints the tweet's URL;
    /// with no arguments it shows the account window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var plugin = new TwitterPlugin("Host");
            if (args.Length == 3 && args[0] == "share")
            {
                Console.WriteLine(plugin.Share(args[1], args[2]) ?? "Not shared.");
            }
            else
            {
                plugin.ShowAccount();
            }
        }
    }
}
