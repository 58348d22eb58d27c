// Stand-in for the Twitter API, on loopback. The sign-in page approves at once, as the user whose screen name the
// server is started with; the OAuth tokens, chunked media upload and tweets are kept in memory.
// Usage: dotnet run --project stubs/TwitterApi -- http://127.0.0.1:5000 screen_name
using System.Collections.Concurrent;

TwitterApiServer.Start(args[0], args[1]).App.WaitForShutdown();

/// <summary>
/// A tweet the server holds: its text and the bytes of its media.
/// </summary>
public sealed record Tweet(string Text, byte[] Media);

/// <summary>
/// The Twitter API stand-in: OAuth 1.0a sign-in, verify_credentials, chunked media upload and status update.
/// </summary>
public sealed class TwitterApiServer
{
    private readonly ConcurrentDictionary<string, string> _requestTokens = new();
    private readonly ConcurrentDictionary<string, string> _verifiers = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();
    private readonly ConcurrentDictionary<long, Upload> _uploads = new();
    private long _lastId;

    public WebApplication App { get; private set; }

    public string Url => App.Urls.First();

    public ConcurrentDictionary<long, Tweet> Tweets { get; } = new();

    public static TwitterApiServer Start(string url, string screenName)
    {
        var server = new TwitterApiServer();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = server.App = builder.Build();

        // No consumer key or signature is checked here, unlike Twitter, which rejects a badly
        // signed request; the callback is kept under the request token for the authorize redirect.
        app.MapPost("/oauth/request_token", (HttpRequest request) =>
        {
            string token = NewToken();
            server._requestTokens[token] = OAuthParameter(request, "oauth_callback");
            return Results.Text($"oauth_token={token}&oauth_token_secret={NewToken()}&oauth_callback_confirmed=true");
        });
        app.MapGet("/oauth/authorize", (string oauth_token) =>
            server._requestTokens.TryGetValue(oauth_token, out string callback)
                ? Results.Redirect($"{callback}?oauth_token={oauth_token}&oauth_verifier={server._verifiers.GetOrAdd(oauth_token, _ => NewToken())}")
                : Results.BadRequest());
        app.MapPost("/oauth/access_token", (HttpRequest request) =>
        {
            string token = OAuthParameter(request, "oauth_token");
            if (token == null || !server._verifiers.TryGetValue(token, out string verifier) || verifier != OAuthParameter(request, "oauth_verifier"))
            {
                return Results.Unauthorized();
            }

            string accessToken = NewToken();
            server._accessTokens[accessToken] = true;
            return Results.Text($"oauth_token={accessToken}&oauth_token_secret={NewToken()}&user_id=1&screen_name={screenName}");
        });

        var api = app.MapGroup("/1.1").AddEndpointFilter(async (context, next) =>
        {
            string token = OAuthParameter(context.HttpContext.Request, "oauth_token");
            // Any access token this server issued passes, whatever its signature or consumer key,
            // whereas Twitter verifies the OAuth signature of each call.
            return token != null && server._accessTokens.ContainsKey(token) ? await next(context) : Results.Unauthorized();
        });
        // Only screen_name is returned, unlike Twitter's full user object.
        api.MapGet("/account/verify_credentials.json", () => Results.Json(new { screen_name = screenName }));
        api.MapPost("/media/upload.json", server.UploadAsync);
        // Both parameters are required here, so a tweet without media_ids is refused, which
        // Twitter accepts.
        api.MapPost("/statuses/update.json", (string status, string media_ids) =>
        {
            var media = new List<byte>();
            foreach (string mediaId in media_ids.Split(','))
            {
                if (!server._uploads.TryGetValue(long.Parse(mediaId), out Upload upload) || upload.Bytes == null)
                {
                    return Results.BadRequest();
                }

                media.AddRange(upload.Bytes);
            }

            long id = Interlocked.Increment(ref server._lastId);
            server.Tweets[id] = new Tweet(status, media.ToArray());
            return Results.Json(new { id, id_str = id.ToString(), text = status });
        });

        app.StartAsync().Wait();
        return server;
    }

    private async Task<IResult> UploadAsync(HttpRequest request, string command, long? media_id, long? total_bytes, int? segment_index)
    {
        if (command == "INIT")
        {
            long id = Interlocked.Increment(ref _lastId);
            // A missing total_bytes becomes 0 instead of being refused as Twitter does.
            _uploads[id] = new Upload { TotalBytes = total_bytes ?? 0 };
            return Results.Json(new { media_id = id, media_id_string = id.ToString(), expires_after_secs = 86400 }, statusCode: 202);
        }

        if (media_id == null || !_uploads.TryGetValue(media_id.Value, out Upload upload))
        {
            return Results.BadRequest();
        }

        if (command == "APPEND" && segment_index != null && request.HasFormContentType)
        {
            IFormFile media = (await request.ReadFormAsync()).Files["media"];
            if (media == null)
            {
                return Results.BadRequest();
            }

            using var stream = new MemoryStream();
            await media.CopyToAsync(stream);
            upload.Segments[segment_index.Value] = stream.ToArray();
            return Results.NoContent();
        }

        if (command == "FINALIZE")
        {
            byte[] bytes = upload.Segments.OrderBy(segment => segment.Key).SelectMany(segment => segment.Value).ToArray();
            if (bytes.Length != upload.TotalBytes)
            {
                return Results.BadRequest();
            }

            upload.Bytes = bytes;
            return Results.Json(new { media_id, media_id_string = media_id.ToString(), size = bytes.Length }, statusCode: 201);
        }

        return Results.BadRequest();
    }

    private static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A parameter of the request's OAuth Authorization header, or null.
    /// </summary>
    private static string OAuthParameter(HttpRequest request, string name)
    {
        string header = request.Headers.Authorization.ToString();
        string prefix = name + "=\"";
        return header.Split(',', ' ').Where(part => part.StartsWith(prefix)).Select(part => Uri.UnescapeDataString(part[prefix.Length..].TrimEnd('"'))).FirstOrDefault();
    }

    /// <summary>
    /// A chunked upload: the segments received by index, and the joined bytes once finalized.
    /// </summary>
    private sealed class Upload
    {
        public long TotalBytes { get; init; }

        public ConcurrentDictionary<int, byte[]> Segments { get; } = new();

        public byte[] Bytes { get; set; }
    }
}
