/*
 * Uploads media to Twitter in chunks and publishes a tweet with that media, using Tweetinvi's
 * query generators to build each request URL and sending it with the authenticated user's
 * credentials. A caller first calls InitUpload to get a media id. It then calls
 * AppendBytesToUpload once per chunk with increasing segment indexes, then FinalizeUpload, and
 * finally PublishTweet with the same id to get the tweet's URL. Every call blocks on its
 * asynchronous response through .Result. An unexpected status code is reported as a false return,
 * a -1 or null out value, or an empty string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Tweetinvi;
using Tweetinvi.Core.Helpers;
using Tweetinvi.Core.QueryGenerators;
using Tweetinvi.Core.Web;
using Tweetinvi.Models;
using Tweetinvi.Parameters;
using Tweetinvi.WebLogic;

namespace Twitter
{
    static class TweetinviHelper
    {
        const string TweetUrl = "https://twitter.com/user/status/{0}";

        /// <summary>
        /// Holds the JSON body of the INIT response; only MediaId is read afterwards, and a missing
        /// field leaves the struct default of 0.
        /// </summary>
        struct InitUploadResponse
        {
            [JsonProperty("media_id")]
            public long MediaId
            { get; set; }

            [JsonProperty("media_id_string")]
            public string MediaIdString
            { get; set; }

            [JsonProperty("expires_after_secs")]
            public long ExpiresAfterSeconds
            { get; set; }
        }

        /// <summary>
        /// Resolved once from the Tweetinvi container and shared by every call, so all requests use
        /// the same generators and factory.
        /// </summary>
        static readonly ITweetQueryGenerator TweetQueryGenerator = TweetinviContainer.Resolve<ITweetQueryGenerator>();
        static readonly IUploadQueryGenerator UploadQueryGenerator = TweetinviContainer.Resolve<IUploadQueryGenerator>();
        static readonly IUserQueryParameterGenerator UserQueryParameterGenerator = TweetinviContainer.Resolve<IUserQueryParameterGenerator>();
        static readonly ITwitterQueryFactory QueryFactory = TweetinviContainer.Resolve<ITwitterQueryFactory>();
        static readonly IHttpClientWebHelper ClientHelper = TweetinviContainer.Resolve<IHttpClientWebHelper>();

        /// <summary>
        /// byteCount is the total size of all chunks to come, declared up front. The call succeeds
        /// only on 202 Accepted.
        /// </summary>
        public static bool InitUpload(string mediaType, int byteCount, out long mediaId)
        {
            var queryUrl = UploadQueryGenerator.GetChunkedUploadInitQuery(new ChunkUploadInitParameters { MediaType = mediaType, TotalBinaryLength = byteCount });
            var twitterQuery = QueryFactory.Create(queryUrl, Tweetinvi.Models.HttpMethod.POST, AuthenticationManager.UserCredentials);

            // The handler is given the query, which carries the user credentials; the HttpClient's
            // timeout is copied from the query.
            var httpClient = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery })
            {
                Timeout = twitterQuery.Timeout,
            };

            var httpResponse = httpClient
                .SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, twitterQuery.QueryURL))
                .Result;

            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Accepted)
            {
                // The body is read only after the 202 check, so a failed INIT never reaches
                // deserialization.
                var initResponse = JsonConvert.DeserializeObject<InitUploadResponse>(httpResponse.Content.ReadAsStringAsync().Result);
                mediaId = initResponse.MediaId;
                return true;
            }

            // -1 marks that no media id was issued; callers should check the return value rather
            // than the id.
            mediaId = -1;
            return false;
        }

        /// <summary>
        /// segmentIndex orders this chunk within the upload started by InitUpload. The call
        /// succeeds only on 204 No Content.
        /// </summary>
        public static bool AppendBytesToUpload(string mediaType, long mediaId, byte[] bytes, int segmentIndex)
        {
            // The parameters are used only to build the append URL; the bytes are sent in the
            // multipart body below.
            var parameters = new ChunkUploadAppendParameters(
                bytes, mediaType, TimeSpan.FromSeconds(5))
            {
                CustomRequestParameters = new CustomRequestParameters(),
                SegmentIndex = segmentIndex,
                MediaId = mediaId,

            };
            var queryUrl = UploadQueryGenerator.GetChunkedUploadAppendQuery(parameters);
            var twitterQuery = QueryFactory.Create(queryUrl, Tweetinvi.Models.HttpMethod.POST, AuthenticationManager.UserCredentials);

            var httpContent = new MultipartFormDataContent();
            var byteArrayContent = new ByteArrayContent(bytes);
            byteArrayContent.Headers.Add("Content-Type", "application/octet-stream");
            // The chunk goes in a multipart form field named "media", with file name "0" and an
            // octet-stream content type.
            httpContent.Add(byteArrayContent, "media", "0");
            twitterQuery.HttpContent = httpContent;

            // This method is the only one that sends through the shared web helper, because the
            // multipart body must travel with the query.
            var responseMessage = ClientHelper.GetHttpResponse(twitterQuery).Result;
            return responseMessage != null && responseMessage.StatusCode == HttpStatusCode.NoContent;
        }

        /// <summary>
        /// Completes the upload for mediaId after all chunks are appended; only 201 Created counts
        /// as success.
        /// </summary>
        public static bool FinalizeUpload(long mediaId)
        {
            var queryUrl = UploadQueryGenerator.GetChunkedUploadFinalizeQuery(mediaId);
            var twitterQuery = QueryFactory.Create(queryUrl, Tweetinvi.Models.HttpMethod.POST, AuthenticationManager.UserCredentials);

            var httpClient = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery })
            {
                Timeout = twitterQuery.Timeout,
            };

            var httpResponse = httpClient
                .SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, twitterQuery.QueryURL))
                .Result;

            return httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Created;
        }

        public static bool PublishTweet(string tweetText, long mediaId, out string tweetUrl)
        {
            // Exactly one media id is attached to the tweet.
            var parameters = new PublishTweetParameters(tweetText, new PublishTweetOptionalParameters
            {
                MediaIds = new List<long> { mediaId },
            });

            var queryUrl = TweetQueryGenerator.GetPublishTweetQuery(parameters);
            var twitterQuery = QueryFactory.Create(queryUrl, Tweetinvi.Models.HttpMethod.POST, AuthenticationManager.UserCredentials);

            var httpClient = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery })
            {
                Timeout = twitterQuery.Timeout,
            };

            var httpResponse = httpClient
                .SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Post, twitterQuery.QueryURL))
                .Result;

            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                // Parse the JSON response, extract the id_str element.
                var responseContent = httpResponse.Content.ReadAsStringAsync().Result;
                var responseJSON = JsonConvert.DeserializeObject<JObject>(responseContent);
                var idStr = responseJSON.Value<string>("id_str");

                // A 200 response without an id_str still fails, leaving tweetUrl null.
                if (!string.IsNullOrEmpty(idStr))
                {
                    tweetUrl = string.Format(TweetUrl, idStr);
                    return true;
                }
            }

            tweetUrl = null;
            return false;
        }

        /// <summary>
        /// Returns the screen_name field on 200 OK, null if that field is absent, and an empty
        /// string on any other status.
        /// </summary>
        public static string GetScreenName()
        {
            // Query authenticated user's screen name.

            var queryUrl = UserQueryParameterGenerator.GetAuthenticatedUserQuery(null);
            var twitterQuery = QueryFactory.Create(queryUrl, Tweetinvi.Models.HttpMethod.GET, AuthenticationManager.UserCredentials);

            var httpClient = new HttpClient(new TwitterClientHandler { TwitterQuery = twitterQuery })
            {
                Timeout = twitterQuery.Timeout,
            };

            var httpResponse = httpClient
                .SendAsync(new HttpRequestMessage(System.Net.Http.HttpMethod.Get, twitterQuery.QueryURL))
                .Result;

            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                var responseContent = httpResponse.Content.ReadAsStringAsync().Result;
                var responseJSON = JsonConvert.DeserializeObject<JObject>(responseContent);
                return responseJSON.Value<string>("screen_name");
            }

            return string.Empty;
        }
    }
}
