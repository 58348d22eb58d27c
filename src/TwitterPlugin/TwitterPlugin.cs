using System;
using System.IO;
using Twitter.Dialogs;

namespace Twitter
{
    /// <summary>
    /// The plug-in's start, created by the host with its product display name: signs the user in and out, and shares a
    /// file on Twitter.
    /// </summary>
    public sealed class TwitterPlugin
    {
        /// <summary>
        /// The size of each chunk of a file's chunked upload.
        /// </summary>
        private const int ChunkSize = 1024 * 1024;

        private readonly string _productDisplayName;

        public TwitterPlugin(string productDisplayName)
        {
            _productDisplayName = productDisplayName;
        }

        /// <summary>
        /// Shows the account window, where the user signs in or out.
        /// </summary>
        public void ShowAccount()
        {
            new AccountWindow(false, _productDisplayName).ShowDialog();
        }

        /// <summary>
        /// Signs the user in if needed, lets them write the tweet, then tweets it with the file.
        /// </summary>
        /// <param name="filePath"> The file to share. </param>
        /// <param name="mediaType"> The file's media type, such as image/png. </param>
        /// <returns> The tweet's URL, or null when the user cancels or a step fails. </returns>
        public string Share(string filePath, string mediaType)
        {
            if (!AuthenticationManager.IsAuthenticated())
            {
                new AccountWindow(true, _productDisplayName).ShowDialog();
                if (!AuthenticationManager.IsAuthenticated())
                {
                    return null;
                }
            }

            TweetWindow tweetWindow = new TweetWindow();
            if (tweetWindow.ShowDialog() != true)
            {
                return null;
            }

            return Publish(tweetWindow.TweetText, filePath, mediaType);
        }

        /// <summary>
        /// Uploads the file in chunks and tweets it with the text.
        /// </summary>
        /// <returns> The tweet's URL, or null when a step fails. </returns>
        internal static string Publish(string tweetText, string filePath, string mediaType)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            if (!TweetinviHelper.InitUpload(mediaType, bytes.Length, out long mediaId))
            {
                return null;
            }

            for (int offset = 0, segmentIndex = 0; offset < bytes.Length; offset += ChunkSize, segmentIndex++)
            {
                byte[] chunk = new byte[Math.Min(ChunkSize, bytes.Length - offset)];
                Array.Copy(bytes, offset, chunk, 0, chunk.Length);
                if (!TweetinviHelper.AppendBytesToUpload(mediaType, mediaId, chunk, segmentIndex))
                {
                    return null;
                }
            }

            if (!TweetinviHelper.FinalizeUpload(mediaId) || !TweetinviHelper.PublishTweet(tweetText, mediaId, out string tweetUrl))
            {
                return null;
            }

            return tweetUrl;
        }
    }
}
