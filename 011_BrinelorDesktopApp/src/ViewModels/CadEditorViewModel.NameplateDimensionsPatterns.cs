/*
 * Keeps the nameplate template's settings panel, preview dimensions and pattern imports in step
 * with the CAD document, and remembers a size for each outline shape. ReloadNameplateFrom adopts
 * an instance as the committed result and clears pending drafts. If the font key changed, it then
 * starts RestoreNameplateFontAsync, which applies the found face only if the same edit session and
 * revision are still current. BuildNameplateDimensions locates the nameplate through NameplateOf
 * and hands one shared argument block to the outline, hole or content helpers. Import-slot
 * parameters are not stored as template values but in _nameplatePatternSources, which
 * NameplatePatternValues and SetNameplatePatternValues translate in both directions.
 */
using System;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DoorSign;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using System.IO.Compression;
using AppViewModels = Brinelor.Desktop.App.ViewModels;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancels any pending delayed work before touching the session. It then stores the instance's
    /// outline, pattern and sources, clears every draft error and notifies the panel. The instance
    /// is accepted and confirmed as committed under a build ticket for its own fingerprint, so no
    /// rebuild is queued, and the candidate and ticket are cleared.
    /// </summary>
    private void ReloadNameplateFrom(
        TemplateEditSession<CadTemplateInstance> edit,
        TemplateSettingsViewModel vm,
        CadTemplateInstance instance)
    {
        _nameplateDelay?.Cancel();
        edit.Invalidate();
        // Must be computed before the outline field is overwritten below. When no outline was
        // stored yet, the left side is null, so any non-null instance key counts as a change.
        var identityChanged = _nameplateOutline?.Font.Key != instance.TextOutline.Font.Key;
        SetNameplateValues(instance.Parameters);
        _nameplateOutline = instance.TextOutline;
        _nameplatePattern = instance.Pattern;
        // The copy uses ordinal keys, and a null source map becomes an empty dictionary, so later
        // lookups and removals never need a null check.
        _nameplatePatternSources = instance.PatternSources?.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // Dropping the face makes the capabilities passed to TryAccept report no resolved face
        // until the asynchronous restore finds one.
        if (identityChanged) _nameplateFace = null;
        _nameplateUpdating = true;
        try
        {
            // The keys are copied first, so the loop still works if ResolveDraft removes entries
            // from DraftErrors; the flag is reset in finally even if a notification throws.
            foreach (var id in edit.DraftErrors.Keys.ToArray())
            {
                edit.ResolveDraft(id);
                vm.NotifyDraft(id, false, null, null);
            }
        }
        finally { _nameplateUpdating = false; }
        var ticket = edit.BeginBuild(instance.InputFingerprint).Ticket;
        edit.TryAccept(ticket, instance, true, new TemplateResultCapabilities(_nameplateFace is not null, true));
        edit.ConfirmCommitted(instance);
        _nameplateCandidate = null;
        _nameplateTicket = null;
        // Started without awaiting; the task re-checks the session itself before applying
        // anything.
        if (identityChanged) _ = RestoreNameplateFontAsync(edit, instance);
        vm.IsApplied = true; vm.IsBuilding = false;
        vm.SetStatusResource("Nameplate.Ui.Synchronized");
        UpdateNameplateEligibility();
        RefreshNameplatePatternBlocks();
    }

    /// <summary>
    /// Restores the committed snapshot only when one exists, no draft has errors, and both maps
    /// have the same count with every value Equals its committed counterpart. Because of
    /// short-circuiting, TryRestoreCommitted is called only after all of these pass, and its own
    /// result decides the final answer.
    /// </summary>
    private static bool RestoreCommittedIfUnchanged<TSnapshot>(
        TemplateEditSession<TSnapshot> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue>? committed)
        where TSnapshot : class
        => committed is not null
           && edit.DraftErrors.Count == 0
           && values.Count == committed.Count
           && values.All(p => committed.TryGetValue(p.Key, out var old) && Equals(old, p.Value))
           && edit.TryRestoreCommitted();

    /// <summary>
    /// Uses the resolved face's display name only when its family and face both match the outline;
    /// otherwise the resource text is formatted with the outline's family and face.
    /// </summary>
    private DesktopDisplayMessage NameplateFontSummary(TemplateTextOutline outline)
    {
        var face = _nameplateFace;
        return face is not null && face.Family == outline.Font.Family && face.Face == outline.Font.Face
            ? DesktopDisplayMessage.Raw(face.DisplayName)
            : DesktopDisplayMessage.Resource(
                "Nameplate.Ui.FontSummary",
                outline.Font.Family,
                outline.Font.Face);
    }

    /// <summary>
    /// A null map counts as empty. For a null a and an empty b, the counts are 0 and 0, so the
    /// result is true. For an empty a and a null b, All over no entries is true without ever
    /// dereferencing b. Otherwise every key of a must map to the same ordinal string in b.
    /// </summary>
    private static bool SamePatternSources(
        IReadOnlyDictionary<string, string>? a,
        IReadOnlyDictionary<string, string>? b)
        => (a?.Count ?? 0) == (b?.Count ?? 0)
           && (a is null || a.All(p => b!.TryGetValue(p.Key, out var other) && other == p.Value));

    private async Task RestoreNameplateFontAsync(
        TemplateEditSession<CadTemplateInstance> edit,
        CadTemplateInstance instance)
    {
        // Captured before the await so the check below can tell whether the edit moved on while
        // the font search ran.
        var revision = edit.Revision;
        var face = await _nameplateFonts.FindAsync(instance.TextOutline.Font);
        // Switching items, resetting, or superseding the edit makes this load
        // stale. A stable committed identity is never overwritten by a match
        // found for a different request.
        if (!ReferenceEquals(edit, _nameplateEdit) || edit.Revision != revision || TemplateSettings is not { } vm) return;
        // Both the working face and the resolved face take the result, including null when no
        // match was found.
        _nameplateFace = face; _nameplateResolvedFace = face;
        _nameplateUpdating = true;
        try { vm.Fields["fontIdentity"].SelectedFont = face; }
        finally { _nameplateUpdating = false; }
        // When no face was found, the summary names only the requested family, using the
        // missing-font resource.
        vm.Fields["fontIdentity"].SetFontSummary(
            face is null
                ? DesktopDisplayMessage.Resource("Nameplate.Ui.FontMissingSummary", instance.TextOutline.Font.Family)
                : DesktopDisplayMessage.Raw(face.DisplayName));
    }

    /// <summary>
    /// For each graphic field, the allowed values come from the template definition's parameter
    /// with the same id; Single throws if none or several match. Pattern choices keep "none" plus
    /// only the patterns the library reports as available. Each option's automation id is the
    /// field's id and the choice id joined by a dot.
    /// </summary>
    private static void FillNameplateChoices(TemplateSettingsViewModel vm)
    {
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var values = NameplateTemplateDefinition.Definition.Parameters
                .Single(p => p.Id == field.Parameter.Id).AllowedValues;
            if (field.Parameter.Id == "pattern")
                values = [.. values.Where(id => id == "none" || NameplatePatternLibrary.IsAvailable(id))];

            field.GraphicOptions = values
                .Select(id => new TemplateSettingsGraphicOption(
                    id,
                    NameplateChoiceLabel(id), null, field.AutomationId + "." + id))
                .ToArray();
            field.RefreshResources();
        }
    }

    /// <summary>
    /// Only the listed ids get a localized label from the Nameplate.Choice keys; any other id is
    /// shown as it stands.
    /// </summary>
    private static string NameplateChoiceLabel(string id) => id switch
    {
        "rounded-rectangle" or "capsule" or "ellipse" or "circle" or "chamfered" or "text-left"
            or "arch" or "bone" or "heart" or "pattern-left" or "text-top" or "pattern-top"
            => ControlLanguageSubscription.ResolveTexts()[$"Nameplate.Choice.{id}"],
        _ => id
    };

    private static ViewportDimensionGroupOption[] NameplateDimensionGroups
        => DimensionGroups(
            "nameplate",
            ("auto", "Template.Dim.Group.Auto"),
            ("outline", "Template.Dim.Group.Outline"),
            ("hole", "Template.Dim.Group.Hole"),
            ("content", "Template.Dim.Group.Content"));

    /// <summary>
    /// While a nameplate edit is open, the target is the item owning that edit's instance, or null
    /// if it is no longer in the preview. Otherwise a target exists only when no other template
    /// edit is open and exactly one design item is selected that owns a nameplate.
    /// </summary>
    private Guid? NameplateDimensionTarget()
    {
        var document = _session.PreviewDocument;
        if (_nameplateEdit is { } edit)
            return NameplateOf(document, instanceId: edit.InstanceId) is var target && target.HasValue
                ? target.Value.ItemId
                : null;
        if (_pcoEdit is null && _plqEdit is null && _hpdEdit is null && _pfrEdit is null
            && _ffgEdit is null && _pclEdit is null && _plnEdit is null && _pltEdit is null
            && _shwEdit is null && _tcapEdit is null && _kplEdit is null && _lhkEdit is null
            && _bgcEdit is null && _tbrEdit is null && _srkEdit is null && _sdhEdit is null
            && _hphEdit is null && _windEdit is null && _clipEdit is null && _standEdit is null
            && _lidEdit is null && _doorEdit is null && _labelEdit is null && _boxEdit is null
            && _trayEdit is null && _penEdit is null && _deskEdit is null
            && _selectedDesignItemIds is { Length: 1 } selected)
        {
            var itemId = selected[0];
            return NameplateOf(document, itemId: itemId) is not null ? itemId : null;
        }
        return null;
    }

    /// <summary>
    /// Without an open edit the automatic group is the outline; during an edit it follows the group
    /// of the last field changed.
    /// </summary>
    private string NameplateAutoGroup() => _nameplateEdit is null ? "outline"
        : _nameplateLastFieldGroup;

    /// <summary>
    /// No banner while there is no edit, while the current result is usable, or during a build.
    /// Otherwise the text depends on whether a committed result exists to fall back on.
    /// </summary>
    private string? NameplateDimensionBanner()
    {
        var edit = _nameplateEdit;
        if (edit is null || edit.CanUseCurrentResult || edit.State == TemplateEditState.Building)
            return null;
        return edit.Committed is null
            ? CadTexts["Template.Dim.Banner.Preview"]
            : CadTexts["Template.Dim.Banner.Committed"];
    }

    /// <summary>
    /// Unlisted fields fall to "outline". For example, "holeMargin" gives "hole", "tracking" gives
    /// "content", and "width" gives "outline".
    /// </summary>
    internal static string NameplateFieldGroup(string field) => field switch
    {
        "holeEnabled" or "holeKind" or "holePosition" or "holeDiameter" or "holeMargin" => "hole",
        "textX" or "textY" or "textRaise" or "patternX" or "patternY" or "patternRaise"
            or "patternSize" or "textSize" or "textSizeMode" or "tracking"
            or "text" or "pattern" or "patternResource" or "patternRotation"
            or "alignment" or "fontIdentity" or "layout" => "content",
        _ => "outline"
    };

    /// <summary>
    /// Scans the procedural nodes in order and returns the first nameplate node that passes the
    /// optional instance filter and whose derived template object exists in the document with an
    /// owning item. The object id is built from the program id, the node id and "template_" plus
    /// the node id. If an itemId is given, the owner must equal it. Returns null when the document
    /// has no procedural state.
    /// </summary>
    internal static (CadTemplateInstance Instance, Guid FeatureObjectId, Guid ItemId)?
        NameplateOf(CadDocument document, Guid? itemId = null, Guid? instanceId = null)
    {
        var state = document.Procedural;
        if (state is null) return null;
        foreach (var node in state.Program.Nodes)
        {
            var instance = node.Template;
            if (instance is null || instance.TemplateId != NameplateTemplateDefinition.Definition.Id) continue;
            if (instanceId is { } expectedInstance && instance.InstanceId != expectedInstance) continue;
            var objectId = CadProceduralGraph.ObjectId(state.Program.Id, node.Id, "template_" + node.Id);
            if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId is { } owner
                && (!itemId.HasValue || owner == itemId.Value))
                return (instance, objectId, owner);
        }
        return null;
    }

    /// <summary>
    /// Returns null when there is no nameplate on the item, the world mapping is missing or the
    /// item is hidden, or the generator throws NameplateGenerationException. Any group other than
    /// "hole" or "content" draws the outline and is reported as "outline".
    /// </summary>
    internal static ViewportDimensionSet? BuildNameplateDimensions(
        CadDocument document, Guid itemId, string group, bool assemblyView)
    {
        if (NameplateOf(document, itemId) is not { } found) return null;
        var (instance, objectId, _) = found;
        var map = ViewportWorldMapping.Create(document, itemId, objectId, instance.FinalMesh, assemblyView);
        if (map is not { Item.IsVisible: true }) return null;
        NameplateLayout layout;
        try
        {
            // The layout is obtained through NameplateLayouts.GetValue, keyed by the instance,
            // with a factory that runs the generator on its parameters, outline and pattern.
            layout = NameplateLayouts.GetValue(instance, i => NameplateGenerator.Layout(
                i.Parameters, i.TextOutline, i.Pattern));
        }
        catch (NameplateGenerationException) { return null; }
        var p = instance.Parameters;
        var t = Number("thickness");
        var main = NameplatePlanarGeometry.Bounds(layout.Main);
        // The larger side of the main bounds is scaled by the step and clamped, so the gap is
        // never below 4 or above 12.
        var gap = Math.Clamp(Math.Max(main.Width, main.Height) * Stencil2DBridgeWidthStep, 4, 12);
        var items = new List<ViewportDimension>();
        var args = new NameplateDimensionArgs { v = p, map = map, items = items, layout = layout, main = main, t = t, gap = gap, instance = instance };
        string defaultGroup;
        switch (group)
        {
            case "hole":
                // With no holes in the layout, the heading says so; the ear hole kind gets its own
                // heading.
                defaultGroup = layout.Holes.Count == 0 ? UiTexts["Nameplate.Dim.HoleNone"]
                    : Choice("holeKind") == "ear" ? UiTexts["Nameplate.Dim.HoleEar"]
                    : UiTexts["Template.Dim.Group.Hole"];
                Holes(); break;
            case "content":
                defaultGroup = UiTexts["Template.Dim.Group.Content"] + ContentSuffix();
                Content(); break;
            default:
                defaultGroup = UiTexts["Template.Dim.Group.Outline"]; Outline(); break;
        }
        return new(itemId,
            (group == "hole" || group == "content") ? group : "outline",
            defaultGroup, items, [], null);
        // These casts throw if a parameter is missing or holds a different value type.
        double Number(string id) => ((TemplateNumberValue)p[id]).Value;
        string Choice(string id) => ((TemplateEnumValue)p[id]).Value;
        // The helpers share the parameter values, mapping, list, layout, main bounds, base
        // thickness and gap through one argument block.
        void Outline() => Base(ref args);
        void Holes() => Hole(ref args);
        string ContentSuffix() => string.Empty;
        void Content() => CadEditorViewModel.Content(ref args);
    }

    /// <summary>
    /// Intersects a straight line with every closed ring edge (the modulo joins the last point to
    /// the first). The line is x = at when vertical is true, otherwise y = at, and the method
    /// returns the lowest and highest crossing along the other axis. For the square
    /// (0,0),(10,0),(10,10),(0,10) with vertical true and at 5, the two horizontal edges cross at
    /// y=0 and y=10, giving (0,10).
    /// </summary>
    private static (double Start, double End) Span(
        System.Numerics.Vector2[][] rings, bool vertical, double at)
    {
        var from = double.PositiveInfinity;
        var to = double.NegativeInfinity;
        foreach (var currentRing in rings)
            for (var index = 0; index < currentRing.Length; index++)
            {
                var a = currentRing[index];
                var b = currentRing[(index + 1) % currentRing.Length];
                var ak = vertical ? a.X : a.Y;
                var bk = vertical ? b.X : b.Y;
                // Skips edges lying wholly on one side of the line, and edges whose ends are
                // within tolerance of each other on the cut axis, which also avoids dividing by
                // nearly zero below.
                if ((ak - at) * (bk - at) > 0
                    || Math.Abs(ak - bk) < SplitCollarAxisRotationTolerance)
                    continue;
                var ratio = (at - ak) / (bk - ak);
                var crossing = vertical
                    ? a.Y + ratio * (b.Y - a.Y) : a.X + ratio * (b.X - a.X);
                from = Math.Min(from, crossing);
                to = Math.Max(to, crossing);
            }
        // With no crossing, from stays infinite and the result is (0,0).
        return double.IsFinite(from) ? (from, to) : (0, 0);
    }

    /// <summary>
    /// Samples 79 interior positions, at from + (to - from) * i / 80 for i = 1 to 79, so 0 to 80
    /// samples 1 through 79. A sample replaces the best only when its span is wider by more than
    /// the tolerance, so near-ties keep the earlier position. If nothing qualifies, the result is
    /// (from, 0, 0).
    /// </summary>
    private static (double At, double Start, double End) Widest(
        System.Numerics.Vector2[][] rings, bool vertical, double from, double to)
    {
        var best = (at: from, start: 0d, end: 0d);
        for (var i = 1; i < 80; i++)
        {
            var at = from + (to - from) * i / 80;
            var span = Span(rings, vertical, at);
            if (span.End - span.Start > best.end - best.start
                + SplitCollarAxisRotationTolerance)
                best = (at, span.Start, span.End);
        }
        return best;
    }

    /// <summary>
    /// Null unless both an edit and a panel are open. The host exposes a single face, "front", with
    /// the pattern field "pattern", and routes value reads, writes and field changes to this class.
    /// </summary>
    private PatternEditorHost? NameplatePatternHost()
    {
        if (_nameplateEdit is not { } edit || _nameplatePanel is not { } panel) return null;
        return new PatternEditorHost(
            "Design.Nameplate",
            CadTexts["Template.DefaultName.Nameplate"],
            edit.InstanceId,
            panel,
            _doorImportEditor,
            NameplatePatternValues,
            SetNameplatePatternValues,
            field => NameplateFieldChanged(this, field),
            _ => "front",
            (_, _) => "front",
            _ => "pattern",
            ["front"],
            _ => CadTexts["Nameplate.Pattern.Face"],
            _ => { },
            "pattern");
    }

    /// <summary>
    /// Every import slot gets a text parameter, holding an empty string when no source is stored
    /// for it.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> NameplatePatternValues()
    {
        var values = NameplateValues();
        foreach (var slot in DoorSignTemplateDefinition.ImportPatternIds)
            values[DoorSignParameterResolver.ImportParameter(slot)] =
                new TemplateTextValue(_nameplatePatternSources.GetValueOrDefault(slot, string.Empty));
        return values;
    }

    /// <summary>
    /// Updates for import-slot parameters only change _nameplatePatternSources. All other updates
    /// are collected and passed to SetNameplateValues, which is skipped when none remain.
    /// </summary>
    private void SetNameplatePatternValues(IReadOnlyDictionary<string, TemplateParameterValue> updates)
    {
        var values = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var (id, value) in updates)
        {
            var slot = DoorSignTemplateDefinition.ImportPatternIds
                .FirstOrDefault(s => DoorSignParameterResolver.ImportParameter(s) == id);
            if (slot is null)
            {
                values[id] = value;
                continue;
            }
            // A non-text value is treated as an empty source, which removes the slot's entry.
            var source = value is TemplateTextValue text ? text.Value : string.Empty;
            if (source.Length == 0) _nameplatePatternSources.Remove(slot);
            else _nameplatePatternSources[slot] = source;
        }
        if (values.Count > 0) SetNameplateValues(values);
    }

    /// <summary>
    /// Returns null when the slot has no source or when building the region throws
    /// InvalidDataException or DoorSignGenerationException; other exceptions propagate.
    /// </summary>
    private TemplateVectorRegion? NameplateImportedRegion(string slot)
    {
        try
        {
            var source = DoorSignParameterResolver.ImportedSource(NameplatePatternValues(), slot);
            return source is not null ? DoorSignPatternRegion.Build(source, slot) : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or DoorSignGenerationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for no sources, otherwise a separate copy, so later edits to the live map do
    /// not change the snapshot.
    /// </summary>
    private IReadOnlyDictionary<string, string>? NameplatePatternSourcesSnapshot()
        => _nameplatePatternSources.Count == 0
            ? null
            : new Dictionary<string, string>(_nameplatePatternSources, StringComparer.Ordinal);

    private void RefreshNameplatePatternBlocks()
    {
        if (NameplatePatternHost() is not { } host) return;
        var tools = PatternTools(host, "front");
        // With no pattern selected, "none" is used, which is not an import slot, so imported is
        // false.
        var pattern = host.Panel.Fields["pattern"].Parameter.SelectedOption ?? "none";
        var imported = DoorSignTemplateDefinition.ImportPatternIds.Contains(pattern);
        tools.Caption = CadTexts["Nameplate.Pattern.Caption"];
        tools.Actions = PatternToolActions(host, "front", pattern, imported);
        RefreshPatternOptions(host, "front");
        host.Panel.SetBlock("pattern-tools", tools);
        RefreshPatternEditorBlock(host);
    }

    /// <summary>
    /// Circle and heart are the special shapes; every other shape shares one general size.
    /// </summary>
    private static bool IsGeneralNameplateShape(string shape) => shape is not ("circle" or "heart");

    /// <summary>
    /// If the current shape is special, the general size starts from the template defaults instead
    /// of the current size.
    /// </summary>
    private void ResetNameplateShapeSizes(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        _nameplateShapeSizes.Clear();
        _nameplateShape = ((TemplateEnumValue)values["shape"]).Value;
        var size = NameplateSize(values);
        var defaults = NameplateTemplateDefinition.CreateDefaults();
        _nameplateGeneralSize = IsGeneralNameplateShape(_nameplateShape) ? size : NameplateSize(defaults);
    }

    /// <summary>
    /// On a shape change, the outgoing size is remembered under the previous shape. A remembered
    /// size for the new shape wins. Otherwise a circle uses the general width clamped to 30..80 on
    /// both sides, and a heart uses NameplateHeartSize. For a general size of (100, 40), switching
    /// to a circle gives (80, 80), and switching back restores (100, 40).
    /// </summary>
    private void ApplyNameplateShapeSize(Dictionary<string, TemplateParameterValue> values)
    {
        var shape = ((TemplateEnumValue)values["shape"]).Value;
        var current = NameplateSize(values);
        var previous = _nameplateShape;
        if (previous is not null && previous != shape)
        {
            _nameplateShapeSizes[previous] = current;
            if (IsGeneralNameplateShape(previous)) _nameplateGeneralSize = current;
        }
        _nameplateShape = shape;
        var side = Math.Clamp(_nameplateGeneralSize.Item1, 30d, 80d);
        var target = _nameplateShapeSizes.TryGetValue(shape, out var remembered)
            ? remembered
            : shape switch
            {
                "circle" => (side, side),
                "heart" => NameplateHeartSize,
                _ => _nameplateGeneralSize
            };
        // Nothing is written when the target already matches, so SetNameplateValues is not called.
        if (target.Item1 == current.Item1 && target.Item2 == current.Item2) return;
        values["width"] = new TemplateNumberValue(target.Item1);
        values["height"] = new TemplateNumberValue(target.Item2);
        SetNameplateValues(values);
    }

    private static (double, double) NameplateSize(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => (((TemplateNumberValue)values["width"]).Value, ((TemplateNumberValue)values["height"]).Value);

    public bool IsNapkinRingOpen => _nkrEdit is not null;

    public Guid? NapkinRingInstanceId => _nkrEdit?.InstanceId;

    internal IReadOnlyDictionary<string, Guid> NapkinRingItemIds => _nkrItemIds;

    /// <summary>
    /// The token captures the napkin ring edit, panel, project owner and draft generation as they
    /// are at the moment of the call.
    /// </summary>
    internal NapkinRingOwnerToken NapkinRingOwnerNow()
        => new(_nkrEdit, _nkrPanel, CadProjectOwner, _nkrDraftGeneration);
}
