// Stand-in for TweetinviAPI (not served by NuGet here): the client and the OAuth sign-in flow.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Tweetinvi.Core.Helpers;
using Tweetinvi.Models;

namespace Tweetinvi
{
    /// <summary>
    /// A client of the Twitter API, acting as the user of its credentials.
    /// </summary>
    public class TwitterClient
    {
        public TwitterClient(ITwitterCredentials credentials)
        {
            Users = new UsersClient(credentials);
        }

        public UsersClient Users { get; }
    }

    /// <summary>
    /// The user queries of a TwitterClient.
    /// </summary>
    public class UsersClient
    {
        private readonly ITwitterCredentials _credentials;

        internal UsersClient(ITwitterCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Gets the signed-in user, or null when the service refuses the credentials.
        /// </summary>
        public async Task<IAuthenticatedUser> GetAuthenticatedUserAsync()
        {
            var services = TwitterServices.Instance;
            var query = services.Create(services.GetAuthenticatedUserQuery(null), Models.HttpMethod.GET, _credentials);
            HttpResponseMessage response = await services.GetHttpResponse(query).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<AuthenticatedUser>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }

    /// <summary>
    /// The OAuth 1.0a sign-in: a request token, the user's authorization, then the access token.
    /// </summary>
    public static class AuthFlow
    {
        /// <summary>
        /// Gets a request token for the application; null when the service refuses or can't be reached.
        /// </summary>
        public static IAuthenticationContext InitAuthentication(ITwitterCredentials appCredentials, string callbackURL)
        {
            var token = PostForToken("oauth/request_token", appCredentials, "oauth_callback", callbackURL);
            if (token == null)
            {
                return null;
            }

            return new AuthenticationContext
            {
                AuthorizationURL = TwitterServices.BaseUrl + "oauth/authorize?oauth_token=" + OAuth.Encode(token.AccessToken),
                RequestCredentials = token,
            };
        }

        /// <summary>
        /// Exchanges the request token and the verifier code for the user's credentials; null when the service refuses or
        /// can't be reached.
        /// </summary>
        public static ITwitterCredentials CreateCredentialsFromVerifierCode(string verifierCode, IAuthenticationContext authContext)
        {
            var requestCredentials = ((AuthenticationContext)authContext).RequestCredentials;
            return PostForToken("oauth/access_token", requestCredentials, "oauth_verifier", verifierCode);
        }

        private static ITwitterCredentials PostForToken(string path, ITwitterCredentials credentials, string name, string value)
        {
            var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, TwitterServices.BaseUrl + path);
            OAuth.Sign(request, credentials, name, value);
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = httpClient.SendAsync(request).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var values = response.Content.ReadAsStringAsync().Result.Split('&')
                        .Select(pair => pair.Split('='))
                        .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
                    return new TwitterCredentials(credentials.ConsumerKey, credentials.ConsumerSecret, values["oauth_token"], values["oauth_token_secret"]);
                }
            }
            catch (AggregateException)
            {
                return null;
            }
        }
    }
}
