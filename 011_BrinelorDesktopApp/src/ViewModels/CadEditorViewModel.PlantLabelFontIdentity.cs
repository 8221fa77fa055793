/*
 * Builds the text input for the plant label template from its parameter values and an optional
 * local font face, shaping each required text slot into outlines and recording per-slot problems
 * such as uncovered characters. Two caches behind one lock hold results: one for the whole input
 * keyed by values and face, one for single outlines keyed by face and string. A font pick passes
 * through a request counter so only the latest pick can finish; it evaluates the old and new
 * models, asks for confirmation, and only then writes "tx.f". The static helpers turn a geometry
 * identity state into display text, decide whether migration is needed, and block freezing until
 * the identity is ready.
 */
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using AvaloniaEdit;
using AvaloniaEdit.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using PriraFen.Core;
using PriraFen.Modeling;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;
using System.Collections.Concurrent;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.IO.Compression;
using System.Xml.Serialization;
using Brinelor.Desktop.App;
using TorviNia.Importing;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Set while RefreshPlantLabelFontField pushes the current face into the picker, so
    /// PlantLabelFontSelected ignores the selection event that this assignment raises.
    /// </summary>
    private bool _pltUpdating;
    /// <summary>
    /// Holds a message factory rather than a string, so the font-replaced note is formatted from
    /// CadTexts when it is read.
    /// </summary>
    private Func<string>? _pltNote;
    /// <summary>
    /// Pending rebuild result; ConfirmPlantLabelIdentityAsync continues only when its Candidate is
    /// the same reference as the edit's current candidate.
    /// </summary>
    private (TorviNia.Core.Templates.CadPartSetTemplateInstance Candidate, CadDocument Result, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Values)? _pltAwait;
    /// <summary>
    /// Incremented on every accepted font pick; each async step compares its captured value with
    /// this field and stops when a newer pick has arrived.
    /// </summary>
    private long _pltFontRequest;
    /// <summary>
    /// Instance id and token of a migration being applied; PlantLabelMigrationInFlight requires
    /// both to match.
    /// </summary>
    private (Guid Instance, string Token)? _pltMigrationInFlight;

    /// <summary>按当前参数与字体求装置标签的文字输入；结果按文字与字体缓存。</summary>
    private async Task<(TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextInput Input, IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateTextOutline> Texts)> PlantLabelTextCoreAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> values, DesktopTemplateFontFace? face, CancellationToken token)
    {
        // The name is computed before the early return so that an input with no text slots still
        // carries a font name.
        var name = PlantLabelFontName(face);
        var required = PlantLabelParameterResolver.RequiredTextSlots(values);
        if (required.Count == 0)
            return (TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextInput.None with { FontName = name },
                new Dictionary<string, TorviNia.Core.Templates.TemplateTextOutline>());
        // The key covers both values and face, so a hit skips every shaping call; the lookup takes
        // _pltTextGate because PlantLabelShapeAsync uses the same lock for its own cache.
        var key = PlantLabelTextKey(values, face);
        lock (_pltTextGate)
            if (_pltTextCache.TryGetValue(key, out var hit))
                return hit;
        TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextInput input;
        // The saved font identity from "tx.f"; it is used only when no face is selected, to check
        // that a stored outline belongs to the same font.
        var fontKey = PlantLabelParameterResolver.T(values, "tx.f");
        var texts = new Dictionary<string, TorviNia.Core.Templates.TemplateTextOutline>(StringComparer.Ordinal);
        var problems = new Dictionary<string, TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextProblem>(StringComparer.Ordinal);
        // Becomes true once any slot reuses a stored outline; the input's last argument is true
        // only if that happened and no face is selected.
        var saved = false;
        foreach (var (slot, value) in required)
        {
            // Checked between slots so cancellation stops a long list early; cancellation during
            // shaping propagates because the catch filter excludes it.
            token.ThrowIfCancellationRequested();
            // Problems are never recorded for "ref.han" and "ref.lat": missing glyphs and shaping
            // failures are silent for them, and the slot is simply absent from texts.
            var reference = slot is "ref.han" or "ref.lat";
            if (face is not null)
            {
                if (!reference)
                {
                    // Collects distinct non-whitespace runes the face does not cover. Example: "A
                    // B A" with a face lacking "B" yields one entry for B, so the slot gets a
                    // "missing" problem and is not shaped.
                    var missing = value.EnumerateRunes()
                        .Where(r => !System.Text.Rune.IsWhiteSpace(r))
                        .Distinct()
                        .Where(r => !DesktopTemplateFontService.Covers(face, r.ToString()))
                        .Select(PlantLabelCodePoint).ToList();
                    if (missing.Count > 0)
                    {
                        problems[slot] = new TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextProblem("missing", missing);
                        continue;
                    }
                }
                try
                {
                    // 按字体与文字缓存外形，切换字体后再切回不必重新整形。
                    texts[slot] = await PlantLabelShapeAsync(face, value, token);
                }
                catch (TemplateFontException font) when (!token.IsCancellationRequested)
                {
                    // For a non-reference slot a shaping failure becomes a "shape" problem
                    // carrying the exception message, and the slot gets no outline.
                    if (!reference)
                        problems[slot] = new TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextProblem("shape", Array.Empty<string>(), font.Message);
                }
            }
            // 没选字体时：文字与字体键都与已保存外形一致 → 沿用已存外形。
            // 其余跳过重排：非参照文字记下已存外形中没有的字符；设计师可随时选一个字体来修复。
            else if (_pltSavedOutlines.TryGetValue(slot, out var old) && old.Text == value && old.Font.Key == fontKey)
            {
                texts[slot] = old;
                saved = true;
            }
            else if (!reference)
            {
                // Without a face and without a matching stored outline, only runes absent from
                // that slot's stored text are reported. Example: stored "AB", new "ABC" reports
                // only C; with nothing stored, every non-whitespace rune is listed.
                var known = _pltSavedOutlines.TryGetValue(slot, out var o) ? o.Text.EnumerateRunes().ToHashSet() : new HashSet<System.Text.Rune>();
                problems[slot] = new TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextProblem("font", value.EnumerateRunes()
                    .Where(r => !System.Text.Rune.IsWhiteSpace(r) && !known.Contains(r)).Distinct().Select(PlantLabelCodePoint).ToList());
            }
        }
        // Only the "tx.m" and "tx.s" problems are attached; a slot missing from texts becomes null
        // in the input.
        input = new TorviNia.Geometry.Templates.PlantLabel.PlantLabelTextInput(
            texts.GetValueOrDefault("tx.m"), texts.GetValueOrDefault("tx.s"), texts.GetValueOrDefault("ref.han"), texts.GetValueOrDefault("ref.lat"), name, saved && face is null)
        { MainProblem = problems.GetValueOrDefault("tx.m"), SubProblem = problems.GetValueOrDefault("tx.s") };
        var result = (input, texts);
        lock (_pltTextGate)
        {
            // 预览文字可以连续改变；只保留有限候选，避免缓存字典让内存线性涨。
            if (_pltTextCache.Count > SplitCollarFrozenScopeLimit)
                _pltTextCache.Clear();
            _pltTextCache[key] = result;
        }
        return result;
    }

    /// <summary>
    /// Formats a rune as the quoted character plus its code point in uppercase hex with at least
    /// four digits, so "é" gives U+00E9 and a rune above U+FFFF prints five or six digits.
    /// </summary>
    private static string PlantLabelCodePoint(System.Text.Rune rune)
        => $"“{rune}”（U+{rune.Value.ToString("X4", CultureInfo.InvariantCulture)}）";

    /// <summary>按当前本机字体 + 当前文字取矢量外形；缓存命中即直接返回已经雕刻好的轮廓，只有没缓存时才雕刻。
    /// 这样切换“本机字体”时文字几何随选定字体重排。</summary>
    private async Task<TorviNia.Core.Templates.TemplateTextOutline> PlantLabelShapeAsync(
        DesktopTemplateFontFace face, string text, CancellationToken token)
    {
        // The lock is released across the await, so concurrent misses for the same face and text
        // each shape, and the last store wins.
        lock (_pltTextGate)
            if (_pltOutlineCache.TryGetValue((face, text), out var hit))
                return hit;
        var shaped = await _nameplateFonts.ShapeAsync(face, text, 32, token);
        lock (_pltTextGate)
            _pltOutlineCache[(face, text)] = shaped;
        return shaped;
    }

    /// <summary>选定字体的显示名；未选字体时用已保存外形的字体名。</summary>
    private string PlantLabelFontName(DesktopTemplateFontFace? face)
    {
        if (face is not null)
            return face.DisplayName;
        // Without a face the name comes from whichever stored outline Values yields first; with no
        // stored outlines a generic unknown-font text is returned.
        var saved = _pltSavedOutlines.Values.FirstOrDefault();
        return saved is not null
            ? CadTexts.Format("PlantLabel.Host.FontUnavailableName", saved.Font.Family + " " + saved.Font.Face)
            : CadTexts["PlantLabel.Host.FontUnknown"];
    }

    /// <summary>把本机字体的缺字状态刷新到界面（可用字体列表 + 命令预检）。</summary>
    private void RefreshPlantLabelFontField(TemplateSettingsViewModel vm)
    {
        var field = vm.Fields["tx.f"];
            // The flag is reset in finally so that an exception from the picker does not leave
            // later user picks ignored.
            _pltUpdating = true;
            try { field.SelectedFont = _pltFace; } finally { _pltUpdating = false; }
            // With no face the summary depends on whether any text is present; with a face it is
            // the face's display name.
            var values = PlantLabelValues(); field.SetFontSummary(_pltFace is null
                ? DesktopDisplayMessage.Resource(PlantLabelParameterResolver.AnyText(values) ? "PlantLabel.Host.FontMissingSummary" : "PlantLabel.Host.FontMissingDormant")
                : DesktopDisplayMessage.Raw(_pltFace.DisplayName));
            field.RefreshResources();
            // Previews the main text only while the main line is on, otherwise an empty string;
            // the call is not awaited, so this method returns before the preview is drawn.
            RefreshFontPreviewAsync(field, _pltFace,
                PlantLabelParameterResolver.MainOn(values) ? PlantLabelParameterResolver.T(values, "tx.m") : "");
    }

    /// <summary>令旧请求失效后解释字体改动后果。</summary>
    private void PlantLabelFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        // Ignores events raised by the method's own refresh, events arriving when no panel or edit
        // is open, and picks equal to the current face.
        if (_pltUpdating || _pltPanel is not { } vm || _pltEdit is null || face == _pltFace)
            return;
        // Incrementing before the call makes any still-pending confirmation stale; the running
        // task is kept in _pltFontTask.
        var request = ++_pltFontRequest;
        _pltFontTask = ConfirmPlantLabelFontAsync(vm, face, request);
    }

    /// <summary>切换本机字体可能让设计师没预料到要重写全部装置文字。先证明新旧解释，再要求确认；拒绝是常规流程，显式恢复选择器。
    /// 新旧模型的求解放在线程池上。</summary>
    private async Task ConfirmPlantLabelFontAsync(
        TemplateSettingsViewModel vm, DesktopTemplateFontFace face, long request)
    {
        try
        {
            // Every await that follows is paired with a check that the panel is still open and
            // this request is still the latest.
            var key = await _nameplateFonts.IdentityKeyAsync(face);
            if (_pltPanel is null || request != _pltFontRequest)
                return;
            // A null key means the font cannot be identified: the picker is reset to the current
            // face and a status is shown without changing any value.
            if (key is null)
            {
                RefreshPlantLabelFontField(vm);
                vm.SetLocalizedStatus(() => CadTexts["PlantLabel.Host.FontUnreadable"]);
                return;
            }
            var before = PlantLabelValues();
            // The draft is the current values with only "tx.f" replaced, used to evaluate the new
            // font without committing it.
            var draft = PlantLabelParameterResolver.Apply(before,
                new Dictionary<string, TemplateParameterValue> { ["tx.f"] = new TorviNia.Core.Templates.TemplateTextValue(key) });
            var proceed = true;
            // When no text is present there is nothing to reflow, so no dialog is shown and the
            // font is applied directly.
            if (PlantLabelParameterResolver.AnyText(before))
            {
                // Run with CancellationToken.None and go through the text cache; staleness is
                // handled by the request check that follows instead of cancellation.
                var oldText = await PlantLabelTextCoreAsync(before, _pltFace, CancellationToken.None);
                var newText = await PlantLabelTextCoreAsync(draft, face, CancellationToken.None);
                if (_pltPanel is null || request != _pltFontRequest)
                    return;
                // Both evaluations run in one thread-pool task and return together as a tuple.
                var (oldModel, newModel) = await Task.Run(() => (
                    TorviNia.Geometry.Templates.PlantLabel.PlantLabelEvaluator.EvaluateCached(before, oldText.Input, default),
                    TorviNia.Geometry.Templates.PlantLabel.PlantLabelEvaluator.EvaluateCached(draft, newText.Input, default)));
                if (_pltPanel is null || request != _pltFontRequest)
                    return;
                // Only the first two issues of the new model are shown, joined by the clause
                // separator, when it is not valid.
                var issues = newModel.Issues.Take(2).ToArray();
                var lines = new List<DeskPlateLine>
                {
                    new(CadTexts["PlantLabel.FontChange.Font"], CadTexts.Format("PlantLabel.FontChange.FontValue", PlantLabelFontName(_pltFace), face.DisplayName), "Design.PlantLabel.FontChange.Font"),
                    new(CadTexts["PlantLabel.FontChange.Height"], CadTexts.Format("PlantLabel.FontChange.HeightValue", PlantLabelTextHeight(oldModel), PlantLabelTextHeight(newModel)), "Design.PlantLabel.FontChange.Height"),
                    new(CadTexts["PlantLabel.FontChange.Result"], newModel.IsValid ? CadTexts["PlantLabel.FontChange.ResultValid"] : CadTexts.Format("PlantLabel.FontChange.ResultDraft", string.Join(CadTexts["PlantLabel.Arg.ClauseSeparator"], issues.Select(i => PlantLabelIssueHead(i.Code, i.Message)))), "Design.PlantLabel.FontChange.Result"),
                    new(CadTexts["PlantLabel.FontChange.Effect"], CadTexts[PlantLabelParameterResolver.IsInsert(before) ? "PlantLabel.FontChange.EffectInsert" : "PlantLabel.FontChange.EffectBody"], "Design.PlantLabel.FontChange.Effect"),
                };
                // Only the answer "confirm" proceeds; any other result, including closing the
                // dialog, counts as refusal.
                proceed = await AskPlantLabelAsync(
                    CadTexts["PlantLabel.FontChange.Title"], CadTexts.Format("PlantLabel.FontChange.Body", _pltName), "confirm", CadTexts["PlantLabel.FontChange.Confirm"], [], lines) == "confirm";
                if (_pltPanel is null || request != _pltFontRequest)
                    return;
            }
            if (!proceed)
            {
                // Yielding moves the picker reset to a later continuation, after the current
                // selection handling has returned.
                await Task.Yield();
                if (_pltPanel is not null && request == _pltFontRequest)
                    RefreshPlantLabelFontField(vm);
                return;
            }
            // The key is non-null here because a null key returned earlier; PlantLabelStepChanged
            // receives the values from before the change for comparison.
            _pltFace = face;
            RememberTemplateFont(face);
            SetPlantLabelValues(new Dictionary<string, TemplateParameterValue> { ["tx.f"] = new TorviNia.Core.Templates.TemplateTextValue(key!) });
            RefreshPlantLabelFontField(vm);
            _pltNote = () => CadTexts.Format("PlantLabel.Host.FontReplaced", face.DisplayName);
            PlantLabelStepChanged("tx.f", before);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are handled, and the failure is shown only if this
            // request is still current; other exceptions surface through _pltFontTask.
            if (_pltPanel is not null && request == _pltFontRequest)
            {
                RefreshPlantLabelFontField(vm);
                vm.SetFailureStatus(ex);
            }
        }
    }

    /// <summary>
    /// False when no migration is recorded; true only when both the instance id and token equal the
    /// recorded ones.
    /// </summary>
    private bool PlantLabelMigrationInFlight(Guid instance, string token)
        => _pltMigrationInFlight is { } flight && flight.Instance == instance && flight.Token == token;

    /// <summary>装置标签模板的几何身份；其它模板一律视为正常。</summary>
    internal TorviNia.Core.Templates.PlantLabelIdentityState PlantLabelIdentityOf(
        TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
        => instance.TemplateId == "garden.plant-label"
            ? TorviNia.Geometry.Templates.PlantLabel.PlantLabelGenerator.Identity(instance)
            : new TorviNia.Core.Templates.PlantLabelIdentityState("normal", instance.GeneratorVersion, "", false,
                new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>());

    /// <summary>待定、未知，或按旧规则失效的装置需要迁移。</summary>
    internal static bool PlantLabelNeedsMigration(TorviNia.Core.Templates.PlantLabelIdentityState state)
        => state.State is "pending" or "unknown"
           || (state.State == "invalid" && state.Rule != TorviNia.Core.Templates.PlantLabelGeometryRules.Current);

    /// <summary>身份状态的名称，供命令目录、状态行与图集计数共用。</summary>
    internal static string PlantLabelIdentityStateName(TorviNia.Core.Templates.PlantLabelIdentityState state)
        => UiTexts["PlantLabel.Identity.State." + state.State switch
        {
            "pending" => "pending",
            "unknown" => "unknown",
            "invalid" => "invalid",
            _ => "normal",
        }];

    /// <summary>
    /// Zero or negative gives the missing-rule text; a positive rule is shown as known or unknown
    /// depending on PlantLabelGeometryRules.IsKnown.
    /// </summary>
    private static string PlantLabelRuleName(int rule)
        => rule <= 0 ? UiTexts["PlantLabel.Identity.RuleMissing"]
            : TorviNia.Core.Templates.PlantLabelGeometryRules.IsKnown(rule)
                ? UiTexts.Format("PlantLabel.Identity.Rule", rule) : UiTexts.Format("PlantLabel.Identity.RuleUnknown", rule);

    internal static string PlantLabelIdentityReason(TorviNia.Core.Templates.PlantLabelIdentityState state)
    {
        // The pending and unknown-rule reasons are formatted with rule numbers, an empty reason
        // gives an empty string, and any other reason becomes a lookup of "PlantLabel.Arg." plus
        // the reason.
        var cause = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format("PlantLabel.Arg.id.why.pending", state.Rule, TorviNia.Core.Templates.PlantLabelGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format("PlantLabel.Arg.id.why.unknownRule", state.Rule),
            "" => "",
            _ => UiTexts["PlantLabel.Arg." + state.Reason],
        };
        // An unknown state whose structure is also invalid gets the invalid clause appended after
        // a separator.
        return state is { State: "unknown", StructureInvalid: true }
            ? cause + UiTexts["PlantLabel.Arg.ClauseSeparator"] + UiTexts["PlantLabel.Arg.id.why.invalid"]
            : cause;
    }

    internal static string PlantLabelIdentityText(TorviNia.Core.Templates.PlantLabelIdentityState state)
    {
        // A ready state shows only its rule; otherwise the invalid or blocked template shows
        // state, reason, the instance's rule and the current rule.
        if (state.Ready)
            return UiTexts.Format("PlantLabel.Identity.NormalValue", PlantLabelRuleName(state.Rule));
        var text = UiTexts.Format(state.State == "invalid" ? "PlantLabel.Identity.InvalidValue" : "PlantLabel.Identity.BlockedValue",
            PlantLabelIdentityStateName(state), PlantLabelIdentityReason(state),
            PlantLabelRuleName(state.Rule), PlantLabelRuleName(TorviNia.Core.Templates.PlantLabelGeometryRules.Current));
        // A pending state additionally gets the preview clause.
        return state.State == "pending" ? text + UiTexts["PlantLabel.Arg.ClauseSeparator"] + UiTexts["PlantLabel.Arg.id.preview"] : text;
    }

    /// <summary>身份未就绪的装置不能进入模板冻结；非该模板不管。</summary>
    private string? PlantLabelFreezeBlock(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        // Other templates never block freezing; a plant label blocks unless its identity is Ready,
        // naming the suite in the message.
        if (instance.TemplateId != "garden.plant-label")
            return null;
        var state = PlantLabelIdentityOf(instance);
        return state.Ready ? null : UiTexts.Format("PlantLabel.Identity.FreezeBlocked", instance.SuiteName, PlantLabelIdentityText(state));
    }

    /// <summary>设计师确认迁移当前装置标签的几何身份。</summary>
    public async Task ConfirmPlantLabelIdentityAsync()
    {
        // Captured so that after the rebuild await the code can tell whether the edit was replaced
        // meanwhile.
        var edit = _pltEdit;
        // Requires an applied edit with a committed instance and an open panel; otherwise nothing
        // happens.
        if (edit is not { IsApplied: true, Committed: { } committed } || _pltPanel is null)
            return;
        if (!PlantLabelNeedsMigration(PlantLabelIdentityOf(committed)))
            return;
        // 草稿有错误时先定位到那条错误。
        if (edit.DraftErrors.Count > 0)
        {
            // Locates the first key the DraftErrors dictionary yields and stops without migrating.
            PlantLabelLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // 无未保存改动：按已保存输入确认一次即可，不再求解。
        if (PlantLabelSameInput(PlantLabelValues(), committed))
        {
            // Unchanged input is confirmed in "confirm" mode with no values, reusing the committed
            // geometry.
            await ConfirmPlantLabelMigrationAsync("confirm", null, false);
        }
        else
        {
        // 当前结果不可用时先重建。
        if (!edit.CanUseCurrentResult)
            await RebuildPlantLabelAsync(null, null);
        // Stops if the edit was replaced, no rebuild result is pending, or the pending candidate
        // is not this edit's; otherwise migrates in "edit" mode with the rebuilt values.
        if (!ReferenceEquals(edit, _pltEdit) || _pltAwait is not { } wait || !ReferenceEquals(edit.Candidate, wait.Candidate))
            return;
        // 以本次重建的输入迁移几何身份。
        await ConfirmPlantLabelMigrationAsync("edit", wait.Values, false);
        }
    }
}
