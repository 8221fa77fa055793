/*
 * Turns a StencilStatus into display text, and caches the glyph bundle for the stencil's text
 * lines. A status word prefers the status's own wording and otherwise looks up a resource key
 * built from the value. StencilStatusText, StencilStatusLine and StencilStatusDetail all build on
 * that word. StencilTextAsync builds a bundle under the key from StencilTextKey and stores it in
 * _stcTextCache, guarded by _stcTextGate. StencilTextCached later reads that cache without
 * building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

// Stencil status texts and the text-outline bundle cache, in the form of the emboss-tool
// siblings (CadEditorViewModel.EmbossToolArgumentText.cs); the glyph lines are shaped by the same HandStamp-based
// definitions, so EmbossToolLineGlyphsAsync serves both.
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A non-empty own word wins. Otherwise the key is "st." plus the value: a value of "on" gives
    /// "st.on", a missing value gives "st.unknown", and WordOf(key) is the fallback.
    /// </summary>
    internal static string StencilStatusWord(StencilStatus status, string key)
        => status.Word.TryGetValue(key, out var own) && own.Length > 0
            ? StencilArgumentText(own)
            : StencilResolve(StencilParameterResolver.ResourceKey("st." + status.Value.GetValueOrDefault(key, "unknown")), status.WordOf(key));

    internal static string StencilStatusText(StencilStatus status, string key)
    {
        var word = StencilStatusWord(status, key);
        // A missing value reads as null, which is neither "off" nor "unknown", so a non-empty
        // limit is still shown for it.
        var limited = status.Lim.TryGetValue(key, out var lim) && lim.Length > 0
            && status.Value.GetValueOrDefault(key) is not ("off" or "unknown");
        return limited ? UiTexts.Format("Design.Stencil.Status.Lim", word, StencilArgumentText(lim)) : word;
    }

    /// <summary>
    /// Keys the status lacks are skipped, so an empty status yields an empty string; each layer
    /// label falls back to the short LayerName.
    /// </summary>
    internal static string StencilStatusLine(StencilStatus status, IReadOnlyList<string>? keys = null)
        => string.Join(UiTexts["Design.Stencil.Arg.ReadingSeparator"],
            (keys ?? StencilParameterResolver.StatusLineLayers)
                .Where(k => status.Has(k))
                .Select(k => UiTexts.Format("Design.Stencil.Status.Item",
                    StencilResolve(StencilParameterResolver.ResourceKey("lay.short." + k), StencilParameterResolver.LayerName(k, true)),
                    StencilStatusWord(status, k))));

    internal static string StencilStatusDetail(StencilStatus status, string key)
    {
        // The reason is appended only when non-empty; otherwise the detail equals
        // StencilStatusText.
        var why = status.Why.TryGetValue(key, out var reason) && reason.Length > 0 ? StencilArgumentText(reason) : "";
        return why.Length > 0
            ? UiTexts.Format("Design.Stencil.Status.Why", StencilStatusText(status, key), why)
            : StencilStatusText(status, key);
    }

    // The key covers each line's font and text, font availability and the saved digest.
    private string StencilTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var lines = StencilTemplateDefinition.TextLines.Select(n => StencilParameterResolver.LineOn(values, n)
            ? StencilParameterResolver.LineFont(values, n) + ":" + StencilParameterResolver.LineText(values, n)
            : "-");
        return string.Join("|", lines) + "|" + (StencilFontsUnavailable ? "u" : "a") + "|" + _stcSavedDigest;
    }

    /// <summary>
    /// Lookup only: returns null when text is off or the bundle has not been built yet, and never
    /// starts a build.
    /// </summary>
    private StencilTextBundle? StencilTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!StencilParameterResolver.TextOn(values)) return null;
        var key = StencilTextKey(values);
        lock (_stcTextGate)
        {
            return _stcTextCache.TryGetValue(key, out var bundle) ? bundle : null;
        }
    }

    private async Task<StencilTextBundle?> StencilTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (!StencilParameterResolver.TextOn(values)) return null;
        var key = StencilTextKey(values);
        // The lock is released before the awaits, so two calls that miss the same key both build,
        // and the later store overwrites the earlier one.
        lock (_stcTextGate)
        {
            if (_stcTextCache.TryGetValue(key, out var cached)) return cached;
        }
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Indexed by line number; the bundle reads only entries 1 and 2.
        var lines = new HandStampTextGlyphs[3];
        // Lines that are off leave null at their index; the same outlines dictionary is passed to
        // every line's call and then into the bundle.
        foreach (var line in StencilTemplateDefinition.TextLines)
        {
            if (StencilParameterResolver.LineOn(values, line))
                lines[line] = await EmbossToolLineGlyphsAsync(line, StencilParameterResolver.LineText(values, line),
                    StencilParameterResolver.LineFont(values, line), outlines, token);
        }
        var bundle = new StencilTextBundle(lines[1], lines[2], outlines);
        lock (_stcTextGate)
        {
            // The cache is emptied wholesale rather than trimmed: with limit N it can reach N+1
            // entries, and the next store after that clears it and leaves one.
            if (_stcTextCache.Count > SplitCollarFrozenScopeLimit) _stcTextCache.Clear();
            _stcTextCache[key] = bundle;
        }
        return bundle;
    }

    // A switch field counts as switched when its value differs between the pre-edit and the new
    // values.
    private static bool StencilFieldSwitched(string field, IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
        => !Equals(before.GetValueOrDefault(field), values.GetValueOrDefault(field));
}
