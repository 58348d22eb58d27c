// Stand-in for TweetinviAPI (not served by NuGet here): the query parameters the plug-in sets.
using System;
using System.Collections.Generic;

namespace Tweetinvi.Parameters
{
    /// <summary>
    /// Parameters of a chunked upload's INIT command.
    /// </summary>
    public class ChunkUploadInitParameters
    {
        public string MediaType { get; set; }

        public int TotalBinaryLength { get; set; }
    }

    /// <summary>
    /// Parameters of a chunked upload's APPEND command; the bytes go in the query's content.
    /// </summary>
    public class ChunkUploadAppendParameters
    {
        public ChunkUploadAppendParameters(byte[] binary, string mediaType, TimeSpan? timeout)
        {
        }

        public long MediaId { get; set; }

        public int SegmentIndex { get; set; }

        public CustomRequestParameters CustomRequestParameters { get; set; }
    }

    /// <summary>
    /// Extra query parameters of a request.
    /// </summary>
    public class CustomRequestParameters
    {
    }

    /// <summary>
    /// Optional parameters of a tweet.
    /// </summary>
    public class PublishTweetOptionalParameters
    {
        public List<long> MediaIds { get; set; }
    }

    /// <summary>
    /// Parameters of a tweet: its text and optional parameters.
    /// </summary>
    public class PublishTweetParameters
    {
        public PublishTweetParameters(string text, PublishTweetOptionalParameters optionalParameters)
        {
            Text = text;
            MediaIds = optionalParameters?.MediaIds ?? new List<long>();
        }

        public string Text { get; }

        public List<long> MediaIds { get; }
    }
}
