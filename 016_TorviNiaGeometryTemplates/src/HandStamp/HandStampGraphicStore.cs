using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The graphic library: the bundled source bytes, their frozen derivation, and the import of the derived
/// text. The derived text is computed at most once per key and store; an import is cached per key and
/// read tolerance.
/// </summary>
/// <param name="fileBytes">One source's SOLE reading path; <see langword="null"/> for a missing source.</param>
public sealed class HandStampGraphicStore(Func<string, byte[]?> fileBytes)
{
    private readonly Func<string, byte[]?> _bytes = fileBytes ?? throw new ArgumentNullException(nameof(fileBytes));

    /// <summary>The manifest check every source passes before its bytes are read.</summary>
    private readonly CookieCutterAssetStore _f29 = new(fileBytes);

    /// <summary>
    /// Failures are cached too, so a missing or mismatched source keeps returning the same reason
    /// for this store's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string? Text, string? Sha, string Why)> _texts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(string Key, double Tolerance), CookieCutterAssetSvg?> _reads = new();

    private static readonly Lazy<HandStampGraphicStore> EmbeddedStore = new(static () => new(CookieCutterAssetStore.ReadEmbeddedBytes));
    /// <summary>The process-wide bundled store.</summary>
    public static HandStampGraphicStore Embedded => EmbeddedStore.Value;

    /// <summary>Read (and verify) one graphic at one tolerance — <see langword="null"/> geometry on ANY
    /// failure, with the diagnostic that says which. Never throws on a malformed INPUT.</summary>
    public HandStampGraphicRead Read(string key, double tolerance) {
        ArgumentNullException.ThrowIfNull(key);
        HandStampGraphicDefinition? def = HandStampGraphics.Find(key);
        if (def is null) { return Missing(key, null, tolerance, "unknownKey"); }
        (string? text, string? sha, string why) = _texts.GetOrAdd(key, _ => Derive(def));
        // The SHA-256 is only present for a derivedSha256 mismatch, where it shows the value
        // actually produced.
        if (text is null) { return Missing(key, def, tolerance, why, sha); }
        // the cache's key carries the read tolerance as well as the graphic key
        var svg = _reads.GetOrAdd((key, tolerance), k => CookieCutterAssets.ParseSvg(text, k.Tolerance));
        return svg.Fills.Count == 0 ? Missing(key, def, tolerance, "noFill", sha) : new(key, def, true, tolerance, svg, sha, []);
    }

    /// <summary>The derived SVG text a key ships; <see langword="null"/> for an unknown key or a failed
    /// derivation.</summary>
    public string? DerivedText(string key) =>
        HandStampGraphics.Find(key) is { } def
            ? _texts.GetOrAdd(key, _ => Derive(def)).Text
            : null;

    /// <summary>Manifest check, source bytes, source SHA-256 check, derivation, then the DERIVED text's
    /// SHA-256 check against the frozen expectation.</summary>
    private (string? Text, string? Sha, string Why) Derive(HandStampGraphicDefinition def) {
        // The manifest check runs before any bytes are read.
        CookieCutterAssetCheck check = _f29.Verify(def.SourcePath);
        if (!check.Ok) { return (null, null, "f29Manifest:" + check.Reason); }
        byte[]? bytes = null;
        try { bytes = _bytes(def.SourcePath); }
        catch (IOException ex) { return (null, null, "readFailed:" + ex.Message); }   // directory reads and I/O failures are ordinary missing-input diagnostics
        if (bytes is null) { return (null, null, "sourceMissing"); }
        string text = Encoding.UTF8.GetString(bytes);
        // The hash covers the raw bytes, not the decoded text, so a byte-order mark or a change of
        // encoding fails this check.
        string observedSource = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!string.Equals(observedSource, def.SourceSha256, StringComparison.Ordinal)) { return (null, null, "sourceSha256"); }

        string derived = HandStampGraphics.DeriveText(text, def.Derive, out string why);
        if (derived.Length == 0) { return (null, null, "derive:" + why); }
        // The hash covers the UTF-8 bytes of the whole derived text, including the header, the
        // "\n" line ends and the renumbered ids.
        string sha = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(derived)));
        if (!string.Equals(sha, def.DerivedSha256, StringComparison.Ordinal)) { return (null, sha, "derivedSha256"); }
        return (derived, sha, string.Empty);
    }

    private static HandStampGraphicRead Missing(string key, HandStampGraphicDefinition? def, double tolerance, string why, string? sha = null) =>
        new(key, def, false, tolerance, null, sha, [new HandStampDiagnostic("libMissing", HandStampDiagnosticLevel.Error, null)
            { Subject = key, Field = "i.lib", Detail = why }]);
}
