/*
 * Serves files from registered cache folders over loopback HTTP. EnsureRunningAsync starts one
 * HttpListener on a free port plus a background ServeAsync loop, which hands each request to
 * RespondAsync. RespondAsync maps the URL through ResolveFile to a file and streams it.
 * RegisterCacheRoot and CreatePlaybackUri build the key-to-folder mapping and the URLs, and _port
 * means something only after EnsureRunningAsync has run. ResetAsync closes the listener, which
 * ends the loop, and clears the folders.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PriraFen.Core.Media;

/// <summary>
/// Serves cached guide videos to the player over HTTP on 127.0.0.1. Each cache key maps to one
/// folder; only files inside a registered folder are served.
/// </summary>
public sealed class LocalMediaServer
{
    /// <summary>
    /// Maps each cache key to an absolute folder path, compared ordinally; it is concurrent because
    /// listener threads read it while registration writes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _roots = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets only one start or reset run at a time, so two callers cannot both create a listener.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HttpListener? _listener;
    /// <summary>
    /// Port of the current listener, read by CreatePlaybackUri; a reset leaves its last value in
    /// place.
    /// </summary>
    private int _port;

    public async Task EnsureRunningAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A repeat call returns at once while the listener runs, so it can be made before
            // every playback.
            if (_listener is { IsListening: true })
            {
                return;
            }

            // A free loopback port is taken from the system, then handed to the listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _listener = listener;
            _port = port;
            // The loop is not awaited. It gets this listener, so closing that listener in
            // ResetAsync ends exactly this loop.
            _ = ServeAsync(listener);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Registering a key again replaces its folder. The path is made absolute so ResolveFile's
    /// prefix test compares absolute paths.
    /// </summary>
    public void RegisterCacheRoot(string cacheKey, string directory) =>
        _roots[cacheKey] = Path.GetFullPath(directory);

    /// <summary>
    /// The key is escaped as one segment and ResolveFile unescapes it. The relative path is
    /// inserted as given, minus leading slashes: key "a b" with "/hls/i.m3u8" gives
    /// "/a%20b/hls/i.m3u8".
    /// </summary>
    public Uri CreatePlaybackUri(string cacheKey, string relativePath) =>
        new($"http://127.0.0.1:{_port}/{Uri.EscapeDataString(cacheKey)}/{relativePath.TrimStart('/')}");

    /// <summary>
    /// Stops serving and forgets every folder; the next EnsureRunningAsync starts again.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _roots.Clear();
            // Closing the listener makes the pending GetContextAsync throw, which ServeAsync
            // catches and returns on.
            _listener?.Close();
            _listener = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // Each request is answered without awaiting, so a long file copy does not hold up the
            // next request.
            _ = RespondAsync(context);
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = ResolveFile(context.Request.Url?.AbsolutePath);
            // Unknown keys, missing files, paths outside the folder and any method other than GET
            // all get 404.
            if (path is null || !string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }

            response.ContentType = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".m3u8" => "application/vnd.apple.mpegurl",
                ".ts" => "video/mp2t",
                ".m4s" => "video/iso.segment",
                ".mp4" => "video/mp4",
                _ => "application/octet-stream"
            };
            // The content length is taken from the opened file before copying starts.
            await using var file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or UnauthorizedAccessException)
        {
        }
        finally
        {
            try
            {
                // Close sends the response, including a 404 set above; a client that has gone away
                // makes it throw, and that is ignored.
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// "/{cacheKey}/{relative path}" to a file inside that key's folder; paths that leave the folder
    /// resolve to nothing.
    /// </summary>
    private string? ResolveFile(string? requestPath)
    {
        // Splits at the first slash only: "/k/hls/a.ts" gives "k" and "hls/a.ts". A path with no
        // second segment yields one part and resolves to nothing.
        var parts = (requestPath ?? string.Empty).TrimStart('/').Split('/', 2);
        if (parts.Length != 2 || !_roots.TryGetValue(Uri.UnescapeDataString(parts[0]), out var root))
        {
            return null;
        }

        // The trailing separator keeps siblings out: root C:\c\g1 gives the prefix C:\c\g1\, so a
        // file under C:\c\g10 does not pass.
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Escapes are decoded before GetFullPath collapses "..", so "../x" lands outside the root
        // and fails the prefix test below.
        var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(parts[1])));
        return full.StartsWith(rootWithSeparator, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }
}
