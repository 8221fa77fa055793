/*
 * Hosts the cable winder template editor inside the CAD editor view model: it confirms before the
 * user leaves with unfinished edits, maps settings tabs and edited fields to a dimension group,
 * and builds viewport dimension annotations for a cable winder item. The winder model and its
 * suggested fixes come from the parameter resolver's cache, or else from background tasks keyed by
 * the resolver's input key. A task's result is only applied while its key and panel are still
 * current, so results for older inputs are dropped. Applying a result refreshes the panel and
 * viewport, which ask for the model again with the same values. The shared state is the _wind*
 * fields: the open edit and panel, the last model, the in-flight keys, their cancellation sources
 * and tasks.
 */
using Avalonia.Platform.Storage;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.ComponentModel;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using AvaloniaEdit.Document;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only a "discard" answer closes the editor; "continue" or any other result returns with the
    /// editor still open. After closing, the requested items are selected only if every one of them
    /// still exists in the session; otherwise the selection is cleared.
    /// </summary>
    private async Task AskLeaveCableWinderAsync(Guid[] targetItems)
    {
        if (await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.CableWinder"],
                CadTexts["CableWinder.Host.SwitchBody"],
                "continue", CadTexts["Template.Host.ContinueFix"],
                [new("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) != "discard")
            return;
        CloseCableWinder();
        if (targetItems.Length > 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Returns whether the caller may go on to the target. It only asks when an edit is open,
    /// cannot output, and the panel exists; every other case closes the editor and returns true.
    /// </summary>
    private async Task<bool> LeaveCableWinderAsync(string target)
    {
        var edit = _windEdit;
        if (edit is not null && !edit.CanOutput && _windPanel is not null)
        {
            var body = CadTexts.Format("Template.Host.LeaveBody", _windName, TemplatePendingText(edit),
                TemplateKeptText("Template.Host.Kept.CableWinder", edit.Committed), target);
            var choice = await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.CableWinder"], body,
                "continue", CadTexts["Template.Host.ContinueFix"],
                [new("discard", CadTexts.Format("Template.Host.DiscardAnd", target), "danger")]);
            // The edit may have been replaced or closed while the dialog was awaited. In that case
            // nothing is closed here, and the caller may proceed only if no edit is open now.
            if (!ReferenceEquals(edit, _windEdit)) return _windEdit is null;
            if (choice != "discard") return false;
            CloseCableWinder();
            return true;
        }
        CloseCableWinder();
        return true;
    }

    /// <summary>
    /// Unknown tab ids fall back to the "wind" group.
    /// </summary>
    private static string CableWinderTabGroup(string tab) => tab switch
    {
        "style" => "bare",
        "clip" => "ends",
        _ => "wind",
    };

    /// <summary>
    /// The order of the checks matters. A field such as "st.x" would also match the "s?." pattern
    /// below, so the "st." test has to run first. Example: "s2.w" gives "bare", "jB.len" gives
    /// "ends", and an unmatched field keeps the current group.
    /// </summary>
    private static string CableWinderFieldGroup(string field, string current)
    {
        switch (field)
        {
            case "style" or "s3.order":
                return "bare";
            case "Lt" or "Lw" or "me" or "mx" or "Rb" or "lexp" or "unit" or "bsrc" or "fit" or "d" or "g":
                return "wind";
            case "LA" or "LB" or "ci":
                return "ends";
        }
        if (field.StartsWith("st.", StringComparison.Ordinal)) return "wind";
        if (field.StartsWith("jA.", StringComparison.Ordinal)
            || field.StartsWith("jB.", StringComparison.Ordinal)
            || CableWinderEndOf(field) is not null) return "ends";
        if (field.Length > 2 && field[0] == 's' && field[2] == '.') return "bare";
        return current;
    }

    /// <summary>
    /// Only SelectedTab changes raised by the current panel count; events from a panel that has
    /// since been replaced are ignored.
    /// </summary>
    private void CableWinderPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || !ReferenceEquals(sender, _windPanel)
            || _windPanel?.SelectedTab is not { } tab)
            return;
        // A tab switch sets the auto dimension group and clears tail focus before the viewport is
        // redrawn.
        _windLastFieldGroup = CableWinderTabGroup(tab.Id);
        _windTailFocus = false;
        RefreshViewportDimensions();
    }

    /// <summary>
    /// A cache hit returns the model with Pending false and also records it as the last model. On a
    /// miss it returns the previous model marked pending, and starts an evaluation only if this
    /// input key is not already being evaluated.
    /// </summary>
    private (CableWinderModel? Model, bool Pending) CableWinderModelFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var cached = CableWinderParameterResolver.TryCached(values);
        if (cached is not null)
        {
            _windLastModel = cached;
            return (cached, false);
        }
        var key = CableWinderParameterResolver.InputKey(values);
        if (key != _windEvalKey && _windPanel is { } vm)
        {
            // Cancels the earlier evaluation so at most one evaluation started here is still
            // wanted at a time.
            _windEvalCancel?.Cancel();
            var source = _windEvalCancel = new CancellationTokenSource();
            _windEvalKey = key;
            // Copies the entries into a new dictionary so later changes to the caller's collection
            // do not reach the worker thread.
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _windEvaluation = EvaluateCableWinderInBackgroundAsync(vm, snapshot, key, source.Token);
        }
        return (_windLastModel, true);
    }

    private async Task EvaluateCableWinderInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        string key,
        CancellationToken token)
    {
        try
        {
            var evaluated = await Task.Run(
                () => CableWinderParameterResolver.EvaluateCached(values, token),
                token);
            // Drops the result if it was cancelled, if the panel was replaced, or if a newer key
            // has started since.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _windPanel) || _windEvalKey != key)
                return;
            _windLastModel = evaluated;
            // Clearing the key means a later miss with the same inputs starts a new evaluation
            // rather than assuming one is still running.
            _windEvalKey = null;
            vm.RefreshResolution();
            RefreshCableWinderPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Fixes are looked for only when the model has geometry but is invalid; otherwise an empty,
    /// non-pending list comes back. Results are reused while the input key matches.
    /// </summary>
    private (IReadOnlyList<CableWinderFix> Fixes, bool Pending) CableWinderFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CableWinderModel model)
    {
        if (model.IsValid || !model.HasGeometry)
            return (Array.Empty<CableWinderFix>(), false);
        var key = CableWinderParameterResolver.InputKey(values);
        if (_windFixes is { } cached && cached.Key == key) return (cached.Fixes, false);
        // A search starts when none is running (its cancel source is cleared on completion) or
        // when the key has changed since the last search.
        if (_windPanel is { } vm && (_windFixCancel is null || _windFixKey != key))
        {
            _windFixCancel?.Cancel();
            var source = _windFixCancel = new CancellationTokenSource();
            _windFixKey = key;
            var snapshot = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            _windFixTask = FindCableWinderFixesAsync(vm, snapshot, model, key, source.Token);
        }
        return (Array.Empty<CableWinderFix>(), true);
    }

    private async Task FindCableWinderFixesAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        CableWinderModel model, string key, CancellationToken token)
    {
        try
        {
            var fixes = await Task.Run(
                () => CableWinderParameterResolver.Fixes(values, model, token), token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _windPanel)
                || _windFixKey != key) return;
            _windFixes = (key, fixes);
            _windFixCancel = null;
            RefreshCableWinderPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Finishing a task can start another one through the refresh calls, so this repeats up to 8
    /// times. It stops once neither task field changed during a pass.
    /// </summary>
    internal async Task WaitCableWinderBackgroundAsync()
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var evaluation = _windEvaluation;
            var fixes = _windFixTask;
            // The empty continuation absorbs faults and cancellation, so waiting never throws
            // here.
            await Task.WhenAll(evaluation, fixes).ContinueWith(static _ => { }, TaskScheduler.Default);
            // Yields so that work posted by the finished tasks can run before the fields are
            // compared.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _windEvaluation) && ReferenceEquals(fixes, _windFixTask)) return;
        }
    }

    private static ViewportDimensionGroupOption[] CableWinderDimensionGroups =>
        DimensionGroups("cablewinder",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("bare", "CableWinder.Dim.Group.Bare"),
            ("wind", "CableWinder.Dim.Group.Wind"),
            ("ends", "CableWinder.Dim.Group.Ends"));

    /// <summary>
    /// An open winder edit targets its own item. Any other template editor being open gives null.
    /// Otherwise the target must be exactly one selected item whose part set uses the cable winder
    /// template.
    /// </summary>
    private Guid? CableWinderDimensionTarget()
    {
        if (_windEdit is not null) return _windItemId;
        if (_pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null
            || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null
            || _plnEdit is not null || _pltEdit is not null || _shwEdit is not null
            || _tcapEdit is not null || _kplEdit is not null || _lhkEdit is not null
            || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null
            || _sdhEdit is not null || _hphEdit is not null || _clipEdit is not null || _standEdit is not null
            || _lidEdit is not null || _penEdit is not null || _trayEdit is not null
            || _boxEdit is not null || _doorEdit is not null || _labelEdit is not null
            || _deskEdit is not null || _nameplateEdit is not null
            || _selectedDesignItemIds is not { Length: 1 } selected)
            return null;
        var id = selected[0];
        return _session.FindPartSetByItem(id, true)?.Instance.TemplateId == "stands-holders.cable-winder"
            ? id : null;
    }

    /// <summary>
    /// Without an open edit the auto group shows the bare part; while editing it follows the last
    /// edited field or tab.
    /// </summary>
    private string CableWinderAutoGroup => _windEdit is null ? "bare" : _windLastFieldGroup;

    /// <summary>
    /// No banner appears when nothing is being edited or the current result can be used. While
    /// building, the building text is shown; otherwise it shows the committed version, or preview
    /// text if a preview result exists.
    /// </summary>
    private string? CableWinderDimensionBanner()
    {
        var edit = _windEdit;
        if (edit is null || edit.CanUseCurrentResult) return null;
        if (edit.State != TemplateEditState.Building)
        {
            if (edit.Committed is { } old) return CadTexts.Format(
                "CableWinder.Dim.Banner.Committed", old.ResultVersion);
            return _windResult is null ? null : CadTexts["CableWinder.Dim.Banner.Preview"];
        }

        return CadTexts["CableWinder.Dim.Banner.Building"];
    }

    /// <summary>
    /// Returns null when the item is missing, hidden or has no geometry. It also returns null when
    /// the model is not yet cached; in that case warm is called with the parameters so a later call
    /// can find it.
    /// </summary>
    internal static ViewportDimensionSet? BuildCableWinderDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView, bool referenceShown,
        int? demoProgress, bool fullTails, Action<IReadOnlyDictionary<string, TemplateParameterValue>>? warm = null,
        System.Numerics.Matrix4x4? observe = null, bool section = false)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "stands-holders.cable-winder");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        var target = map.Object;
        var captured = map.Size;
        var values = instance.Parameters;
        var model = CableWinderParameterResolver.TryCached(values);
        if (model is null) { warm?.Invoke(values); return null; }
        if (!model.HasGeometry || model.Shape is not { } shape) return null;
        var current = target.Transform.Size;
        // Per-axis ratio of the current size to the size captured with the template. For example,
        // X captured at 100 and now 120 gives 1.2, which marks the part as scaled; deviations up
        // to 1e-4 are ignored.
        var scale = new Vector3((float)(current.X / captured.X), (float)(current.Y / captured.Y),
            (float)(current.Z / captured.Z));
        var scaled = Math.Abs(scale.X - 1) > 1e-4 || Math.Abs(scale.Y - 1) > 1e-4
            || Math.Abs(scale.Z - 1) > 1e-4;
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();

        // Maps template-local coordinates to world space, then into the observe frame when one is
        // given.
        Vector3 ToWorld(double x, double y, double z)
        {
            var point = map.Point(x, y, z);
            return observe is { } view ? Vector3.Transform(point, view) : point;
        }

        void Line(string suffix, string label, (double x, double y, double z) from,
            (double x, double y, double z) to, (double x, double y, double z) offset, double nominal)
        {
            var value = Math.Sqrt((to.x - from.x) * (to.x - from.x) + (to.y - from.y) * (to.y - from.y)
                + (to.z - from.z) * (to.z - from.z));
            // Written as a negated comparison so NaN lengths are skipped along with zero lengths.
            if (!(value > 0)) return;
            var start = ToWorld(from.x, from.y, from.z);
            // The label shows the measured length; when scaled it adds the template value.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, ToWorld(to.x, to.y, to.z),
                ToWorld(from.x + offset.x, from.y + offset.y, from.z + offset.z) - start,
                label + " " + WindMm(value) + " mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", WindMm(nominal)) : ""),
                $"{map.Object.Id:N}:cablewinder:{suffix}"));
        }

        void Leader(string suffix, (double x, double y, double z) from,
            (double x, double y, double z) to, string label)
        {
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, ToWorld(from.x, from.y, from.z), ToWorld(to.x, to.y, to.z),
                Vector3.Zero, label, $"{map.Object.Id:N}:cablewinder:{suffix}"));
        }

        // The envelope's Z extent is the part height, used as the top face for leaders.
        var m = shape.Envelope[2];
        double minX, maxX, minY, maxY;
        // Flat models take their bounds from the outline loop; other models use a square of side
        // twice the flange radius.
        if (model.Flat && shape.Loop is { Count: > 0 } loop)
        {
            minX = loop.Min(v => v.P.X);
            maxX = loop.Max(v => v.P.X);
            minY = loop.Min(v => v.P.Y);
            maxY = loop.Max(v => v.P.Y);
        }
        else
        {
            minX = minY = -shape.FlangeR;
            maxX = maxY = shape.FlangeR;
        }
        // The label offset scales with the larger extent but stays between 5 and 10 model units.
        var w = Math.Clamp(Math.Max(maxX - minX, maxY - minY) * Stencil2DBridgeWidthStep, 5d, 10d);
        var unit = CableWinderParameterResolver.E(values, "unit");
        string title;
        switch (group)
        {
            case "wind":
                title = UiTexts["CableWinder.Dim.Group.Wind"];
                var lanes = model.Lanes;
                // Each leader is added only when its data exists, so a partly evaluated model
                // gives fewer labels.
                if (lanes is not null)
                {
                    Leader("wind.lanes", (0, 0, m), (0, minY - w, m + w), UiTexts.Format("CableWinder.Dim.Lanes", lanes.N,
                        CableWinderParameterResolver.F(Math.Round(lanes.Pitch, 3)),
                        CableWinderParameterResolver.F(Math.Round(lanes.Usable, 3))));
                    Leader("wind.first", (maxX, 0, m / 2), (maxX + w, 0, m + w), UiTexts.Format("CableWinder.Dim.First",
                        CableWinderParameterResolver.F(Math.Round(lanes.MinR, 3)),
                        CableWinderLength(lanes.FirstTurn, unit)));
                    Leader("wind.layers", (minX, 0, m), (minX - w, 0, m + w), UiTexts.Format("CableWinder.Dim.Layers", lanes.J));
                }
                var used = model.Path?.Used;
                if (used is not null) Leader("wind.turns", (0, maxY, m), (0, maxY + w, m + w), UiTexts.Format("CableWinder.Dim.Turns",
                    CableWinderParameterResolver.F(Math.Round(used.Turns, 2)), used.TurnsInt, used.Layers));
                var pack = model.Path?.PackageBox;
                if (pack is { } box) Leader("wind.package", (box.Item2.X, box.Item2.Y, box.Item2.Z),
                    (box.Item2.X + w, box.Item2.Y + w, box.Item2.Z + w), UiTexts.Format("CableWinder.Dim.Package",
                    CableWinderParameterResolver.F(Math.Round(model.Package[0], 2)), CableWinderParameterResolver.F(Math.Round(model.Package[1], 2)),
                    CableWinderParameterResolver.F(Math.Round(model.Package[2], 2))));
                var cross = model.Path?.Cross;
                // Only the first crossing's separation is labelled.
                if (cross is not { Count: > 0 }) break;
                Leader("wind.cross", (0, 0, m), (w, w, m + w), UiTexts.Format("CableWinder.Dim.Cross", CableWinderParameterResolver.F(Math.Round(cross[0].Separation, 3))));
                break;
            case "ends":
                title = UiTexts["CableWinder.Dim.Group.Ends"];
                foreach (var clip in model.Clips())
                {
                    // Flat models put every clip on the top face; otherwise only clips at the
                    // "top" site are, and the others sit at z 0. Each leader runs back against the
                    // clip's inward direction.
                    var cz = model.Flat ? m : clip.Site == "top" ? m : 0;
                    Leader($"ends.{clip.End}", (clip.Center.X, clip.Center.Y, cz),
                        (clip.Center.X - clip.Inward.X * w, clip.Center.Y - clip.Inward.Y * w, cz + w * .6),
                        UiTexts.Format("CableWinder.Dim.Clip", clip.End, CableWinderParameterResolver.F(Math.Round(clip.D, 3)),
                            CableWinderParameterResolver.F(Math.Round(clip.W, 3)), CableWinderParameterResolver.F(Math.Round(clip.C, 3))));
                }
                break;
            // Covers "bare", "auto" and any unrecognized group.
            default:
                title = UiTexts["CableWinder.Dim.Group.Bare"];
                Line("bare.x", UiTexts["CableWinder.Dim.X"], (minX, minY, 0), (maxX, minY, 0),
                    (0, -w, 0), shape.Envelope[0]);
                Line("bare.y", UiTexts["CableWinder.Dim.Y"], (maxX, minY, 0), (maxX, maxY, 0),
                    (w, 0, 0), shape.Envelope[1]);
                Line("bare.z", UiTexts["CableWinder.Dim.Z"], (minX, maxY, 0), (minX, maxY, m),
                    (-w * .8, 0, 0), shape.Envelope[2]);
                // Style-specific features are added after the overall X, Y and Z; any other style
                // gets drum and winding-window dimensions.
                switch (model.Style)
                {
                    case "S01": Line("bare.inner", UiTexts["CableWinder.Dim.EarInner"], (-shape.Xi, 0, m), (shape.Xi, 0, m), (0, 0, w * .6), 2 * shape.Xi);
                        Line("bare.waist", UiTexts["CableWinder.Dim.Waist"], (0, -shape.W2, m), (0, shape.W2, m), (0, 0, w * 1.2), 2 * shape.W2); break;
                    case "S02": Line("bare.notch", UiTexts["CableWinder.Dim.Notch"], (shape.A2 - shape.Nd, 0, m), (shape.A2, 0, m), (0, 0, w * .6), shape.Nd);
                        Line("bare.notchWidth", UiTexts["CableWinder.Dim.NotchWidth"], (shape.A2, -shape.Nh, m), (shape.A2, shape.Nh, m), (w * .6, 0, 0), 2 * shape.Nh); break;
                    case "S03": Line("bare.arm", UiTexts["CableWinder.Dim.Arm"], (shape.A2 * .6, -shape.H2, m), (shape.A2 * .6, shape.H2, m), (0, 0, w * .6), 2 * shape.H2); break;
                    default: Line("bare.drum", UiTexts["CableWinder.Dim.Drum"], (-shape.DrumR, 0, m / 2), (shape.DrumR, 0, m / 2), (0, -shape.FlangeR - w, 0), 2 * shape.DrumR);
                        Line("bare.win", UiTexts["CableWinder.Dim.Win"], (shape.FlangeR, 0, shape.Tf), (shape.FlangeR, 0, shape.Tf + shape.Win), (w, 0, 0), shape.Win); break;
                }
                break;
        }
        // References are omitted when an observe matrix is given. The "ends" group always asks for
        // full cable tails.
        if (referenceShown && observe is null) references.AddRange(CableWinderReferences(model,
            ToWorld, demoProgress, fullTails || group == "ends", section,
            instance.Parameters));
        return new ViewportDimensionSet(itemId, group, title, items, references, null);
    }

    /// <summary>
    /// Skips warming when the key matches the last warm request; the task is started without being
    /// awaited.
    /// </summary>
    private void WarmCableWinder(IReadOnlyDictionary<string, TemplateParameterValue> parameters)
    {
        var key = CableWinderParameterResolver.InputKey(parameters);
        if (key == _windWarmKey) return;
        _windWarmKey = key;
        var snapshot = parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        WarmCableWinderAsync(snapshot, key);
    }
}
