/*
 * Finds the hand stamp's text glyph bundle by a key built from the parameter values. The
 * synchronous lookup only reads the cache. The async path builds the enabled text lines when the
 * cache misses and stores the result under the same key. Every access to _hstTextCache happens
 * under _hstTextGate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

// The hand stamp's text glyphs, cached by HandStampTextKey (StencilText.cs form).
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Never builds anything. It returns null both when text is off and when no bundle has been
    /// stored yet for this key.
    /// </summary>
    private HandStampTextBundle? HandStampTextCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (!HandStampParameterResolver.TextOn(values)) return null;
        var key = HandStampTextKey(values);
        lock (_hstTextGate)
        {
            return _hstTextCache.TryGetValue(key, out var bundle) ? bundle : null;
        }
    }

    /// <summary>
    /// The lock is released before the awaits, since C# forbids await inside a lock. Two calls for
    /// the same key may therefore both build, and the later store replaces the earlier one.
    /// </summary>
    private async Task<HandStampTextBundle?> HandStampTextAsync(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        if (!HandStampParameterResolver.TextOn(values)) return null;
        var key = HandStampTextKey(values);
        lock (_hstTextGate)
        {
            if (_hstTextCache.TryGetValue(key, out var cached)) return cached;
        }
        // One ordinal outline dictionary is shared by every line's glyph call and then handed to
        // the bundle. A line that is switched off stays null in the bundle.
        var outlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        // Indexed by line number; the bundle reads only entries 1 and 2.
        var lines = new HandStampTextGlyphs[3];
        foreach (var line in HandStampTemplateDefinition.TextLines)
        {
            if (HandStampParameterResolver.LineOn(values, line))
                lines[line] = await EmbossToolLineGlyphsAsync(line, HandStampParameterResolver.LineText(values, line),
                    HandStampParameterResolver.LineFont(values, line), outlines, token);
        }
        var bundle = new HandStampTextBundle(lines[1], lines[2], outlines);
        lock (_hstTextGate)
        {
            // The cache is not trimmed entry by entry. Once it holds more than
            // SplitCollarFrozenScopeLimit entries, it is emptied completely, and this store leaves
            // it with one entry.
            if (_hstTextCache.Count > SplitCollarFrozenScopeLimit) _hstTextCache.Clear();
            _hstTextCache[key] = bundle;
        }
        return bundle;
    }
}
