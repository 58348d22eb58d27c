// Stand-in for TweetinviAPI (not served by NuGet here): query generation, OAuth 1.0a signing and sending,
// against the base address in TWITTER_API_URL (default https://api.twitter.com).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tweetinvi.Core.Helpers;
using Tweetinvi.Core.QueryGenerators;
using Tweetinvi.Core.Web;
using Tweetinvi.Models;
using Tweetinvi.Parameters;
using Tweetinvi.WebLogic;

namespace Tweetinvi.Core.QueryGenerators
{
    /// <summary>
    /// Builds the URLs of tweet queries.
    /// </summary>
    public interface ITweetQueryGenerator
    {
        string GetPublishTweetQuery(PublishTweetParameters parameters);
    }

    /// <summary>
    /// Builds the URLs of chunked media upload queries.
    /// </summary>
    public interface IUploadQueryGenerator
    {
        string GetChunkedUploadInitQuery(ChunkUploadInitParameters parameters);

        string GetChunkedUploadAppendQuery(ChunkUploadAppendParameters parameters);

        string GetChunkedUploadFinalizeQuery(long mediaId);
    }

    /// <summary>
    /// Builds the URLs of user queries.
    /// </summary>
    public interface IUserQueryParameterGenerator
    {
        string GetAuthenticatedUserQuery(CustomRequestParameters parameters);
    }
}

namespace Tweetinvi.Core.Web
{
    /// <summary>
    /// A query to the Twitter API: its URL, method, credentials and content.
    /// </summary>
    public interface ITwitterQuery
    {
        string QueryURL { get; }

        Models.HttpMethod HttpMethod { get; }

        ITwitterCredentials TwitterCredentials { get; }

        TimeSpan Timeout { get; set; }

        HttpContent HttpContent { get; set; }
    }

    /// <summary>
    /// Creates queries to the Twitter API.
    /// </summary>
    public interface ITwitterQueryFactory
    {
        ITwitterQuery Create(string queryURL, Models.HttpMethod httpMethod, ITwitterCredentials credentials);
    }

    /// <summary>
    /// A query to the Twitter API.
    /// </summary>
    internal sealed class TwitterQuery : ITwitterQuery
    {
        public string QueryURL { get; set; }

        public Models.HttpMethod HttpMethod { get; set; }

        public ITwitterCredentials TwitterCredentials { get; set; }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        public HttpContent HttpContent { get; set; }
    }
}

namespace Tweetinvi.Core.Helpers
{
    /// <summary>
    /// Sends queries to the Twitter API.
    /// </summary>
    public interface IHttpClientWebHelper
    {
        Task<HttpResponseMessage> GetHttpResponse(ITwitterQuery twitterQuery);
    }

    /// <summary>
    /// Signs requests with an OAuth 1.0a HMAC-SHA1 Authorization header.
    /// </summary>
    internal static class OAuth
    {
        public static string Encode(string value)
        {
            return Uri.EscapeDataString(value);
        }

        public static void Sign(HttpRequestMessage request, ITwitterCredentials credentials, string extraName = null, string extraValue = null)
        {
            if (credentials == null)
            {
                return;
            }

            var oauth = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["oauth_consumer_key"] = credentials.ConsumerKey,
                ["oauth_nonce"] = Guid.NewGuid().ToString("N"),
                ["oauth_signature_method"] = "HMAC-SHA1",
                ["oauth_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["oauth_version"] = "1.0",
            };
            if (credentials.AccessToken != null)
            {
                oauth["oauth_token"] = credentials.AccessToken;
            }

            if (extraName != null)
            {
                oauth[extraName] = extraValue;
            }

            var parameters = request.RequestUri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('='))
                .Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty))
                .Concat(oauth)
                .Select(pair => Encode(pair.Key) + "=" + Encode(pair.Value))
                .OrderBy(pair => pair, StringComparer.Ordinal);
            string baseString = request.Method.Method + "&" + Encode(request.RequestUri.GetLeftPart(UriPartial.Path)) + "&" + Encode(string.Join("&", parameters));
            string key = Encode(credentials.ConsumerSecret) + "&" + Encode(credentials.AccessTokenSecret ?? string.Empty);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", string.Join(", ", oauth.Select(pair => Encode(pair.Key) + "=\"" + Encode(pair.Value) + "\"")));
        }
    }
}

namespace Tweetinvi.WebLogic
{
    /// <summary>
    /// HTTP handler that signs each request with the credentials of its Twitter query.
    /// </summary>
    public class TwitterClientHandler : HttpClientHandler
    {
        public ITwitterQuery TwitterQuery { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            OAuth.Sign(request, TwitterQuery.TwitterCredentials);
            return base.SendAsync(request, cancellationToken);
        }
    }
}

namespace Tweetinvi
{
    /// <summary>
    /// The query generators, query factory and web helper that TweetinviContainer resolves.
    /// </summary>
    internal sealed class TwitterServices : ITweetQueryGenerator, IUploadQueryGenerator, IUserQueryParameterGenerator, ITwitterQueryFactory, IHttpClientWebHelper
    {
        public static readonly TwitterServices Instance = new TwitterServices();

        /// <summary>
        /// Unlike Tweetinvi, which uses the fixed Twitter endpoints, this stub reads
        /// TWITTER_API_URL on every access, so each query can go to another server; any trailing
        /// slashes are cut to exactly one.
        /// </summary>
        public static string BaseUrl => (Environment.GetEnvironmentVariable("TWITTER_API_URL") ?? "https://api.twitter.com").TrimEnd('/') + "/";

        private static string UploadUrl => BaseUrl + "1.1/media/upload.json?command=";

        public string GetPublishTweetQuery(PublishTweetParameters parameters)
        {
            // When there are no media ids, this still appends an empty media_ids parameter, which
            // Tweetinvi leaves out.
            return BaseUrl + "1.1/statuses/update.json?status=" + OAuth.Encode(parameters.Text) + "&media_ids=" + string.Join(",", parameters.MediaIds);
        }

        public string GetChunkedUploadInitQuery(ChunkUploadInitParameters parameters)
        {
            return UploadUrl + "INIT&media_type=" + OAuth.Encode(parameters.MediaType) + "&total_bytes=" + parameters.TotalBinaryLength;
        }

        public string GetChunkedUploadAppendQuery(ChunkUploadAppendParameters parameters)
        {
            return UploadUrl + "APPEND&media_id=" + parameters.MediaId + "&segment_index=" + parameters.SegmentIndex;
        }

        public string GetChunkedUploadFinalizeQuery(long mediaId)
        {
            return UploadUrl + "FINALIZE&media_id=" + mediaId;
        }

        /// <summary>
        /// The parameters are ignored here, so custom query parameters never reach the URL, unlike
        /// Tweetinvi, which appends them.
        /// </summary>
        public string GetAuthenticatedUserQuery(CustomRequestParameters parameters)
        {
            return BaseUrl + "1.1/account/verify_credentials.json";
        }

        public ITwitterQuery Create(string queryURL, Models.HttpMethod httpMethod, ITwitterCredentials credentials)
        {
            return new TwitterQuery { QueryURL = queryURL, HttpMethod = httpMethod, TwitterCredentials = credentials };
        }

        public async Task<HttpResponseMessage> GetHttpResponse(ITwitterQuery twitterQuery)
        {
            using (var httpClient = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery }) { Timeout = twitterQuery.Timeout })
            {
                // Every method other than GET is sent as POST here, unlike Tweetinvi, which sends
                // the query's own method.
                var method = twitterQuery.HttpMethod == Models.HttpMethod.GET ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post;
                var request = new HttpRequestMessage(method, twitterQuery.QueryURL) { Content = twitterQuery.HttpContent };
                return await httpClient.SendAsync(request).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Resolves Tweetinvi's services by their interface.
    /// </summary>
    public static class TweetinviContainer
    {
        public static T Resolve<T>()
        {
            // One object implements all five service interfaces, so any other T throws
            // InvalidCastException here; Tweetinvi's container instead resolves the implementation
            // registered for each interface.
            return (T)(object)TwitterServices.Instance;
        }
    }
}
