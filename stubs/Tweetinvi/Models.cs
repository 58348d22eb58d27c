// Stand-in for TweetinviAPI (not served by NuGet here): the models the plug-in uses.
using Newtonsoft.Json;

namespace Tweetinvi.Models
{
    /// <summary>
    /// HTTP method of a Twitter query.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        POST,
    }

    /// <summary>
    /// OAuth 1.0a credentials: the application's consumer key and secret, and a user's token and secret.
    /// </summary>
    public interface ITwitterCredentials
    {
        string ConsumerKey { get; }

        string ConsumerSecret { get; }

        string AccessToken { get; }

        string AccessTokenSecret { get; }
    }

    /// <summary>
    /// OAuth 1.0a credentials; the token and secret stay null for application-only credentials.
    /// </summary>
    public class TwitterCredentials : ITwitterCredentials
    {
        public TwitterCredentials(string consumerKey, string consumerSecret, string accessToken = null, string accessTokenSecret = null)
        {
            ConsumerKey = consumerKey;
            ConsumerSecret = consumerSecret;
            AccessToken = accessToken;
            AccessTokenSecret = accessTokenSecret;
        }

        public string ConsumerKey { get; }

        public string ConsumerSecret { get; }

        public string AccessToken { get; }

        public string AccessTokenSecret { get; }
    }

    /// <summary>
    /// A sign-in in progress: the request token and the page where the user authorizes it.
    /// </summary>
    public interface IAuthenticationContext
    {
        string AuthorizationURL { get; }
    }

    /// <summary>
    /// A sign-in in progress, holding the request token as credentials.
    /// </summary>
    internal sealed class AuthenticationContext : IAuthenticationContext
    {
        public string AuthorizationURL { get; set; }

        public ITwitterCredentials RequestCredentials { get; set; }
    }

    /// <summary>
    /// The signed-in user.
    /// </summary>
    public interface IAuthenticatedUser
    {
        string ScreenName { get; }
    }

    /// <summary>
    /// The signed-in user, as verify_credentials returns it.
    /// </summary>
    internal sealed class AuthenticatedUser : IAuthenticatedUser
    {
        [JsonProperty("screen_name")]
        public string ScreenName { get; set; }
    }
}
