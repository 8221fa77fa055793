namespace Brinelor.Desktop.Content;

/// <summary>
/// Pins the language a content request was started for. Each capture gets a token linked to the
/// caller's token and to the current language generation; a language change (Invalidate) cancels
/// every request captured before it.
/// </summary>
public sealed class DesktopContentLanguageSession
{
    private readonly object _gate = new();
    private CancellationTokenSource _generation = new();

    public DesktopContentLanguageRequest Capture(string languageCode, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(languageCode);
        lock (_gate)
        {
            return new DesktopContentLanguageRequest(languageCode,
                CancellationTokenSource.CreateLinkedTokenSource(_generation.Token, cancellationToken));
        }
    }

    /// <summary>Cancels the requests captured so far; later captures start a new generation.</summary>
    public void Invalidate()
    {
        CancellationTokenSource previous;
        lock (_gate)
        {
            previous = _generation;
            _generation = new CancellationTokenSource();
        }
        previous.Cancel();
        previous.Dispose();
    }
}

/// <summary>One captured content request: its language and the token that a language change or
/// the caller cancels. Dispose releases the link.</summary>
public sealed class DesktopContentLanguageRequest : IDisposable
{
    private readonly CancellationTokenSource _source;

    internal DesktopContentLanguageRequest(string languageCode, CancellationTokenSource source)
    {
        LanguageCode = languageCode;
        _source = source;
        CancellationToken = source.Token;
    }

    public string LanguageCode { get; }

    public CancellationToken CancellationToken { get; }

    public void Dispose() => _source.Dispose();
}
