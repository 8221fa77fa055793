/*
 * Supports the lidded-box template editing session inside the CAD editor view model. It explains
 * why an item has no output and turns resolver argument text back into localized UI strings. It
 * keeps the open edit in step with the session document and decides whether selecting other items
 * may leave the session. It also bridges imported pattern sources into the parameter set and
 * supplies viewport dimension groups, targets and banners. Most methods read the shared
 * `_lidEdit`, `_lidPanel` and `_lidItemIds` (role to item id) state and return early when no edit
 * or panel is open.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;
using LiddedBox = TorviNia.Core.Templates.LiddedBoxTemplateDefinition;
using DoorSignImport = TorviNia.Core.Templates.DoorSignParameterResolver;
using LiddedParameterResolver = TorviNia.Core.Templates.LiddedBoxParameterResolver;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Last build failure, with an optional field to point at. The reason is a delegate, so its
    /// text is produced only when it is shown. It is consulted only while the edit state is
    /// Invalid.
    /// </summary>
    private (string? Field, Func<string> Reason, IReadOnlyList<string> Details)? _lidFailure;

    /// <summary>
    /// Returns null unless an edit and its panel are open, the edit cannot output, and the item is
    /// one of the instance's outputs or a mapped role item. The detail text is chosen in this
    /// order: nothing saved, then draft errors, then the stored failure, then building or not
    /// generated. `failed` is set only when a field can be pointed at.
    /// </summary>
    private TemplateOutputBlock? LiddedBoxOutputBlock(Guid itemId)
    {
        var edit = _lidEdit;
        if (edit == null || edit.CanOutput || _lidPanel == null) return null;
        var sets = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An item qualifies either as an output of the edited instance or through the role map, so
        // items whose instance is missing can still get a block.
        if ((sets == null || !sets.Outputs.Any(o => o.ItemId == itemId)) && !_lidItemIds.ContainsValue(itemId)) return null;
        var name = _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name ?? _lidName;
        string detail;
        var failed = false;
        var causes = edit.DraftErrors.ToArray();
        if (edit.Committed == null || sets == null) detail = CadTexts["LiddedBox.Host.OutputNoSaved"];
        else if (causes.Length != 0) { detail = TemplateDraftCauses(_lidPanel, causes); failed = causes[0].Key != null; }
        else if (edit.State == TemplateEditState.Invalid && _lidFailure is { } f) { detail = CadTexts.Format("Template.Host.OutputBlock.FailureFull", CadTexts.Format("Template.Host.OutputBlock.FieldCause", TemplateFieldPlace(_lidPanel, f.Field), TemplateTrimSentence(f.Reason()))); failed = f.Field != null; }
        else detail = CadTexts[edit.State == TemplateEditState.Building ? "Template.Host.OutputBlock.Building" : "Template.Host.OutputBlock.NotGenerated"];
        // The same detail string is passed for both text slots of the block.
        return TemplateOutputBlockFor(itemId, name, "LiddedBox", edit.Committed?.ResultVersion, detail, detail, failed);
    }

    /// <summary>
    /// Looks up a localized choice label and falls back to the definition's own name. Shapes use
    /// the storage-variant name as the fallback.
    /// </summary>
    internal static string LiddedBoxChoiceName(string field, string value)
    {
        var key = TemplateUiText.ChoiceKey("Design.LiddedBox", field, value);
        var fallback = field switch
        {
            "usage" => LiddedBox.UsageName(value),
            "shape" => LiddedBox.ShapeName(value, "storage"),
            "lid" => LiddedBox.LidName(value),
            _ => value
        };
        return TemplateUiText.Resolve(key, fallback);
    }

    /// <summary>
    /// Reverse lookup from a piece of resolver text to localized text, trying lids, shapes (both
    /// variants), usages, targets, two lid-reason codes and named fragments in that order. Text
    /// joined by the full-width semicolon is translated item by item. If any item fails, the whole
    /// piece yields null, so "A；B" with B unknown returns null rather than a partial translation.
    /// </summary>
    internal static string? LiddedBoxArgument(string piece)
    {
        foreach (var lid in LiddedBox.Lids)
            if (LiddedBox.LidName(lid) == piece) return LiddedBoxChoiceName("lid", lid);
        foreach (var shape in LiddedBox.Shapes)
        {
            if (LiddedBox.ShapeName(shape, "storage") == piece || LiddedBox.ShapeName(shape, "gift") == piece)
                return LiddedBoxChoiceName("shape", shape);
        }
        foreach (var usage in LiddedBox.Usages)
            if (LiddedBox.UsageName(usage) == piece) return LiddedBoxChoiceName("usage", usage);
        foreach (var target in LiddedBox.Targets)
            if (LiddedBox.TargetName(target) == piece) return UiTexts[$"LiddedBox.Target.{target}"];
        foreach (var code in new[] { "C03", "C04" })
            if (LiddedBox.LidWhy(code) == piece) return UiTexts[$"LiddedBox.Arg.LidWhy.{code}"];
        var fragment = LiddedFragmentKey(piece);
        if (fragment != null) return UiTexts[fragment];
        if (piece.Contains("；", StringComparison.Ordinal))
        {
            var items = piece.Split('；').Select(LiddedListItem).ToArray();
            return items.All(i => i != null) ? string.Join(UiTexts["Template.Host.ListSeparator"], items!) : null;
        }
        return LiddedListItem(piece);
    }

    private static string? LiddedFragmentKey(string piece)
    {
        // When no fragment value equals the piece, FirstOrDefault yields a default pair whose Key
        // is null.
        var id = LiddedParameterResolver.Fragments.FirstOrDefault(p => p.Value == piece).Key;
        return id == null ? null : $"LiddedBox.Arg.{id}";
    }

    private static string[]? LiddedPhrase(string format, string piece)
    {
        // Turns a format into an anchored pattern by escaping the literal parts and replacing each
        // `{n}` with a lazy group; "{0} x {1}" becomes `^(.+?)\ x\ (.+?)$`. Compiled patterns are
        // cached per format string. The 200 ms timeout makes a slow match throw instead of
        // hanging.
        var match = LiddedPhrases.GetOrAdd(format, f =>
            new Regex("^" + string.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200))).Match(piece);
        // Group 0 is the whole match, so it is skipped and only the captured placeholder values
        // are returned, in order.
        return match.Success ? match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray() : null;
    }

    private static string? LiddedListItem(string item)
    {
        // Argument names that are known fragments are localized; others, including numbers, pass
        // through unchanged.
        string Name(string name) => LiddedFragmentKey(name) is { } key ? UiTexts[key] : name;
        string[]? args;
        // Phrases are tried in order and the first full match wins. The length check confirms the
        // expected number of captures before they are indexed.
        if ((args = LiddedPhrase("{0} 约 {1} mm² 落在{2}（代表位置 {3}, {4}）", item)) is { Length: 5 })
            return UiTexts.Format("LiddedBox.Arg.Overhang", Name(args[0]), args[1], Name(args[2]), args[3], args[4]);
        if ((args = LiddedPhrase("{0} 伸到 |x| = {1}（进入压边下方 |x| ≥ {2}，凸起 {3} > 上下余量 {4}）", item)) is { Length: 5 })
            return UiTexts.Format("LiddedBox.Arg.PathLip", Name(args[0]), args[1], args[2], args[3], args[4]);
        if ((args = LiddedPhrase("{0} 伸到 |x| = {1}（超出安全区 ±{2}）", item)) is { Length: 3 })
            return UiTexts.Format("LiddedBox.Arg.PathSafe", Name(args[0]), args[1], args[2]);
        if ((args = LiddedPhrase("{0}（超出滑片前后端）", item)) is { Length: 1 })
            return UiTexts.Format("LiddedBox.Arg.PathEnds", Name(args[0]));
        // Null tells `LiddedBoxArgument` that this item could not be translated.
        return null;
    }

    /// <summary>
    /// Returns false only when there is no session or the item has no role. Otherwise it focuses
    /// that role and then jumps to the first draft-error field or the stored failure field, if
    /// there is one.
    /// </summary>
    private bool LocateLiddedBoxOutputProblem(Guid itemId)
    {
        var edit = _lidEdit;
        if (edit == null || _lidPanel == null) return false;
        var role = _lidItemIds.FirstOrDefault(pair => pair.Value == itemId).Key;
        if (role == null) return false;
        FocusLiddedBoxRole(role, true);
        var field = edit.DraftErrors.Keys.FirstOrDefault() ?? (edit.State == TemplateEditState.Invalid && _lidFailure is { } f ? f.Field : null);
        if (field != null) LiddedBoxLocate(field);
        return true;
    }

    /// <summary>
    /// Runs after document changes. It is skipped while a commit is in progress, and a project
    /// switch closes the session.
    /// </summary>
    private void SynchronizeLiddedBoxSession()
    {
        if (_lidCommitting || _lidEdit is not { } edit || _lidPanel == null) return;
        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId) { CloseLiddedBox(); return; }
        if (ReferenceEquals(document, _lidObservedDocument)) return;
        var previous = _lidObservedDocument;
        _lidObservedDocument = document;
        // If the object, procedural and item collections are the same references, the content is
        // unchanged and only dimensions need refreshing.
        if (previous != null && ReferenceEquals(previous.Objects, document.Objects) && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }
        var sets = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // A preview that is not yet applied is re-anchored only when its instance has disappeared;
        // the async call is not awaited.
        if (!edit.IsApplied) { if (sets == null) ReanchorLiddedBoxPreviewAsync(edit); return; }
        if (sets == null) { var discarded = !edit.CanOutput; CloseLiddedBox(); SetCadDisplayStatus(DesktopDisplayMessage.Raw(discarded ? CadTexts["LiddedBox.Host.RemovedPending"] : CadTexts["LiddedBox.Host.Removed"]), false); return; }
        var committed = edit.Committed;
        // Fingerprint and version matching the committed result means the change came from this
        // session, so the draft is kept and only the views refresh.
        if (committed != null && sets.InputFingerprint == committed.InputFingerprint && sets.ResultVersion == committed.ResultVersion)
        { UpdateLiddedBoxEligibility(); RefreshLiddedBoxPanel(); RefreshViewportDimensions(); return; }
        // Otherwise the instance changed elsewhere: pending steps are dropped and the edit reloads
        // from the instance, with a status saying whether an unsaved draft was lost.
        var dropDraft = !edit.CanOutput;
        DropLiddedBoxPendingSteps();
        ReloadLiddedBoxFrom(sets, dropDraft ? "LiddedBox.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returns true when the selection change may proceed now. If every target is already a role
    /// item of this session, it only switches the focus to the first target's role. An empty
    /// collection skips that shortcut and goes through the leave checks.
    /// </summary>
    private bool TryLeaveLiddedBoxForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_lidEdit == null) return true;
        var roles = _lidItemIds.ToDictionary(p => p.Value, p => p.Key);
        if (itemIds.Count > 0 && itemIds.All(roles.ContainsKey))
        {
            var role = roles[itemIds.First()];
            if (role != _lidFocusRole) FocusLiddedBoxRole(role, true);
            return true;
        }

        if (_lidEdit.IsApplied == false)
        {
            _lidPanel!.SetStatusResource("LiddedBox.Host.PreviewSwitchBlocked");
            return false;
        }
        // With nothing pending (output possible and no pattern draft), the session closes
        // silently.
        if (_lidEdit.CanOutput && !HasPendingPatternDraft)
        {
            CloseLiddedBox();
            return true;
        }

        // The dialog runs without being awaited and returns false at once; on discard, the dialog
        // applies the selection itself.
        AskLeaveLiddedBoxAsync(itemIds.ToArray());
        return false;
    }

    private async Task AskLeaveLiddedBoxAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(CadTexts["Template.Host.PendingTitle.LiddedBox"],
            CadTexts["LiddedBox.Host.SwitchBody"],
            "continue", CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]);
        // Any answer other than discard, including dismissing the dialog, keeps the session open.
        if (choice != "discard") return;
        CloseLiddedBox();
        // Targets are selected only if all of them still exist after closing; otherwise the
        // selection is cleared.
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id))) SelectDesignItems(targetItems);
        else ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Adds one text value per import pattern id to the regular values, using an empty string when
    /// no source is stored.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> LiddedPatternValues()
    {
        var values = LiddedBoxValues();
        foreach (var id in LiddedBox.ImportPatternIds)
            values[DoorSignImport.ImportParameter(id)] = new TemplateTextValue(_lidPatternSources.GetValueOrDefault(id, string.Empty));
        return values;
    }

    /// <summary>
    /// Inverse of `LiddedPatternValues`: pattern parameters update `_lidPatternSources` and all
    /// others are forwarded in one batch. An empty text or a non-text value removes the stored
    /// source.
    /// </summary>
    private void SetLiddedPatternValues(IReadOnlyDictionary<string, TemplateParameterValue> updates)
    {
        Dictionary<string, TemplateParameterValue> background = new(StringComparer.Ordinal);
        foreach (var (id, value) in updates)
        {
            var pattern = LiddedBox.ImportPatternIds.FirstOrDefault(s => DoorSignImport.ImportParameter(s) == id);
            if (pattern == null) background[id] = value;
            else
            {
                var source = value is TemplateTextValue text ? text.Value : string.Empty;
                if (source.Length == 0) _lidPatternSources.Remove(pattern); else _lidPatternSources[pattern] = source;
            }
        }
        if (background.Count > 0) SetLiddedBoxValues(background);
    }

    /// <summary>
    /// Returns null without an open edit and panel. The target callback ignores its argument and
    /// always reports the current `_lidTarget`.
    /// </summary>
    private PatternEditorHost? LiddedPatternHost()
    {
        if (_lidEdit is not { } edit || _lidPanel is not { } panel) return null;
        return new PatternEditorHost("Design.LiddedBox", CadTexts["Template.DefaultName.LiddedBox"], edit.InstanceId, panel, _doorImportEditor,
            LiddedPatternValues, SetLiddedPatternValues, field => LiddedBoxFieldChanged(this, field), _ => _lidTarget, (_, face) => face,
            face => LiddedBox.DecoId(face, "pat"), LiddedBox.Targets, face => CadTexts[$"LiddedBox.Target.{face}"],
            note => _lidNote = note, "look");
    }

    /// <summary>
    /// A new option array is built on each access.
    /// </summary>
    private static ViewportDimensionGroupOption[] LiddedBoxDimensionGroups => DimensionGroups("liddedbox",
        ("auto", "Template.Dim.Group.AutoShort"), ("body", "LiddedBox.Dim.Group.Body"), ("lid", "LiddedBox.Dim.Group.Lid"),
        ("fit", "LiddedBox.Dim.Group.Fit"), ("closed", "LiddedBox.Dim.Group.Closed"));

    /// <summary>
    /// While editing, this targets the focused role's item. Otherwise it targets the single
    /// selected item only when no other template editor is open and that item's part set uses the
    /// lidded-box template.
    /// </summary>
    private Guid? LiddedBoxDimensionTarget()
    {
        if (_lidEdit != null) return _lidItemIds.GetValueOrDefault(_lidFocusRole);
        if (_pcoEdit == null && _plqEdit == null && _hpdEdit == null && _pfrEdit == null && _ffgEdit == null && _pclEdit == null &&
            _plnEdit == null && _pltEdit == null && _shwEdit == null && _tcapEdit == null && _kplEdit == null && _lhkEdit == null &&
            _bgcEdit == null && _tbrEdit == null && _srkEdit == null && _sdhEdit == null && _hphEdit == null && _windEdit == null &&
            _clipEdit == null && _standEdit == null && _penEdit == null && _trayEdit == null && _boxEdit == null && _doorEdit == null &&
            _labelEdit == null && _deskEdit == null && _nameplateEdit == null && _selectedDesignItemIds is [{ } id] &&
            _session.FindPartSetByItem(id, true)?.Instance.TemplateId == "containers.lidded-box")
            return id;
        return null;
    }

    /// <summary>
    /// Outside an edit, the auto group shows the closed view; during an edit it follows the group
    /// of the last changed field.
    /// </summary>
    private string LiddedBoxAutoGroup => _lidEdit is null ? "closed" : _lidLastFieldGroup;

    /// <summary>
    /// Returns no banner when the current result is usable. While building it shows the building
    /// banner. Otherwise it names the committed version, falls back to the preview banner when a
    /// result exists, and returns null if neither applies.
    /// </summary>
    private string? LiddedBoxDimensionBanner()
    {
        if (_lidEdit is not { } edit || edit.CanUseCurrentResult) return null;
        if (edit.State != TemplateEditState.Building) return edit.Committed is { } committed ? CadTexts.Format("LiddedBox.Dim.Banner.Committed", committed.ResultVersion) : _lidResult != null ? CadTexts["LiddedBox.Dim.Banner.Preview"] : null;
        return CadTexts["LiddedBox.Dim.Banner.Building"];
    }

}
