/*
 * Runs the cable winder's observation panel and viewport styling inside the CAD editor while a
 * winder edit (_windEdit) is open. Shared fields hold the view mode, the demo progress percentage,
 * the reference opacity level and the translucency flag. Each public setter checks that an edit
 * exists, updates those fields, raises property notifications, rebuilds the "observe" panel block
 * and usually schedules a preview refresh. ApplyCableWinderObservation then rewrites the workspace
 * snapshot for the winder's objects by swapping in a section mesh, applying the print pose and
 * dimming meshes. Static helpers turn engine diagnostic fragments and limit phrases into localized
 * UI text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CableWinder;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Identifies the document item whose objects get restyled; snapshot changes are skipped when
    /// no item with this id exists.
    /// </summary>
    private Guid _windItemId;
    private bool _windTranslucent;
    /// <summary>
    /// Holds the last section mesh built, keyed by the output fingerprint, so repeated snapshots
    /// reuse it instead of rebuilding.
    /// </summary>
    private (string Key, TorviNia.Core.Models.CadMeshData Mesh)? _windSectionCache;

        /// <summary>Render the engine's cable length in the app's own unit.</summary>
    internal static string CableWinderLength(double mm, string unit) => unit == "m"
        ? (Math.Round(mm / 1000d, 3)).ToString("0.###", CultureInfo.CurrentCulture) + " m"
        : Math.Round(mm, 1).ToString("0.#", CultureInfo.CurrentCulture) + " mm";
        /// <summary>
        /// Translates one engine text piece by trying an exact fragment match, then a limit phrase,
        /// then a list joined by the ideographic comma. Returns null when nothing matches.
        /// </summary>
        internal static string? CableWinderArgument(string piece)
    {
        if (CableWinderFragmentKey(piece) is { } key)
            return UiTexts[key];
        if (CableWinderLimit(piece) is { } limit)
            return limit;
        if (piece.Contains("、", StringComparison.Ordinal))
        {
            // Each list part is translated on its own, as a fragment or as a limit phrase.
            var parts = piece.Split("、")
                .Select(i => CableWinderFragmentKey(i) is { } part ? UiTexts[part] : CableWinderLimit(i)).ToArray();

// The result is all-or-nothing: for "a、b" with b unrecognised the whole piece yields null rather
// than a half-translated list.
return parts.All(i => i is not null) ? String.Join(UiTexts["Template.Host.ListSeparator"], parts) : null;
        }
        return null;
    }

    /// <summary>
    /// Falls back to the raw piece so TemplateSharedText.Resolve always receives some text.
    /// </summary>
    private static string CableWinderArgumentText(string piece) =>
            CableWinderArgument(piece) ?? piece;
    private static string? CableWinderFragmentKey(string piece)
    {
        // Reverse lookup by fragment value. When nothing matches, the default pair's key is null
        // and no localization key is formed.
        var id = CableWinderParameterResolver.Fragments.FirstOrDefault(p => p.Value == piece).Key;
        return id is null ? null : "CableWinder.Arg." + id;
    }

    private static string? CableWinderLimit(string piece)
    {
        // Only phrases with the "lim." key prefix are limit templates, with numbered placeholders
        // such as {0}.
        foreach (var (id, phrase) in CableWinderParameterResolver.Phrases.Where(p => p.Key.StartsWith("lim.", StringComparison.Ordinal)))
        {
            // Builds a pattern from the phrase and caches it per phrase. Placeholders become lazy
            // capture groups, literal text is escaped and the pattern is anchored at both ends, so
            // "max {0} mm" matches "max 12 mm" and captures "12". Matching is capped at 200 ms.
            var match = CableWinderPhrases.GetOrAdd(phrase, f => new Regex(
                "^" + String.Join("(.+?)", Regex.Split(f, @"\{\d\}").Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200))).Match(piece);
            if (match.Success)
                return UiTexts.Format("CableWinder.Arg." + id, match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray());
        }
        return null;
    }

    private static string CableWinderSize(IReadOnlyList<double> envelope)
    {
        // Needs at least three extents; fewer yields a dash instead of a size.
        return envelope.Count < 3 ? "—" : $"{WindMm(envelope[0])} × {WindMm(envelope[1])} × {WindMm(envelope[2])} mm";
    }

    /// <summary>
    /// Lists a clip type switch as entry widths, then cavity values, then a branch note, then up to
    /// two engine errors. Each line gets a unique automation id.
    /// </summary>
    private IEnumerable<DeskPlateLine> CableWinderTypeDetails(CableWinderClipTypeSwitch change)
        {
                yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.Entry"], CadTexts.Format("CableWinder.TypeChange.EntryValue", WindMm(change.WidthFrom), WindMm(change.WidthTo)), "Design.CableWinder.TypeChange.Entry");
                yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.Cavity"], CadTexts.Format("CableWinder.TypeChange.CavityValue", WindMm(change.D), WindMm(change.Diameter), WindMm(change.Delta)), "Design.CableWinder.TypeChange.Cavity");
        // Only a switch to "narrow" shows the needed width; any other target shows the guide note
        // instead.
        if (change.To == "narrow")
        {
            yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.Need"], WindMm(change.Need) + " mm", "Design.CableWinder.TypeChange.Need");
            yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.NarrowLabel"], CadTexts["CableWinder.TypeChange.NarrowNote"], "Design.CableWinder.TypeChange.Narrow");
        }
        else
        {
            yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.GuideLabel"], CadTexts["CableWinder.TypeChange.GuideNote"], "Design.CableWinder.TypeChange.Guide");
        }

            // The index suffix keeps the ids of the two error lines distinct.
            foreach (var (issue, index) in change.Errors.Take(2).Select((issue, index) => (issue, index)))
                yield return new DeskPlateLine(CadTexts["CableWinder.TypeChange.Result"], TemplateSharedText.Resolve(issue.Code, issue.Message, CableWinderArgumentText), "Design.CableWinder.TypeChange.Result." + index.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Names the opposite length expression: a switch to "wind" cites "total", and any other target
    /// cites "wind".
    /// </summary>
    private string CableWinderLengthBlockedBody(CableWinderLengthSwitch change) => CadTexts.Format("CableWinder.LengthChange.BlockedBody", CableWinderChoiceName("lexp", change.To == "wind" ? "total" : "wind"));

    /// <summary>
    /// Explains a blocked length switch with one reason line, one line per invalid parameter, and
    /// the current lengths at three decimals.
    /// </summary>
    private IEnumerable<DeskPlateLine> CableWinderLengthBlockedLines(CableWinderLengthSwitch change)
        {
            yield return new DeskPlateLine(
                    CadTexts["CableWinder.LengthChange.Reason"],
                    CadTexts["CableWinder.LengthChange.Reason." + (change.Reason ?? "invalid")],
                    "Design.CableWinder.LengthChange.Reason");

            foreach (var (issue, index) in change.Invalid.Select((issue, index) => (issue, index)))
                yield return new DeskPlateLine(
                    CableWinderFieldLabel(issue.ParameterId),
                    TemplateSharedText.Resolve(issue.Code, issue.Message, CableWinderArgumentText),
                    "Design.CableWinder.LengthChange.Invalid." + index.ToString(CultureInfo.InvariantCulture));

            var (a, d, lex, wind) = change.Lengths;
            yield return new DeskPlateLine(
                CadTexts["CableWinder.LengthChange.Current"],
                CadTexts.Format("CableWinder.LengthChange.CurrentValue", WindNumber(a, 3), WindNumber(d, 3), WindNumber(lex, 3), WindNumber(wind, 3)),
                "Design.CableWinder.LengthChange.Current");
    }

        // Four-stage sample followed by exact wound/design result.
    public static IReadOnlyList<int> CableWinderDemoSteps { get; } = [0, 35, 70, 100];
            /// <summary>
            /// Fixes the order of the mode chips; SetCableWinderViewMode rejects any mode not
            /// listed here.
            /// </summary>
            internal static IReadOnlyList<string> CableWinderViewModes { get; } = ["demo", "wound", "section", "print"];

    /// <summary>
    /// Without an open edit these getters report the defaults: wound view, reference level 35,
    /// reference shown.
    /// </summary>
    public string CableWinderViewMode =>
        _windEdit is null ? "wound" : _windViewMode;

    public int CableWinderDemoProgress => _windDemoProgress;

    public bool IsCableWinderTranslucent => _windEdit is { } && _windTranslucent;

    public int CableWinderReferenceLevel => _windEdit is null ? 35 : _windReference;

    public bool IsCableWinderReferenceShown => _windEdit is null || _windReference > 0;

    /// <summary>
    /// Finds the part set whose instance id matches the edit. When the document has none, the
    /// pending _windResult is used instead.
    /// </summary>
    private CadPartSetTemplateInstance? CableWinderObservedInstance(CadDocument document) =>
        _windEdit is not { } edit
            ? null
            : Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(document)
                .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance
                ?? _windResult;

    public void SetCableWinderViewMode(string mode)
    {
        // Ignores the call when no edit is open, when the mode is unchanged, or when the mode is
        // unknown.
        if (_windEdit is null || _windViewMode == mode || !CableWinderViewModes.Contains(mode)) return;
        _windViewMode = mode;
        // Any non-demo view shows the finished result at 100. Entering demo through this method
        // keeps the current progress, which is 100 after leaving demo.
        if (mode != "demo") _windDemoProgress = 100;
        OnPropertyChanged(nameof(CableWinderViewMode));
        OnPropertyChanged(nameof(CableWinderDemoProgress));
        // The panel is rebuilt after the notifications so its chips reflect the new state before
        // the preview and dimensions refresh.
        RefreshCableWinderObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void SetCableWinderDemoProgress(int progress)
    {
        if (_windEdit is null) return;
        // Clamps the input, so 140 becomes 100 and -5 becomes 0.
        var next = Math.Clamp(progress, 0, 100);
        // Only an identical demo value is skipped. Picking a progress while in another mode
        // switches the view to demo.
        if (_windViewMode == "demo" && _windDemoProgress == next) return;
        _windDemoProgress = next;
        _windViewMode = "demo";
        OnPropertyChanged(nameof(CableWinderDemoProgress));
        OnPropertyChanged(nameof(CableWinderViewMode));
        RefreshCableWinderObservation();
        SchedulePreviewRefresh(true);
        RefreshViewportDimensions();
    }

    public void CycleCableWinderReference()
    {
        if (_windEdit is null) return;
        // Cycles 35 → 70 → 0 → 35. Any other stored value restarts at 35.
        _windReference = _windReference == 35 ? 70 : _windReference == 70 ? 0 : 35;
        OnPropertyChanged(nameof(CableWinderReferenceLevel));
        OnPropertyChanged(nameof(IsCableWinderReferenceShown));
        RefreshCableWinderObservation();
        RefreshViewportDimensions();
    }

    public void SetCableWinderTranslucent(bool on)
    {
        if (_windEdit is null || _windTranslucent == on) return;
        _windTranslucent = on;
        OnPropertyChanged(nameof(IsCableWinderTranslucent));
        RefreshCableWinderObservation();
        SchedulePreviewRefresh(true);
    }

    private void NormalizeCableWinderView(CadPartSetTemplateInstance shown)
    {
        // Demo playback needs resolved path pieces. If the cached evaluation has none, the view
        // falls back to wound at 100 percent.
        if (_windViewMode == "demo" && CableWinderParameterResolver.TryCached(shown.Parameters)?.Path?.Pieces is null)
        {
            _windViewMode = "wound"; _windDemoProgress = 100;
            OnPropertyChanged(nameof(CableWinderViewMode));
            OnPropertyChanged(nameof(CableWinderDemoProgress));
        }
        SchedulePreviewRefresh(true);
    }

    private void ResetCableWinderView()
    {
        // Restores the defaults and drops the section cache so a new edit never reuses a mesh from
        // the previous one.
        _windViewMode = "wound"; _windDemoProgress = 100; _windTranslucent = false; _windReference = 35;
        _windSectionCache = null;
        OnPropertyChanged(nameof(CableWinderViewMode)); OnPropertyChanged(nameof(CableWinderDemoProgress));
        OnPropertyChanged(nameof(IsCableWinderTranslucent));
        OnPropertyChanged(nameof(CableWinderReferenceLevel));
        OnPropertyChanged(nameof(IsCableWinderReferenceShown));
    }

    /// <summary>
    /// Thresholds: 3 gives phase A, 50 gives Wind, 97 gives phase B, and 100 gives Done.
    /// </summary>
    private string CableWinderDemoPhase(int progress) =>
        progress >= 100 ? CadTexts["CableWinder.View.Phase.Done"] :
        progress < 5 ? CadTexts["CableWinder.View.Phase.A"] :
        progress > 95 ? CadTexts["CableWinder.View.Phase.B"] : CadTexts["CableWinder.View.Phase.Wind"];

    private void RefreshCableWinderObservation()
    {
        // The panel block is rebuilt only while both the panel and an edit exist.
        var panel = _windPanel; if (panel is null || _windEdit is null) return;
        var surface = WindBlock("observe"); var chips = new List<DeskPlateChip>();
        // One chip per view mode, marked active for the current one. "wound" and anything
        // unexpected map to the Wound automation id.
        chips.AddRange(CableWinderViewModes.Select(mode =>
            new DeskPlateChip(CadTexts["CableWinder.View." + mode], "", "Viewport.ObserveMode." +
                mode switch { "demo" => "Demo", "section" => "Section", "print" => "Print", _ => "Wound" },
                new RelayCommand(() => SetCableWinderViewMode(mode)), mode == _windViewMode)));
        // A step chip is active only in demo at exactly that value, so a slider position of 50
        // highlights none of them.
        chips.AddRange(CableWinderDemoSteps.Select(step => new DeskPlateChip(step + "%", "", "Design.CableWinder.View.Demo." + step, new RelayCommand(() => SetCableWinderDemoProgress(step)), _windViewMode == "demo" && _windDemoProgress == step)));
        chips.Add(new DeskPlateChip(_windReference > 0 ? CadTexts.Format("CableWinder.View.Reference", _windReference) : CadTexts["CableWinder.View.ReferenceHidden"], "", "Viewport.ReferenceOpacity", new RelayCommand(CycleCableWinderReference), _windReference > 0));
        chips.Add(new DeskPlateChip(CadTexts["CableWinder.View.Translucent"], "", "Design.CableWinder.View.Translucent", new RelayCommand(() => SetCableWinderTranslucent(!_windTranslucent)), _windTranslucent));
        surface.Chips = chips;
        (surface.Progress ??= new DeskPlateProgress("Design.CableWinder.View.DemoProgress", SetCableWinderDemoProgress)).Show(_windViewMode == "demo" ? _windDemoProgress : 100, CadTexts["CableWinder.View.ProgressLabel"]);
        var shown = _windViewMode == "demo" ? CadTexts.Format("CableWinder.View.CurrentDemo", _windDemoProgress, CableWinderDemoPhase(_windDemoProgress)) : CadTexts["CableWinder.View." + _windViewMode];
        surface.Lines = [new(CadTexts["CableWinder.View.Current"], shown, "Design.CableWinder.View.Current")];
        var notices = new List<DeskPlateNotice> { new(PpNoticeKind.Info, CadTexts["CableWinder.View.Rule"], "Design.CableWinder.View.Rule") };
        // Prefers the pending result over the committed instance for the turn count.
        var aggregate = _windResult ?? _windEdit.Committed;
        var used = aggregate is null ? null : CableWinderParameterResolver.TryCached(aggregate.Parameters)?.Path?.Used;
        // Shows the sampling notice when more than 80 turns would be drawn. For example, 80 full
        // turns gives 81, which exceeds 80, so the notice appears.
        if (used is not null && used.FullTurns + 1 > 80)
            notices.Add(new(PpNoticeKind.Info, CadTexts.Format("CableWinder.View.Sampled", 80, used.TurnsInt), "Design.CableWinder.View.Sampled"));
        if (_windReference == 0) notices.Add(new(PpNoticeKind.Info, CadTexts["CableWinder.View.ReferenceHiddenNote"], "Design.CableWinder.View.ReferenceHidden"));
        if (!ShowViewportDimensions) notices.Add(new(PpNoticeKind.Info, CadTexts["CableWinder.View.ReferenceNeedsDimensions"], "Design.CableWinder.View.ReferenceDimensions"));
        // Clears the caption and figure so content left from an earlier block state does not
        // remain.
        surface.Notices = notices; surface.Caption = surface.FigureCaption = ""; surface.Figure = surface.FigureAccent = null;
        panel.SetBlock("observe", surface);
    }

    /// <summary>
    /// Returns the snapshot unchanged unless an edit is open, the observed instance is a cable
    /// winder, and its item has objects.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyCableWinderObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_windEdit is null) return snapshot;
        if (CableWinderObservedInstance(document) is not { } instance || instance.TemplateId != "stands-holders.cable-winder" ||
            document.Items?.FirstOrDefault(i => i.Id == _windItemId) is null) return snapshot;
        var objects = document.Objects.Where(o => o.ItemId == _windItemId).Select(o => o.Id).ToHashSet();
        if (objects.Count == 0) return snapshot;
        // Only the first output is used, both for the section mesh and for the print pose.
        var output = instance.Outputs[0];
        // If the section build fails, the normal mesh stays in place.
        if (_windViewMode == "section" && CableWinderSectionMesh(instance, output) is { } section)
            snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, section, instance.Origin);
        // Every object of the item gets the same print transform, and the result is marked as a
        // real view rather than an interaction preview.
        if (CableWinderPrintWorld(document) is { } world)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, objects.ToDictionary(id => id, _ => world)) with
            {
                IsInteractionPreview = false
            };
        if (!_windTranslucent) return snapshot;
        // Preview triangles refer to objects by their position in snapshot.Objects, so the item's
        // ids are mapped to those indices.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => objects.Contains(p.Id)).Select(p => p.i).ToHashSet();
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId) ? m with { Opacity = .4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToList(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = .4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToList()
        };
    }

    /// <summary>
    /// Returns the matrix that poses the winder as it is printed, only in print mode.
    /// </summary>
    private System.Numerics.Matrix4x4? CableWinderPrintWorld(CadDocument document)
    {
        if (_windEdit is null || _windViewMode != "print") return null;
        if (CableWinderObservedInstance(document) is not { } instance || instance.TemplateId != "stands-holders.cable-winder" ||
            document.Items?.FirstOrDefault(i => i.Id == _windItemId) is not { } item) return null;
        // The designed pose is the edit pose taken relative to the item's source frame.
        var designed = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
        // A non-invertible pose yields null, so no print transform is applied.
        if (!Matrix4x4.Invert(designed, out var toWorkpiece)) return null;
        var o = instance.Origin;
        // System.Numerics multiplies row vectors, so these factors apply left to right. The object
        // first leaves its designed pose, then is moved so the origin is at zero and the device
        // stand print rotation is applied. Finally it is moved back and the designed pose is
        // restored.
        return toWorkpiece * Matrix4x4.CreateTranslation((float)-o.X, (float)-o.Y, (float)-o.Z) *
            DeviceStandPrintMatrix(instance.Outputs[0], 0) *
            Matrix4x4.CreateTranslation((float)o.X, (float)o.Y, (float)o.Z) * designed;
    }

    private TorviNia.Core.Models.CadMeshData? CableWinderSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // Prefers the geometry fingerprint and falls back to the mesh fingerprint when the former
        // is null.
        var key = output.GeometryFingerprint ?? output.MeshFingerprint;
        if (_windSectionCache is { } cached && cached.Key == key) return cached.Mesh;
        try
        {
            // Evaluates the parameters through the resolver's cache before building the
            // cross-section.
            var mesh = _windGenerator.BuildSection(CableWinderParameterResolver.EvaluateCached(instance.Parameters));
            _windSectionCache = (key, mesh);
            return mesh;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            // Only these two exception types are absorbed: the cache is cleared and null makes the
            // snapshot keep the normal mesh. Other exceptions propagate.
            _windSectionCache = null; return null;
        }
    }
}
