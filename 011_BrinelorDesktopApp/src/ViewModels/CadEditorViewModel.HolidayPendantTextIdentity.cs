/*
 * Resolves the holiday pendant's engraved text into outlines, tracks its imported SVG pattern
 * sources, and turns its identity state into localized status and block messages. Text is shaped
 * with an installed font face when fonts are available; otherwise it falls back to outlines saved
 * with the document, reporting missing glyphs as problems. Results are cached under a key built
 * from text, font, font availability and a digest of the saved outlines, so changing any of these
 * reaches a fresh entry. Identity helpers decide whether migration is needed, and
 * ConfirmHolidayPendantIdentityAsync drives that confirmation for the applied edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Operations;
using TorviNia.HostContracts;
using TorviNia.Geometry.Templates.HolidayPendant;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Pairs an instance id with a token string; null means nothing is in flight, and
    /// HolidayPendantMigrationInFlight matches only when both parts agree.
    /// </summary>
    private (Guid, string)? _hpdMigrationInFlight;

    /// <summary>
    /// Copies the outlines into an ordinal dictionary so the caller's collection can change without
    /// affecting the stored one.
    /// </summary>
    private void SetHolidayPendantSavedOutlines(IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        _hpdSavedOutlines = outlines is null
            ? new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal)
            : new Dictionary<string, TemplateTextOutline>(outlines, StringComparer.Ordinal);
        // The digest hashes entries sorted by key as "key=hash(value)" joined with "|", e.g.
        // "main=h1|ref=h2", so insertion order does not matter; "-" marks no saved outlines.
        _hpdSavedDigest = _hpdSavedOutlines.Count == 0
            ? "-"
            : CadTemplateInstance.Hash(string.Join("|", _hpdSavedOutlines.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + CadTemplateInstance.Hash(p.Value))));
    }

    internal Task<HolidayPendantTextInput?> HolidayPendantTextForTestsAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateTextOutline>? saved = null)
    {
        // Without a saved set the current saved outlines and digest stay as they are.
        if (saved is not null)
            SetHolidayPendantSavedOutlines(saved);
        return HolidayPendantTextAsync(values, CancellationToken.None);
    }

    private void ClearHolidayPendantResources()
    {
        _hpdSavedOutlines = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        _hpdSavedDigest = "-";
        _hpdSvgSources.Clear();
        // The text cache is cleared under the same gate used by every cache read and write.
        lock (_hpdTextGate)
            _hpdTextCache.Clear();
    }

    private string? HolidayPendantSvgSourceFor(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // An SVG source is returned only when the pattern source is "svg", a resource resolves and
        // its source text has been loaded.
        if (HolidayPendantParameterResolver.PatternSource(values) == "svg" &&
            HolidayPendantParameterResolver.SvgResource(values) is { } resource &&
            _hpdSvgSources.TryGetValue(resource.Id, out var source))
            return source;
        return null;
    }

    /// <summary>
    /// Yields "id+" for a loaded source, "id!" for a resolved but unloaded one, and "-" otherwise,
    /// so loading the source changes the key.
    /// </summary>
    private string HolidayPendantSvgSourceKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HolidayPendantParameterResolver.PatternSource(values) == "svg" &&
        HolidayPendantParameterResolver.SvgResource(values) is { } resource
            ? resource.Id + (_hpdSvgSources.ContainsKey(resource.Id) ? "+" : "!") : "-";

    /// <summary>
    /// Non-SVG patterns or unresolved resources count as the same; otherwise the committed instance
    /// and this session must agree on whether the source is present (the == chain compares two
    /// booleans).
    /// </summary>
    private bool HolidayPendantSameResources(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CadPartSetTemplateInstance committed) =>
        HolidayPendantParameterResolver.PatternSource(values) != "svg" ||
        HolidayPendantParameterResolver.SvgResource(values) is not { } resource ||
        committed.PatternSources?.ContainsKey(resource.Id) == true == _hpdSvgSources.ContainsKey(resource.Id);

    /// <summary>
    /// U+001F separates the fields so adjacent values cannot run together, and "snap" versus "font"
    /// keeps fallback results apart from font-shaped ones.
    /// </summary>
    private string HolidayPendantTextKey(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        HolidayPendantParameterResolver.T(values, "tx.s") + "\u001F" +
        HolidayPendantParameterResolver.E(values, "tx.f") + "\u001F" +
        (HolidayPendantFontsUnavailable ? "snap" : "font") + "\u001F" + _hpdSavedDigest;

    private bool TryHolidayPendantTextCached(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        out HolidayPendantTextInput? text)
    {
        text = null;
        // Disabled text needs no work, so this reports a hit with a null result.
        if (!HolidayPendantParameterResolver.TextOn(values))
            return true;
        lock (_hpdTextGate)
            return _hpdTextCache.TryGetValue(HolidayPendantTextKey(values), out text);
    }

    private HolidayPendantInputs? HolidayPendantInputsCached(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Null here means the text still has to be computed by HolidayPendantTextAsync.
        return TryHolidayPendantTextCached(values, out var text)
            ? new HolidayPendantInputs(values, null, HolidayPendantSvgSourceFor(values), text) : null;
    }

    private async Task<HolidayPendantInputs> HolidayPendantInputsAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token) =>
        new(values, null, HolidayPendantSvgSourceFor(values), await HolidayPendantTextAsync(values, token));

    private async Task EnsureHolidayPendantTextAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        // Cancellation is rethrown only when this token asked for it; an InvalidOperationException
        // is reported rather than propagated.
        try { await HolidayPendantTextAsync(values, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (InvalidOperationException ex) { CadFailureDiagnostics.ReportTemplateFailure("HolidayPendant", ex); }
    }

    private async Task<HolidayPendantTextInput?> HolidayPendantTextAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token)
    {
        // Disabled text returns null without touching the cache.
        if (!HolidayPendantParameterResolver.TextOn(values))
            return null;
        var key = HolidayPendantTextKey(values);
        lock (_hpdTextGate)
            if (_hpdTextCache.TryGetValue(key, out var cached))
                return cached;
        var text = HolidayPendantParameterResolver.T(values, "tx.s");
        var font = HolidayPendantParameterResolver.E(values, "tx.f");
        var family = HolidayPendantTemplateDefinition.FontFamily(font);
        var runes = text.EnumerateRunes().ToList();
        // Text is counted in runes, not chars: 1 to 24 runes with no control characters; anything
        // else caches a null result.
        if (runes.Count == 0 || runes.Count > 24 ||
            text.Any(char.IsControl))
            return Text(null);
        // Reference classes are distinct and ordinally sorted, so reference outlines come out in a
        // stable order.
        var classes = runes.Select(HolidayPendantTemplateDefinition.ReferenceClass).Distinct().Order(StringComparer.Ordinal).ToList();
        var problems = new List<HolidayPendantGlyphProblem>();
        var face = HolidayPendantFontsUnavailable ? null : await HolidayPendantFaceAsync(font, token);
        if (face is not null)
        {
            // Whitespace is skipped; each other distinct rune the face does not cover becomes a
            // "missing" problem.
            foreach (var rune in runes.Where(r => !Rune.IsWhiteSpace(r)).Distinct())
                if (!DesktopTemplateFontService.Covers(face, rune.ToString()))
                    problems.Add(new(rune.ToString(), "missing",
                        HolidayPendantTemplateDefinition.ReferenceClass(rune)));
            if (problems.Count > 0)
                return Text(new(null, Array.Empty<TemplateTextOutline>(), problems, false, face.DisplayName));
            // Shapes the full text, then one reference text per class taken from that class's
            // slot.
            var main = await HolidayPendantShapeAsync(face, font, text, token);
            var references = new List<TemplateTextOutline>();
            foreach (var cls in classes)
                references.Add(await HolidayPendantShapeAsync(face, font,
                    HolidayPendantTemplateDefinition.ReferenceText(HolidayPendantTemplateDefinition.ReferenceSlot(cls)), token));
            return Text(new(main, references, Array.Empty<HolidayPendantGlyphProblem>(), false, face.DisplayName));
        }

        // Fallback display name: the first saved outline's family and face, or the template font
        // name when none are saved.
        var firstSaved = _hpdSavedOutlines.Values.FirstOrDefault();
        var saved = firstSaved is null ? HolidayPendantTemplateDefinition.FontName(font) : firstSaved.Font.Family + " " + firstSaved.Font.Face;
        // Saved outlines are reused only when the saved "main" has exactly this text and font
        // family; each class then needs a saved reference whose text and family match its slot.
        if (_hpdSavedOutlines.TryGetValue("main", out var savedMain) && savedMain.Text == text && savedMain.Font.Family == family)
        {
            var references = new List<TemplateTextOutline>();
            foreach (var cls in classes)
                if (_hpdSavedOutlines.TryGetValue(HolidayPendantTemplateDefinition.ReferenceSlot(cls), out var outline) &&
                    outline.Text == HolidayPendantTemplateDefinition.ReferenceText(HolidayPendantTemplateDefinition.ReferenceSlot(cls)) &&
                    outline.Font.Family == family) references.Add(outline);
                else problems.Add(new(runes.First(r => HolidayPendantTemplateDefinition.ReferenceClass(r) == cls).ToString(),
                    "noref", cls));
            return Text(problems.Count > 0
                ? new(null, Array.Empty<TemplateTextOutline>(), problems, true, saved)
                : new(savedMain, references, Array.Empty<HolidayPendantGlyphProblem>(), true, saved));
        }

        // Runes already present in a saved main text of the same family count as known; the rest
        // become "nofont" problems.
        var known = savedMain is not null && savedMain.Font.Family == family
            ? savedMain.Text.EnumerateRunes().ToHashSet() : new HashSet<Rune>();
        var missing = runes.Where(r => !known.Contains(r)).Distinct().ToList();
        // When every rune is known but the text still differs, e.g. saved "BA" and current "AB",
        // all non-whitespace runes are reported instead.
        if (missing.Count == 0)
            missing = runes.Where(r => !Rune.IsWhiteSpace(r)).Distinct().ToList();
        problems.AddRange(missing.Select(r => new HolidayPendantGlyphProblem(
            r.ToString(), "nofont", HolidayPendantTemplateDefinition.ReferenceClass(r))));
        return Text(new(null, Array.Empty<TemplateTextOutline>(), problems, true, saved));

        // Stores every result, null included, under the key computed before any await.
        HolidayPendantTextInput? Text(HolidayPendantTextInput? value)
        {
            lock (_hpdTextGate)
            {
                // Once the cache holds more than 256 entries it is emptied before the next insert.
                if (_hpdTextCache.Count > 256)
                    _hpdTextCache.Clear();
                _hpdTextCache[key] = value!;
            }
            return value;
        }
    }

    private async Task<TemplateTextOutline?> HolidayPendantShapeAsync(
        DesktopTemplateFontFace face, string font, string text, CancellationToken token)
    {
        // Outlines are cached by font and text, separately from the text cache; the lock is not
        // held across the shaping await, so concurrent calls may shape the same text and the last
        // write wins.
        lock (_hpdTextGate)
            if (_hpdOutlineCache.TryGetValue((font, text), out var cached))
                return cached;
        var outline = await _nameplateFonts.ShapeRunesAsync(face, text, 24, token);
        lock (_hpdTextGate)
        {
            if (_hpdOutlineCache.Count > 256)
                _hpdOutlineCache.Clear();
            _hpdOutlineCache[(font, text)] = outline;
        }
        return outline;
    }

    private async Task<DesktopTemplateFontFace?> HolidayPendantFaceAsync(string font, CancellationToken token)
    {
        // "serif" looks for style index -2 and any other font for -1, within the family mapped
        // from the font; no match yields null, which sends the caller to the saved-outline path.
        var index = font == "serif" ? -2 : -1;
        return (await _nameplateFonts.GetCatalogAsync(token)).FirstOrDefault(f =>
            f.StyleIndex == index && f.Family == HolidayPendantTemplateDefinition.FontFamily(font));
    }

    /// <summary>
    /// True only when both the instance id and the token match the pair recorded in flight.
    /// </summary>
    private bool HolidayPendantMigrationInFlight(Guid instance, string token) =>
        _hpdMigrationInFlight is (var i, var t) && i == instance && t == token;

    /// <summary>
    /// Other templates report a "normal" state carrying their generator version as the rule.
    /// </summary>
    internal HolidayPendantIdentityState HolidayPendantIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId == "decor.holiday-pendant"
            ? HolidayPendantGenerator.Identity(instance)
            : new HolidayPendantIdentityState("normal", instance.GeneratorVersion,
                "", false, new Dictionary<string, string>(), null, null);

    /// <summary>
    /// &amp;&amp; binds tighter than ||: "pending" or "unknown" always migrates, "invalid" only
    /// under a rule other than the current one.
    /// </summary>
    internal static bool HolidayPendantNeedsMigration(HolidayPendantIdentityState state) =>
        state.State == "pending" ||
        state.State == "unknown" ||
        state.State == "invalid" &&
        state.Rule != HolidayPendantGeometryRules.Current;

    /// <summary>
    /// Any unrecognized state uses the "normal" text key.
    /// </summary>
    internal static string HolidayPendantIdentityStateName(HolidayPendantIdentityState state) =>
        UiTexts[
            "HolidayPendant.Identity.State." + state.State switch
            {
                "pending" => "pending",
                "unknown" => "unknown",
                "invalid" => "invalid",
                _ => "normal"
            }];

    /// <summary>
    /// A rule of zero or less reads as missing; positive rules are named as unknown or known.
    /// </summary>
    private static string HolidayPendantRuleName(int rule) =>
        rule <= 0 ? UiTexts["HolidayPendant.Identity.RuleMissing"]
        : !HolidayPendantGeometryRules.IsKnown(rule)
            ? UiTexts.Format("HolidayPendant.Identity.RuleUnknown", rule)
            : UiTexts.Format("HolidayPendant.Identity.Rule", rule);

    internal static string HolidayPendantIdentityReason(HolidayPendantIdentityState state)
    {
        // Three reasons take format arguments; an empty reason gives empty text, and any other
        // reason is looked up by its own key.
        var main = state.Reason switch
        {
            "id.why.pending" =>
                UiTexts.Format("HolidayPendant.Arg.id.why.pending", state.Rule, HolidayPendantGeometryRules.Current),
            "id.why.unknownRule" =>
                UiTexts.Format("HolidayPendant.Arg.id.why.unknownRule", state.Rule),
            "id.why.resource" =>
                UiTexts.Format("HolidayPendant.Arg.id.why.resource", state.Detail ?? ""),
            "" => "",
            _ => UiTexts["HolidayPendant.Arg." + state.Reason]
        };
        // An "unknown" state whose structure is also invalid appends the invalid clause after the
        // separator.
        return state.State == "unknown" && state.StructureInvalid
            ? main + UiTexts["HolidayPendant.Arg.ClauseSeparator"] +
              UiTexts["HolidayPendant.Arg.id.why.invalid"]
            : main;
    }

    internal static string HolidayPendantIdentityText(HolidayPendantIdentityState state)
    {
        // A ready state shows only its rule name.
        if (state.Ready)
            return UiTexts.Format("HolidayPendant.Identity.NormalValue", HolidayPendantRuleName(state.Rule));
        var text = UiTexts.Format(
            state.State == "invalid"
                ? "HolidayPendant.Identity.InvalidValue" : "HolidayPendant.Identity.BlockedValue",
            HolidayPendantIdentityStateName(state), HolidayPendantIdentityReason(state),
            HolidayPendantRuleName(state.Rule), HolidayPendantRuleName(HolidayPendantGeometryRules.Current));
        // Pending states add the preview clause.
        return state.State == "pending"
            ? text + UiTexts["HolidayPendant.Arg.ClauseSeparator"] + UiTexts["HolidayPendant.Arg.id.preview"]
            : text;
    }

    internal string? HolidayPendantSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.holiday-pendant") return null;
        // The member check runs first, so an incomplete member set is reported even for non-SVG
        // patterns.
        if (CadDesignSession.HolidayPendantMemberProblem(_session.Document, instance) is not null)
            return CadTexts.Format("HolidayPendant.Resource.MemberMissing", instance.SuiteName);
        if (HolidayPendantParameterResolver.PatternSource(instance.Parameters) != "svg") return null;
        if (HolidayPendantParameterResolver.SvgResource(instance.Parameters) is not { } resource)
            return CadTexts.Format("HolidayPendant.Resource.NoImport", instance.SuiteName);
        // The message names the resource, or its id when the name is empty.
        return instance.PatternSources?.ContainsKey(resource.Id) == true
            ? null : CadTexts.Format("HolidayPendant.Resource.Missing", instance.SuiteName,
                resource.Name.Length > 0 ? resource.Name : resource.Id);
    }

    // The freeze is refused - with the block reason shown - for a missing SVG,
    // an incomplete member set, and for an instance whose identity is not ready.
    private string? HolidayPendantFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.holiday-pendant")
            return null;
        if (HolidayPendantSaveProblemText(instance) is { } resourceProblem)
            return resourceProblem;
        // Resource problems take precedence; identity is checked only after they pass.
        var identity = HolidayPendantIdentityOf(instance);
        return identity.Ready
            ? null
            : UiTexts.Format("HolidayPendant.Identity.FreezeBlocked", instance.SuiteName,
                HolidayPendantIdentityText(identity));
    }

    public async Task ConfirmHolidayPendantIdentityAsync()
    {
        // Acts only on an applied edit with a committed instance while the panel is open.
        if (_hpdEdit is not { IsApplied: true, Committed: { } instance } edit || _hpdPanel is null)
            return;
        if (!HolidayPendantNeedsMigration(HolidayPendantIdentityOf(instance)))
            return;
        if (edit.DraftErrors.Count > 0)
        {
            // Draft errors block confirmation; the first one is located instead.
            HolidayPendantLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // Unchanged inputs confirm the committed result directly; changed inputs need a built
        // candidate.
        if (HolidayPendantSameInput(HolidayPendantValues(), instance))
            await ConfirmHolidayPendantMigrationAsync("confirm", null, false);
        else
        {
            if (!edit.CanUseCurrentResult)
                await RebuildHolidayPendantAsync(null);
            // The rebuild awaits, so the edit may have been replaced; the pending candidate is
            // compared with the edit's candidate by reference before its input is confirmed.
            if (!ReferenceEquals(edit, _hpdEdit) || _hpdAwait is not (var candidate, _, _, var input) ||
                candidate != (object)edit.Candidate)
                return;
            await ConfirmHolidayPendantMigrationAsync("edit", input, false);
        }
    }
}
