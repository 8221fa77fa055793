/*
 * Tracks one navigation from Begin to success, error or timeout, and keeps the URL a retry should
 * load. Begin resets the state. Redirect records the http or https URL being loaded and marks the
 * navigation as started. Complete and CompleteDocument finish the load only for a matching URL,
 * Expire fails it after the deadline, and Cancel drops it without an outcome. A finishing call
 * returns true only when it is the call that ended the load.
 */
namespace PriraFen.Core;

/// <summary>Correlates an asynchronous native navigation with its overall completion.</summary>
public sealed class WebLoadState
{
    string? currentUrl;
    DateTimeOffset deadline;
    bool navigationStarted;

    public bool IsLoading { get; private set; }
    public bool HasError { get; private set; }
    public string? RetryUrl { get; private set; }

    public void Begin(string url, DateTimeOffset now,
        TimeSpan timeout)
    {
        currentUrl = url;
        // Other schemes get no retry target, so a file: URL leaves RetryUrl null.
        RetryUrl = IsHttpUrl(url) ? url : null;
        navigationStarted = false;
        deadline = now + timeout;
        IsLoading = true;
        HasError = false;
    }

    public void Redirect(string url)
    {
        if (!IsLoading || !IsHttpUrl(url))
            return;
        currentUrl = url;
        RetryUrl = url;
        navigationStarted = true;
    }

    public bool Complete(string url, bool success)
    {
        // Only Redirect sets navigationStarted, so the load stays open until an http or https URL
        // has been recorded there. A completion for any other URL is ignored.
        if (!IsLoading || !navigationStarted
            || !SameUrl(currentUrl, url))
            return false;
        IsLoading = false;
        HasError = !success;
        return true;
    }

    /// <summary>Completes from one immutable JavaScript snapshot.</summary>
    public bool CompleteDocument(WebDocumentSnapshot? document,
        string? nativeCompletedUrl)
    {
        if (document is null)
            return false;
        // An error page finishes as a failure, but only when the native side reported which URL
        // completed.
        if (document.IsErrorDocument)
            return nativeCompletedUrl is not null
                && Complete(nativeCompletedUrl, false);
        // A complete HTML document may complete without the provider
        // reporting a top-level success.  Keep the same-URL check for
        // server-redirect continuation when a native URL is available.
        if (nativeCompletedUrl is not null
            && document.ReadyState == "complete"
            && document.Url is not null && IsHttpUrl(document.Url)
            && SameUrl(nativeCompletedUrl, document.Url))
            return Complete(document.Url, true);
        return document.IsUsable && Complete(document.Url, true);
    }

    public bool Expire(DateTimeOffset now)
    {
        if (!IsLoading || now < deadline)
            return false;
        IsLoading = false;
        HasError = true;
        return true;
    }

    public void Cancel()
    {
        // HasError and RetryUrl keep their previous values.
        IsLoading = false;
        currentUrl = null;
    }

    static bool IsHttpUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https";
    }

    static bool SameUrl(string? expected, string actual)
    {
        return expected == actual
            || (Uri.TryCreate(expected, UriKind.Absolute,
                    out var left)
                && Uri.TryCreate(actual, UriKind.Absolute, out var right)
                && left.AbsoluteUri == right.AbsoluteUri);
    }
}
