/*
 * Checks, against the fixture's local API server, that a signed-in Publish uploads a file and
 * tweets it, that the screen name is fetched, and that Publish without a sign-in gives null. Each
 * test gets a new instance, so the constructor writes a fresh temp file. Dispose deletes the file
 * and signs out, so the static AuthenticationManager starts the next test signed out.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Twitter.Tests
{
    /// <summary>
    /// Sharing a file: the chunked upload and the tweet, and the user's screen name.
    /// </summary>
    [Collection(nameof(ApiCollection))]
    public sealed class ShareTests : IDisposable
    {
        private const string TweetUrlPrefix = "https://twitter.com/user/status/";

        private readonly ApiFixture _fixture;
        private readonly string _filePath = Path.GetTempFileName();
        /// <summary>
        /// 2 MiB plus 1000 bytes: with Publish's 1 MiB ChunkSize this makes three APPEND segments,
        /// indices 0 and 1 of 1048576 bytes and index 2 of 1000, so the short last chunk is
        /// exercised.
        /// </summary>
        private readonly byte[] _fileBytes = new byte[(2 * 1024 * 1024) + 1000];

        public ShareTests(ApiFixture fixture)
        {
            _fixture = fixture;
            // Seed 1 gives the same bytes on every run.
            new Random(1).NextBytes(_fileBytes);
            File.WriteAllBytes(_filePath, _fileBytes);
        }

        public void Dispose()
        {
            AuthenticationManager.ClearAuthentication();
            File.Delete(_filePath);
        }

        [Fact]
        public async Task PublishUploadsTheFileInChunksAndTweetsIt()
        {
            Assert.True(await AuthenticationManager.AuthenticateAsync("Host"));

            string tweetUrl = TwitterPlugin.Publish("Look at this & that", _filePath, "image/png");

            Assert.StartsWith(TweetUrlPrefix, tweetUrl);
            // The URL's tail is the tweet id the server keys its record by; the byte-for-byte
            // Media check shows the chunks were joined in order.
            Tweet tweet = _fixture.Server.Tweets[long.Parse(tweetUrl.Substring(TweetUrlPrefix.Length))];
            Assert.Equal("Look at this & that", tweet.Text);
            Assert.Equal(_fileBytes, tweet.Media);
        }

        [Fact]
        public async Task GetScreenNameGivesTheSignedInUser()
        {
            Assert.True(await AuthenticationManager.AuthenticateAsync("Host"));

            Assert.Equal(ApiFixture.ScreenName, TweetinviHelper.GetScreenName());
        }

        [Fact]
        public void PublishWhenNotSignedInGivesNull()
        {
            AuthenticationManager.ClearAuthentication();

            Assert.Null(TwitterPlugin.Publish("Not signed in", _filePath, "image/png"));
        }
    }
}
