/*
 * Drives the browser sign-in through AuthenticationManager and DefaultBrowserAuthenticator: a full
 * sign-in and sign-out, a return without a verifier, a cancel while waiting, and an unreachable
 * service. The tests run one at a time on ApiFixture's server, since the callback listens on port
 * 8080.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Twitter.Tests
{
    /// <summary>
    /// Signing in through the default browser, cancelling and signing out.
    /// </summary>
    [Collection(nameof(ApiCollection))]
    public sealed class SignInTests
    {
        private static readonly TimeSpan SignInTimeout = TimeSpan.FromSeconds(30);

        private readonly ApiFixture _fixture;

        public SignInTests(ApiFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task SignInGivesTheUserAndSignOutClearsIt()
        {
            Assert.True(await AuthenticationManager.AuthenticateAsync("Host"));
            Assert.True(AuthenticationManager.IsAuthenticated());
            Assert.Equal(ApiFixture.ScreenName, (await AuthenticationManager.AuthenticatedClient.Users.GetAuthenticatedUserAsync()).ScreenName);

            AuthenticationManager.ClearAuthentication();
            Assert.False(AuthenticationManager.IsAuthenticated());
        }

        [Fact]
        public void BrowserReturningWithoutVerifierIsNoSignIn()
        {
            // Not disposed, as in the plug-in: the accept callback may still be finishing when the thread ends
            var authenticator = new DefaultBrowserAuthenticator();
            // Sending the browser straight to the callback address gives the listener a query
            // without oauth_verifier; Join returning true shows the thread ended, and AuthParams
            // holds the path and query as received.
            Assert.True(authenticator.SignInAsync(new Uri("http://127.0.0.1:8080/?denied=x")).Join(SignInTimeout));
            Assert.False(authenticator.SignInSuccess);
            Assert.Equal("/?denied=x", authenticator.AuthParams);
        }

        [Fact]
        public void CancelSignInEndsTheListeningThread()
        {
            using (var authenticator = new DefaultBrowserAuthenticator())
            {
                var thread = authenticator.SignInAsync(new Uri(_fixture.Server.Url + "/nowhere"));
                // This URL never reaches the callback, so the failed one-second Join shows the
                // thread is still listening before the cancel.
                Assert.False(thread.Join(TimeSpan.FromSeconds(1)));
                authenticator.CancelSignIn();
                Assert.False(thread.IsAlive);
                Assert.False(authenticator.SignInSuccess);
            }
        }

        [Fact]
        public async Task UnreachableServiceIsNoSignIn()
        {
            // Binding port 0 and stopping at once yields a loopback port with nothing listening,
            // so the token request fails to connect and InitAuthentication returns null.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("TWITTER_API_URL", "http://127.0.0.1:" + closedPort);
            try
            {
                Assert.False(await AuthenticationManager.AuthenticateAsync("Host"));
                Assert.False(AuthenticationManager.IsAuthenticated());
            }
            finally
            {
                // Restored in finally so a failed assert doesn't leave later tests pointed at the
                // closed port.
                Environment.SetEnvironmentVariable("TWITTER_API_URL", _fixture.Server.Url);
            }
        }
    }
}
