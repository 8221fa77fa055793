/*
 * Imports a raster trace image into a stencil draft and drives the stencil's observation controls.
 * The import runs as staged async work (read, digest, decode, commit). After every await it checks
 * that its serial, edit session, draft generation and project owner are still current, so a newer
 * import or a changed draft makes the older run withdraw instead of writing. The view setters
 * share the _stc fields for mode, progress, section, draw view, reference level, translucency and
 * picked region, raise property changes, then refresh the observation, panel, preview and
 * viewport. ResetStencilView returns all of them to defaults and clears session-scoped tokens and
 * the sketch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using Brinelor.Desktop.App.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.PhotoPlaque;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cached trace image for the sketch, with its resource id and pixel size; a committed import
    /// clears it.
    /// </summary>
    private (string Id, IImage Image, int Width, int Height)? _stc2dTrace;
    /// <summary>Identifies the current live draft; changed import results are ignored.</summary>
    private long _stcDraftGeneration;
    /// <summary>The single in-flight import; replacing it makes every earlier continuation stale.</summary>
    private (long Serial, string Name, string Mode, string Stage)? _stcImport;
    /// <summary>
    /// Adoption state tied to the import; starting, failing or withdrawing a trace import clears
    /// it.
    /// </summary>
    private (long Serial, string Name, long Bytes)? _stcAdopt;
    /// <summary>The serial whose result is currently in the token table; -1 until the first commit.</summary>
    private long _stcImportCommittedSerial = -1L;
    /// <summary>The note left by the last finished import.</summary>
    private (PpNoticeKind Kind, Func<string?> Text, string Group)? _stcImportNote;
    /// <summary>In-flight inline preparation; legible before the first job status arrives.</summary>
    private (PpNoticeKind Kind, Func<string?> Text, string Group)? _stcWaitNote;
    private (long Serial, string Target, string Group)? _stcImportWait;
    /// <summary>
    /// Backing flag for IsStencilTranslucent, which reads as false while no draft is open.
    /// </summary>
    private bool _stcTranslucent;
    /// <summary>
    /// Backing value for StencilRegion, exposed only while a draft is open and reset to null by
    /// ResetStencilView.
    /// </summary>
    private string? _stcRegion;

    private async Task RunStencilTraceImportAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        string name, Func<Task<byte[]>> read)
    {
        // Each run takes a fresh serial, so any later import bumps _stcImportSerial and makes this
        // run stale.
        var serial = ++_stcImportSerial;
        // Generation and owner are captured at the start so Current() can tell whether the draft
        // or the project changed during an await.
        long generation = _stcDraftGeneration;
        var owner = CadProjectOwner;
        _stcImport = (serial, name, "trace", "read");
        // Clearing the previous run's notes here means a new import never shows an older result.
        _stcAdopt = null;
        _stcImportNote = null;
        _stcWaitNote = null;
        RefreshStencilImportState();
        try
        {
            // Each Stage await passes through the test gate hook; without a hook it completes at
            // once.
            await Stage("read");
            var bytes = await read();
            // After every await the run re-checks ownership; a stale run withdraws and writes
            // nothing.
            if (!Current())
            {
                Withdraw();
                return;
            }
            // Rejected before hashing or decoding when the byte count fails the check against the
            // 8,000,000 limit; the returned reason becomes the failure note.
            if (StencilEarlyReject(bytes.Length, 8000000L,
                "traceBudget") is { } reject)
            {
                Fail(reject);
                return;
            }

            SetStage("digest");
            await Stage("digest");
            // The content hash becomes the trace resource id and is computed off the UI thread;
            // comparing it with the previous trace's resource decides which settings carry over.
            var id = await System.Threading.Tasks.Task.Run(() => TorviNia.AiServer.Contracts.CadCanonicalJson.ResourceHash(bytes));
            if (!Current())
            {
                Withdraw();
                return;
            }
            // SVG content is refused before decoding, so only other data reaches the decoder.
            if (StencilLooksLikeSvg(bytes))
            {
                Fail(() => CadTexts["Design.Stencil.Trace.TooBig"]);
                return;
            }

            SetStage("decode");
            await Stage("decode");
            var decoded = await System.Threading.Tasks.Task.Run(() => PhotoPlaqueImageDecoder.Decode(bytes, name));
            if (!Current())
            {
                Withdraw();
                return;
            }
            if (decoded.Image is not { } decodedImage)
            {
                // The failure text prefers the decoder's message, then its reject reason, then an
                // empty string.
                var why = decoded.Message ?? decoded.Reject ?? "";
                Fail(() => why);
                return;
            }

            SetStage("commit");
            await Stage("commit");
            if (!Current())
            {
                Withdraw();
                return;
            }
            // Opacity (default 0.35) and position always carry over; scale and tr.keep carry over
            // only when the hash matches the old resource. Example: re-importing the same file
            // keeps scale 2 and tr.keep, while a different file resets scale to null and tr.keep
            // to false.
            var values = StencilValues();
            var previousTrace = StencilParameterResolver.Trace(values);
            var sameResource = previousTrace?.Resource == id;
            var tr = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            {
                ["tr"] = new TemplateTextValue(CookieCutterTraceReference.Create(id, name,
                    previousTrace?.Opacity ?? 0.35,
                    previousTrace?.X ?? 0, previousTrace?.Y ?? 0,
                    sameResource ? previousTrace?.Scale : null).Json),
                ["tr.use"] = new TemplateBooleanValue(true),
                ["tr.keep"] = new TemplateBooleanValue(sameResource
                    && StencilParameterResolver.Flag(values, "tr.keep", false))
            };
            // The image is stored under its id before the parameters that reference it are
            // written, so the new reference can resolve.
            AddStencilTraceImage(id, bytes);
            _stc2dTrace = null;
            // Marks this run as committed; the Current() check above guarantees _stcImportSerial
            // still equals serial here.
            _stcImportCommittedSerial = _stcImportSerial;
            _stcImport = null;
            var width = decodedImage.OrientedWidth;
            var height = decodedImage.OrientedHeight;
            // Width and height are copied into locals, so the lazily formatted note reports the
            // decoded, oriented size.
            _stcImportNote =
                (PpNoticeKind.Info, () => CadTexts.Format("Design.Stencil.Trace.Added",
                new Dictionary<string, object?> { ["name"] = name, ["width"] = width, ["height"] = height }),
                "trace");
            WriteStencilContent(tr, "import");
            // Imported traces need the sketch too: the trace is shown there.
            RefreshStencilImportState();
            if (_stc2d is not null) RefreshStencil2D();
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Failure status is reported only while this run is still the latest import on the
            // same edit session; otherwise a newer run owns the shared state.
            if (serial == _stcImportSerial && ReferenceEquals(_stcEdit, edit))
            {
                _stcImport = null;
                _stcAdopt = null;
                vm.SetFailureStatus(ex, false);
                RefreshStencilImportState();
            }
        }

        // True while this run still owns the import: no newer import, the same edit session and
        // draft generation, and the same project.
        bool Current() => serial == _stcImportSerial && ReferenceEquals(edit, _stcEdit)
            && generation == _stcDraftGeneration && owner == CadProjectOwner;

        // A superseded run releases its claim; a newer import keeps its own state.
        void Withdraw()
        {
            // Only the latest import may clear shared state; an older serial returns without
            // touching it.
            if (serial != _stcImportSerial) return;
            _stcImport = null;
            _stcAdopt = null;
            RefreshStencilImportState();
        }

        void SetStage(string stage)
        {
            // Stage updates from a run whose import was replaced or cleared are ignored.
            if (_stcImport is not { } current || current.Serial != serial) return;
            _stcImport = (serial, name, "trace", stage);
            RefreshStencilImportState();
        }

        async Task Stage(string stage)
            => await (StencilImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);

        void Fail(Func<string> reason)
        {
            // Each caller reaches Fail right after a successful Current() check, so it clears the
            // shared state directly.
            _stcImport = null;
            _stcAdopt = null;
            _stcImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.Stencil.Import.Rejected", name, reason()), "trace");
            RefreshStencilImportState();
        }
    }

    /// <summary>
    /// Draw and section are the modes rendered as 2D views.
    /// </summary>
    private static bool IsStencil2DView(string mode) => mode is "draw" or "section";

    /// <summary>The stencil observation mode.</summary>
    public string StencilViewMode => _stcViewMode;

    /// <summary>Path progress 0–100.</summary>
    public int StencilProgress => _stcProgress;

    /// <summary>Reference level: 0 hidden, 1 off, 2 on.</summary>
    public int StencilReferenceLevel => _stcReference;

    /// <summary>The observation transparency upgrade (3.5); document review is always opaque.</summary>
    public bool IsStencilTranslucent => _stcEdit is not null && _stcTranslucent;

    /// <summary>The observed section plane.</summary>
    public string StencilSectionId => _stcSection;

    /// <summary>The 3.6 Draw pane's view, independent of the section control.</summary>
    public string StencilDrawView => _stcDrawView;

    /// <summary>Draft-local pick highlight (5.9).</summary>
    public string? StencilRegion => _stcEdit is null ? null : _stcRegion;

    /// <summary>The open draft's instance, or else the single selected item's stencil.</summary>
    private CadPartSetTemplateInstance? StencilObservedInstance(CadDocument document)
    {
        // With a draft open, the live instance is looked up by id in the document, falling back to
        // _stcResult when the document does not hold it.
        var edit = _stcEdit;
        if (edit is not null)
            return CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance ?? _stcResult;
        // Without a draft, observation needs exactly one selected item; the stencil is the
        // craft.stencil instance that lists that item among its outputs.
        if (_selectedDesignItemIds is not { Length: 1 } selected) return null;
        var single = selected[0];
        return CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.TemplateId == "craft.stencil"
                && x.Instance.Outputs.Any(o => o.ItemId == single))?.Instance;
    }

    /// <summary>
    /// A pending diagnostic's evaluation takes precedence over the instance's saved model.
    /// </summary>
    private StencilEvaluation? StencilDisplayedModel(CadPartSetTemplateInstance? instance)
        => _stcDiagnostic?.Evaluation ?? (instance is null ? null : StencilSavedModel(instance));

    /// <summary>
    /// Guard for the view setters: either a draft is open or a single selected item belongs to a
    /// stencil.
    /// </summary>
    private bool StencilObservable => _stcEdit is not null || StencilObservedInstance(_session.Document) is not null;

    /// <summary>Guide 7 3.5 mode control; stencil-local, so it never dirties the document.</summary>
    public void SetStencilViewMode(string mode)
    {
        // Unknown modes and repeats of the current mode are ignored; entering path restarts
        // progress at 0.
        if (!StencilObservable || _stcViewMode == mode || !StencilViewModes.Contains(mode)) return;
        if (mode == "path") _stcProgress = 0;
        _stcViewMode = mode;
        OnPropertyChanged(nameof(StencilViewMode));
        OnPropertyChanged(nameof(StencilProgress));
        RefreshStencilObservation();
        // The item card is refreshed for a mode change only when no draft is open.
        if (_stcEdit is null) RefreshDeskPlateItemCard();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>2.4 progress control 0–100 (path view).</summary>
    public void SetStencilProgress(int progress)
    {
        if (!StencilObservable) return;
        // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0; setting progress
        // always switches to path mode.
        var value = Math.Clamp(progress, 0, 100);
        // Skips only when already in path at the same value; the same value from another mode
        // still switches the mode.
        if (_stcViewMode == "path" && _stcProgress == value) return;
        _stcProgress = value;
        _stcViewMode = "path";
        OnPropertyChanged(nameof(StencilProgress));
        OnPropertyChanged(nameof(StencilViewMode));
        RefreshStencilObservation();
        RefreshStencilPanel();
        RefreshDeskPlateItemCard();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>2.4 section plane: which axis section.</summary>
    public void SetStencilSection(string section)
    {
        if (!StencilObservable) return;
        // The change is measured before assignment; the fields are written either way, but
        // notifications and refreshes run only on a real change.
        var changed = _stcSection != section || _stcViewMode != "section";
        _stcSection = section;
        _stcViewMode = "section";
        if (!changed) return;
        OnPropertyChanged(nameof(StencilSectionId));
        OnPropertyChanged(nameof(StencilViewMode));
        RefreshStencilObservation();
        RefreshStencilPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>3.6 Draw pane: one of the template's draw views.</summary>
    public void SetStencilDrawView(string view)
    {
        // Only views listed by the template definition are accepted.
        if (!StencilObservable || !StencilTemplateDefinition.Views.Contains(view)) return;
        var changed = _stcDrawView != view || _stcViewMode != "draw";
        _stcDrawView = view;
        _stcViewMode = "draw";
        if (!changed) return;
        OnPropertyChanged(nameof(StencilDrawView));
        OnPropertyChanged(nameof(StencilViewMode));
        RefreshStencilObservation();
        RefreshStencilPanel();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    /// <summary>4.3: on → off → hidden → on.</summary>
    public void CycleStencilReference()
    {
        if (!StencilObservable) return;
        // The level cycles 2→1→0→2, and any value outside 0–2 goes to 2.
        _stcReference = _stcReference switch { 1 => 0, 2 => 1, _ => 2 };
        OnPropertyChanged(nameof(StencilReferenceLevel));
        RefreshStencilObservation();
        RefreshViewportDimensions();
    }

    /// <summary>3.5 observation transparency: see through the part.</summary>
    public void SetStencilTranslucent(bool on)
    {
        if (!StencilObservable || _stcTranslucent == on) return;
        _stcTranslucent = on;
        OnPropertyChanged(nameof(IsStencilTranslucent));
        RefreshStencilObservation();
        SchedulePreviewRefresh(true);
    }

    /// <summary>The 5.9 buttons own groups in the tab that explains the region, never a
    /// foreign tab's group under the same name.</summary>
    private static (string Tab, string Group)? StencilRegionGroup(string region) => region switch
    {
        "plate" or "shape" => ("shape", "shape"),
        "art" => ("shape", "src"),
        "text" => ("shape", "text1"),
        "island" => ("art", "island"),
        "bridge" => ("art", "bridge"),
        "hole" => ("art", "holes"),
        "pen" => ("mold", "pen"),
        "path" => ("mold", "path"),
        "paper" => ("mold", "paper"),
        "obs" => ("mold", "obs"),
        _ => null
    };

    public void SelectStencilRegion(string region)
    {
        // Requires an open draft, a panel and a region with a known owner group; anything else is
        // ignored.
        if (_stcEdit is null || _stcPanel is not { } panel || StencilRegionGroup(region) is not { } owner) return;
        _stcRegion = region;
        OnPropertyChanged(nameof(StencilRegion));
        RevealStencilGroup(owner.Tab, owner.Group);
        RefreshStencilPanel();
        RefreshViewportDimensions();
        // The status is given as a function that formats the picked region's label from CadTexts.
        panel.SetLocalizedStatus(() => CadTexts.Format(
            "Design.Stencil.Host.RegionPicked", CadTexts["Design.Stencil.Region." + region]));
    }

    /// <summary>Shows the tab and the group behind a region button, and where the group
    /// carries its own block, the first field that block reveals.</summary>
    private void RevealStencilGroup(string tabId, string groupId)
    {
        var panel = _stcPanel;
        if (panel is null) return;
        // Searches the visible tabs, or all tabs when none is visible; the tab is assigned only
        // when it differs from the current selection.
        var tab = (panel.VisibleTabs.Count > 0 ? panel.VisibleTabs : panel.Tabs)
            .FirstOrDefault(t => t.Id == tabId);
        if (tab is not null && !ReferenceEquals(panel.SelectedTab, tab)) panel.SelectedTab = tab;
        // The group is sought in the selected tab; if no tab matched, this is whatever tab was
        // already selected.
        var group = panel.SelectedTab?.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return;
        group.IsExpanded = true;
        if (group.BlockId is { } block) panel.RevealBlock(block);
        else if (group.Fields.FirstOrDefault(f => f.IsVisible) is { } field)
        {
            // Cleared first, so a field that already holds focus is assigned afresh.
            panel.FocusedFieldId = null;
            panel.FocusedFieldId = field.Parameter.Id;
        }
    }

    /// <summary>Bridges, holes and islands own their rings; openings fall back to the art, the rest to the plate.</summary>
    internal static (string Kind, string? Id) StencilRegionAt(StencilModel model, CookieCutterPoint at)
    {
        // Order settles overlaps: bridges, then holes, then islands, then openings as art, else
        // plate. For example, a point inside both a hole and an island returns the hole. Bridges
        // with an empty piece are skipped.
        foreach (var bridge in model.Bridges)
            if (bridge.Piece is { Count: > 0 } piece && CookieCutterPlanar.Contains(piece, at))
                return ("bridge", bridge.Id);
        foreach (var hole in model.Holes)
            if (CookieCutterPlanar.Contains(hole.Region, at)) return ("hole", hole.Id);
        foreach (var island in model.Islands)
            if (CookieCutterPlanar.Contains(island.Region, at)) return ("island", island.Key);
        if (model.Openings.Any(o => CookieCutterPlanar.Contains(o.Region, at))) return ("art", null);
        return ("plate", null);
    }

    private void LocateStencilRegionAt(Guid objectId, WorkspacePoint3 hit)
    {
        if (_stcEdit is null || _stcPanel is null) return;
        // Lookups use the preview document, the one the viewport shows.
        var document = _session.PreviewDocument;
        var owner = document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId;
        // Hits on objects whose item is not one of this draft's stencil items are ignored.
        if (owner is not { } itemId || !_stcItemIds.ContainsValue(itemId)) return;
        // Only the displayed model may answer.
        var region = "plate";
        string? id = null;
        var observed = StencilObservedInstance(document);
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        // Only the whole view maps the hit to a region; other modes, a non-drawable model or a
        // non-invertible pose fall back to plate.
        if (_stcViewMode == "whole" && observed is not null && item is not null)
        {
            var model = StencilDisplayedModel(observed);
            if (model?.Drawable == true && model.Model is { } m
                && Matrix4x4.Invert(PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse())), out var inverse))
            {
                // The world hit is taken into item space by inverting the pose composed with the
                // inverse source frame, then shifted by the instance origin and the template frame
                // origin into plate coordinates. Example: local (12, 5), origin (2, 0) and plate
                // centre (10, 5) give point (0, 0).
                var local = Vector3.Transform(new Vector3((float)hit.X, (float)hit.Y, (float)hit.Z), inverse);
                var plateCenter = StencilGenerator.TemplateFrame(model).Origin;
                (region, id) = StencilRegionAt(m, new CookieCutterPoint(
                    local.X - observed.Origin.X - plateCenter.X,
                    local.Y - observed.Origin.Y - plateCenter.Y));
            }
        }
        // The hit element also becomes the selected bridge, hole or island before its panel group
        // opens.
        if (region == "bridge" && id is not null) _stcSelectedBridge = id;
        if (region == "hole" && id is not null) _stcSelectedHole = id;
        if (region == "island" && id is not null) _stcSelectedIsland = id;
        SelectStencilRegion(region);
    }

    /// <summary>
    /// The stencil's available modes follow the observed model (Guide 6 4.3); the observation
    /// and the preview are refreshed after it changed.
    /// </summary>
    private void NormalizeStencilView()
    {
        RefreshStencilObservation();
        SchedulePreviewRefresh(true);
    }

    private void ResetStencilView()
    {
        // Defaults are the whole view, progress 0, reference on, opaque, the xMid section, the
        // open draw view, and no region or selections.
        _stcViewMode = "whole";
        _stcProgress = 0;
        _stcReference = 2;
        _stcTranslucent = false;
        _stcSection = "xMid";
        _stcDrawView = "open";
        _stcRegion = null;
        _stcSelectedBridge = null;
        _stcSelectedHole = null;
        _stcSelectedIsland = null;
        _stcSuggestion = null;
        // No diagnostic's tokens may outlive the session that minted them (P.6).
        _stcNumbers.Clear();
        _stcElementRaw.Clear();
        // The readout blocks are emptied so they cannot show numbers from the previous session.
        foreach (var blockId in new[] { "bridge-readout", "holes-readout" })
            StcBlock(blockId).Numbers = [];

        // The sketch model is session scoped.
        StencilView.Clear();
        // Every reset field is announced so bound controls resync.
        OnPropertyChanged(nameof(StencilViewMode));
        OnPropertyChanged(nameof(StencilProgress));
        OnPropertyChanged(nameof(StencilReferenceLevel));
        OnPropertyChanged(nameof(IsStencilTranslucent));
        OnPropertyChanged(nameof(StencilSectionId));
        OnPropertyChanged(nameof(StencilDrawView));
        OnPropertyChanged(nameof(StencilRegion));
    }

    /// <summary>
    /// Unknown modes fall back to the whole view's label.
    /// </summary>
    private static string StencilViewName(string mode) => UiTexts["Design.Stencil.View." + (StencilViewModes.Contains(mode) ? mode : "whole")];

    /// <summary>
    /// The warning shown when the Use or Path observation meets a blocking issue, with the
    /// issue's text.
    /// </summary>
    internal string? StencilViewportWarning(StencilEvaluation? model)
    {
        // Returns null unless the current mode is use or path and the model has a blocking issue.
        if (StencilViewportIssue(model) is not { } issue) return null;
        return StencilPhraseText("view.block",
            [StencilIssueText(issue)]);
    }

    /// <summary>The refusal's canonical tag (Guide 7 4.6), when a mode refuses it.</summary>
    private string? StencilViewportWarningTag(StencilEvaluation? model)
        => StencilViewportIssue(model) is { } issue
            ? StencilResolve(
                StencilParameterResolver.ResourceKey("tag." + issue.Code),
                StencilParameterResolver.Phrases.GetValueOrDefault("tag." + issue.Code, issue.Code))
            : null;

    /// <summary>
    /// Only use and path report an issue; the first present of pathBlock, islandFree and obHit
    /// wins, in that order.
    /// </summary>
    private StencilIssue? StencilViewportIssue(StencilEvaluation? model)
        => model is not null && _stcViewMode is "use" or "path"
            ? model.Issue("pathBlock") ?? model.Issue("islandFree") ?? model.Issue("obHit")
            : null;
}
