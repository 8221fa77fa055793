/*
 * Decides whether a user's accepted consent records cover the legal documents they are required to
 * accept, and prepares those documents' HTML for display. Evaluate checks that the session has not
 * changed, validates each required document, and lists those still lacking a matching accepted
 * record. SnapshotMatches confirms that the documents shown to the user are still the current
 * ones. ConsentDocumentContent turns fetched HTML into plain text or typed blocks. ReadBlocks
 * first calls Read to reject placeholder pages.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PriraFen.Core.Compliance;

public sealed record ConsentContext(string UserId, string Environment, string Region, string Language, long Session);

public sealed record ConsentDocument(string Code, string Version, string Region, string Language, string Title, string Url, string EffectiveAt);

public sealed record ConsentRecord(string Code, string Version, string Region, string Language, bool AgeConfirmed);

public sealed record ConsentDecision(ConsentStatus Status, IReadOnlyList<ConsentDocument> Pending)
{
    public static ConsentDecision Evaluate(
        ConsentContext expected,
        ConsentContext actual,
        IReadOnlyList<string> required,
        IReadOnlyList<ConsentDocument> documents,
        IReadOnlyList<ConsentRecord> records,
        DateTimeOffset now)
    {
        // Record equality compares all five context fields, including Session, so any change in
        // region, language or session stops evaluation before documents are checked.
        if (expected != actual) return new ConsentDecision(ConsentStatus.SessionChanged, Array.Empty<ConsentDocument>());
        if (required.Count == 0 || string.IsNullOrWhiteSpace(expected.UserId)) return new ConsentDecision(ConsentStatus.Failed, Array.Empty<ConsentDocument>());
        var pending = new List<ConsentDocument>();
        foreach (var code in required)
        {
            var matching = documents.Where(d => d.Code == code).ToArray();
            // A code with zero or more than one document is ambiguous, so the whole decision fails
            // rather than picking one.
            if (matching.Length != 1) return new ConsentDecision(ConsentStatus.Failed, Array.Empty<ConsentDocument>());
            var document = matching[0];
            // Operator precedence makes the EffectiveAt clause apply only when a date is given: a
            // blank EffectiveAt skips the date check, while an unparsable or future date fails.
            if (string.IsNullOrWhiteSpace(document.Version) || (document.Region != expected.Region && document.Region != "global") ||
                document.Language != expected.Language || !Uri.TryCreate(document.Url, UriKind.Absolute, out var publishedUrl) ||
                publishedUrl.Scheme is not ("http" or "https") ||
                !string.IsNullOrWhiteSpace(document.EffectiveAt) && (!DateTimeOffset.TryParse(document.EffectiveAt, out var effectiveAt) || effectiveAt > now))
                return new ConsentDecision(ConsentStatus.Failed, Array.Empty<ConsentDocument>());
            // For example, a required "tos" document with version "2" and region "global" counts
            // as accepted by any record with code "tos", version "2" and AgeConfirmed true,
            // whatever the record's region.
            var accepted = records.Any(r => r.Code == code && r.Version == document.Version &&
                (document.Region == "global" || r.Region == document.Region || r.Region == expected.Region) &&
                r.AgeConfirmed);
            if (!accepted) pending.Add(document);
        }
        // PendingConsent carries the unaccepted documents in required-code order.
        return new ConsentDecision(pending.Count == 0 ? ConsentStatus.Satisfied : ConsentStatus.PendingConsent, pending);
    }

    /// <summary>
    /// This is true only if at least one document was shown, and each shown document's code appears
    /// exactly once in the current list with equal values in every field.
    /// </summary>
    public static bool SnapshotMatches(IReadOnlyList<ConsentDocument> shown, IReadOnlyList<ConsentDocument> current) =>
        shown.Count > 0 && shown.All(d => current.Count(candidate => candidate.Code == d.Code) == 1 && current.Contains(d));
}

public static class ConsentDocumentContent
{
    /// <summary>Extracts normalized legal text from an HTML body. Returns null when the body is too large,
    /// too short, or looks like a placeholder or another non-agreement response.</summary>
    public static string? Read(ConsentDocument document, string body)
    {
        // Oversized bodies are refused before any regex work. Each regex below also gets a
        // one-second timeout.
        if (body.Length > 1_000_000) return null;
        var timeout = TimeSpan.FromSeconds(1);
        var text = Regex.Replace(body, @"<(script|style)\b[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase, timeout);
        text = Regex.Replace(text, @"</?(p|div|br|h[1-6]|li)\b[^>]*>", "\n", RegexOptions.IgnoreCase, timeout);
        text = WebUtility.HtmlDecode(Regex.Replace(text, @"<[^>]+>", "", RegexOptions.None, timeout)).Trim();
        // Text shorter than 100 characters, or text containing any of a fixed list of placeholder
        // or error phrases, is treated as not being an agreement.
        if (text.Length < 100 || Regex.IsMatch(text, @"placeholder|coming soon|404 not found|sign in to continue|测试占位|待发布", RegexOptions.IgnoreCase, timeout))
            return null;
        return text;
    }

    /// <summary>True for documents from the active API environment's origin or any HTTPS URL without user info.</summary>
    public static bool IsAllowedSource(string documentUrl, string environment)
    {
        if (!Uri.TryCreate(documentUrl, UriKind.Absolute, out var url) || url.UserInfo.Length > 0) return false;
        // A URL on the same scheme and host:port as the environment passes even over plain http.
        if (Uri.TryCreate(environment, UriKind.Absolute, out var env) && url.Scheme == env.Scheme && url.Authority == env.Authority) return true;
        return url.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>Splits an agreement's HTML into paragraph, heading and list item blocks for presentation.
    /// Returns null when the body does not hold agreement text.</summary>
    public static IReadOnlyList<ConsentBlock>? ReadBlocks(ConsentDocument document, string body)
    {
        if (Read(document, body) is null) return null;
        var timeout = TimeSpan.FromSeconds(1);
        var cleaned = Regex.Replace(body, @"<(script|style|head)\b[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase, timeout);
        // Whitespace is collapsed only when the body has markup. Plain-text bodies keep their own
        // newlines as block breaks.
        if (Regex.IsMatch(cleaned, @"<[A-Za-z][^>]*>", RegexOptions.None, timeout))
            cleaned = Regex.Replace(cleaned, @"\s+", " ", RegexOptions.None, timeout);
        // Heading and list openers become a newline plus a control-character marker, so the split
        // loop can tag the following line.
        cleaned = Regex.Replace(cleaned, @"<h[1-6]\b[^>]*>", "\n\u0001H", RegexOptions.IgnoreCase, timeout);
        cleaned = Regex.Replace(cleaned, @"<li\b[^>]*>", "\n\u0001L", RegexOptions.IgnoreCase, timeout);
        // Adjacent table cells are joined on one line with a middle dot.
        cleaned = Regex.Replace(cleaned, @"</t[dh]>\s*<t[dh]\b[^>]*>", " · ", RegexOptions.IgnoreCase, timeout);
        cleaned = Regex.Replace(cleaned, @"</?(p|div|br|h[1-6]|li|ul|ol|tr|table|section|article)\b[^>]*>", "\n", RegexOptions.IgnoreCase, timeout);
        cleaned = WebUtility.HtmlDecode(Regex.Replace(cleaned, @"<[^>]+>", "", RegexOptions.None, timeout));
        var blocks = new List<ConsentBlock>();
        var kind = ConsentBlockKind.Paragraph;
        foreach (var value in cleaned.Split('\n'))
        {
            var trimmed = value;
            // The two-character marker is stripped before the kind is recorded.
            if (trimmed.StartsWith("\u0001H", StringComparison.Ordinal)) { kind = ConsentBlockKind.Heading; trimmed = trimmed[2..]; }
            else if (trimmed.StartsWith("\u0001L", StringComparison.Ordinal)) { kind = ConsentBlockKind.ListItem; trimmed = trimmed[2..]; }
            trimmed = Regex.Replace(trimmed, @"\s+", " ", RegexOptions.None, timeout).Trim();
            // Removes a single space between two characters from the CJK symbol, ideograph or
            // fullwidth ranges, where collapsing line breaks added a space.
            trimmed = Regex.Replace(trimmed, @"(?<=[\u3000-\u303f\u4e00-\u9fff\uff00-\uffef]) (?=[\u3000-\u303f\u4e00-\u9fff\uff00-\uffef])", "", RegexOptions.None, timeout);
            // Skipping an empty line does not reset the kind, so a marker on an empty line tags
            // the next non-empty one.
            if (trimmed.Length == 0) continue;
            blocks.Add(new ConsentBlock(kind, trimmed));
            kind = ConsentBlockKind.Paragraph;
        }
        return blocks;
    }
}

public sealed record ConsentBlock(ConsentBlockKind Kind, string Text);

public sealed class ConsentGatedLaunchCounter
{
    private readonly object sync = new();
    private bool recorded;
    /// <summary>
    /// Only the first allowed call per instance increments the stored count, which stops rising at
    /// 10. If read or save throws, recorded stays false and a later call retries.
    /// </summary>
    public void Record(bool allowed, Func<int> read, Action<int> save) { lock (sync) { if (!allowed || recorded) return; var current = read(); if (current < 10) save(current + 1); recorded = true; } }
}
