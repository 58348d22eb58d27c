using System;
using System.IO;
using Xunit;

namespace Twitter.Tests
{
    /// <summary>
    /// The Twitter API stand-in on a free loopback port, TWITTER_API_URL pointed at it, and the stand-in browser first on
    /// PATH. The tests share it and run one at a time: the sign-in listens on port 8080 and AuthenticationManager is static.
    /// </summary>
    public sealed class ApiFixture : IDisposable
    {
        public const string ScreenName = "alice";

        public ApiFixture()
        {
            Server = TwitterApiServer.Start("http://127.0.0.1:0", ScreenName);
            Environment.SetEnvironmentVariable("TWITTER_API_URL", Server.Url);
            // From bin/<configuration>/<framework> under tests/Twitter.Tests, five levels up is
            // the folder that holds stubs.
            string browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/browser"));
            Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public TwitterApiServer Server { get; }

        public void Dispose()
        {
            // Dispose cannot await, so it blocks until the server has stopped.
            Server.App.StopAsync().Wait();
        }
    }

    /// <summary>
    /// The tests that share the stand-ins.
    /// </summary>
    [CollectionDefinition(nameof(ApiCollection))]
    public sealed class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
