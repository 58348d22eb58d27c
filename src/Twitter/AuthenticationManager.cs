using System;
using System.Threading;
using System.Threading.Tasks;
using Tweetinvi;
using Tweetinvi.Models;

namespace Twitter
{
    /// <summary>
    /// Holds the signed-in Twitter user's credentials, and signs the user in through the default web browser.
    /// </summary>
    internal static class AuthenticationManager
    {
        /// <summary>
        /// The application's consumer key and secret, as registered with Twitter.
        /// </summary>
        private const string ConsumerKey = "CONSUMER_KEY";
        private const string ConsumerSecret = "CONSUMER_SECRET";

        /// <summary>
        /// The URL Twitter sends the browser back to; DefaultBrowserAuthenticator listens on it.
        /// </summary>
        private const string CallbackUrl = "http://127.0.0.1:8080/";

        private const string VerifierPrefix = "oauth_verifier=";

        private static readonly DefaultBrowserAuthenticator Authenticator = new DefaultBrowserAuthenticator();

        /// <summary>
        /// The signed-in user's credentials, or null when no user is signed in.
        /// </summary>
        public static ITwitterCredentials UserCredentials { get; private set; }

        /// <summary>
        /// A client acting as the signed-in user, or null when no user is signed in.
        /// </summary>
        public static TwitterClient AuthenticatedClient { get; private set; }

        public static bool IsAuthenticated()
        {
            return UserCredentials != null;
        }

        /// <summary>
        /// Signs the user in through the default web browser.
        /// </summary>
        /// <param name="productDisplayName"> The display name of the host product. </param>
        /// <returns> Whether the user is signed in. </returns>
        public static Task<bool> AuthenticateAsync(string productDisplayName)
        {
            return Task.Run(() => Authenticate());
        }

        public static void ClearAuthentication()
        {
            UserCredentials = null;
            AuthenticatedClient = null;
        }

        public static void CancelAuthentication()
        {
            Authenticator.CancelSignIn();
        }

        private static bool Authenticate()
        {
            IAuthenticationContext context = AuthFlow.InitAuthentication(new TwitterCredentials(ConsumerKey, ConsumerSecret), CallbackUrl);
            if (context == null)
            {
                return false;
            }

            Thread signInThread = Authenticator.SignInAsync(new Uri(context.AuthorizationURL));
            signInThread.Join();
            if (!Authenticator.SignInSuccess)
            {
                return false;
            }

            string verifier = null;
            foreach (string parameter in Authenticator.AuthParams.Split('?', '&'))
            {
                if (parameter.StartsWith(VerifierPrefix, StringComparison.Ordinal))
                {
                    verifier = Uri.UnescapeDataString(parameter.Substring(VerifierPrefix.Length));
                }
            }

            ITwitterCredentials credentials = AuthFlow.CreateCredentialsFromVerifierCode(verifier, context);
            if (credentials == null)
            {
                return false;
            }

            UserCredentials = credentials;
            AuthenticatedClient = new TwitterClient(credentials);
            return true;
        }
    }
}
