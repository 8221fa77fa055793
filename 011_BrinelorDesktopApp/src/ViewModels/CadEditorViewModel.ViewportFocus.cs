/*
 * Keeps the viewport's dimension overlay, focus requests and print-pose hint in line with
 * whichever dimension provider currently has a target. RefreshViewportDimensions picks that
 * provider and adopts its group options. It re-maps the selected group key when the key no longer
 * fits, then builds dimensions or reference lines from the session's preview document. The focus
 * commands collect object ids for the focused items, derive a face frame through FrontFrame when a
 * face is requested, and raise ViewportFocusRequested. The file also declares generated observable
 * state for the advanced-command and assembly panels.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.AiClient;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The first provider whose Target() is non-null wins, so the order of DimensionProviders
    /// decides priority when several have a target; null when none has one.
    /// </summary>
    private IViewportDimensionProvider ActiveDimensionProvider() =>
        DimensionProviders.FirstOrDefault(provider => provider.Target() is not null);
    /// <summary>Translate a saved group key across providers (a template "main" section
    /// for a part is the dropdown's "outline" group; each provider exposes its own default).</summary>
    private static string MapDimensionGroup(
        string value, IReadOnlyList<ViewportDimensionGroupOption> options)
    {
        // Each known key expands to an ordered fallback list, and the first entry present in
        // options wins. Example: a saved "main" with options holding "outline" but not "main"
        // tries "main", then "outline", and returns "outline". An unknown key maps only to itself.
        var candidates = value switch
        {
            "main" or "size" or "outline" => new[] { "main", "outline", "size", "overall" },
            "hole" or "mount" or "fit" or "detail" => new[] { "mount", "fit", "hole", "detail", "label" },
            "deco" => new[] { "main", "detail", "outline", "label" },
            "content" or "inner" or "thickness" => new[] { "thickness", "content", "inner", "structure" },
            "base" => new[] { "base", "fit", "main", "outline", "overall" },
            "cells" => new[] { "cells", "zone", "main", "outline", "region" },
            "zone" => new[] { "zone", "cells", "main", "outline", "region" },
            "space" => new[] { "space", "main", "outline", "overall" },
            "support" => new[] { "support", "fit", "structure", "detail", "main", "outline" },
            "overall" => new[] { "overall", "main", "outline", "size" },
            "region" => new[] { "region", "zone", "cells", "main", "outline" },
            "structure" => new[] { "structure", "thickness", "space", "main", "outline" },
            "label" => new[] { "label", "deco", "detail", "main", "outline" },
            "body" => new[] { "body", "overall", "main", "outline", "size" },
            "lid" => new[] { "lid", "label", "deco", "detail", "main", "outline" },
            "closed" => new[] { "closed", "overall", "main", "outline", "size" },
            "charging" => new[] { "charging", "fit", "detail", "main", "outline" },
            _ => new[] { value }
        };
        // If no candidate exists in options, the original value comes back unchanged, so the
        // caller must still check that it matches an option.
        return candidates.FirstOrDefault(candidate => options.Any(o => o.Value == candidate))
            ?? value;
    }

    private void RefreshViewportDimensions()
    {
        // These derived flags depend on the provider's target, so they are announced before any
        // early return below.
        OnPropertyChanged(nameof(HasDimensionTarget));
        OnPropertyChanged(nameof(HasViewportObservationControls));
        OnPropertyChanged(nameof(CanFocusViewport));
        // The measurement source: a library part or a template selection.
        var provider = ActiveDimensionProvider();
        // The pose hint is refreshed here because every branch after this point may return early.
        RefreshViewportPoseText(provider?.Target());
        // With no active provider the current options are kept, so the dropdown does not empty
        // out.
        var options = provider?.Groups ?? _dimensionGroupOptions;
        // A reference comparison, so a notification is raised only when the provider hands over a
        // different list instance.
        if (!ReferenceEquals(options, _dimensionGroupOptions))
        {
            _dimensionGroupOptions = options;
            OnPropertyChanged(nameof(DimensionGroupOptions));
        }

        // Switching between a platform part and a template re-maps the saved
        // group key so templates open on their own main section.
        if (SelectedDimensionGroup is null
            || !DimensionGroupOptions.Contains(SelectedDimensionGroup))
        {
            // Prefers the value of the current selection and otherwise uses the stored
            // _dimensionGroupValue key.
            var value = SelectedDimensionGroup?.Value ?? _dimensionGroupValue;
            var mapped = MapDimensionGroup(value, DimensionGroupOptions);
            // Tries an exact match, then the mapped key, then the first option; this last step
            // needs DimensionGroupOptions to be non-empty.
            SelectedDimensionGroup =
                DimensionGroupOptions.FirstOrDefault(o => o.Value == value)
                ?? DimensionGroupOptions.FirstOrDefault(o => o.Value == mapped)
                ?? DimensionGroupOptions[0];
            return;
        }

        // Without a target the overlay is cleared rather than left showing the previous selection.
        if (provider?.Target() is not { } target)
        {
            ViewportDimensions = null;
            return;
        }

        try
        {
            if (!ShowViewportDimensions)
            {
                // Dimensions off: only the provider's reference lines for the selection.
                ViewportDimensions = provider.References(_session.PreviewDocument, target,
                    AssemblyViewActive);
                return;
            }

            // "auto" lets the provider choose its own group.
            var group = SelectedDimensionGroup.Value == "auto"
                ? provider.AutoGroup()
                : SelectedDimensionGroup.Value;
            // A non-null build result is copied with the provider's banner attached through a
            // with-expression; a null result clears the overlay.
            ViewportDimensions = provider.Build(_session.PreviewDocument, target, group,
                AssemblyViewActive) is { } dims
                    ? dims with { Banner = provider.Banner() }
                    : null;
        }
        catch (Exception exception) when (exception is InvalidDataException
            or InvalidOperationException or KeyNotFoundException)
        {
            // Only these three exception types are absorbed, and they clear the overlay; any other
            // exception propagates to the caller.
            ViewportDimensions = null;
        }
    }
    public event System.EventHandler<ViewportFocusRequest>? ViewportFocusRequested;
    /// <summary>
    /// True when FocusItemIds yields at least one id.
    /// </summary>
    public bool CanFocusViewport => FocusItemIds().Count > 0;

    [RelayCommand]
    private void FocusSelection() =>
        RequestViewportFocus(null);

    [RelayCommand]
    private void ViewSelectedFront() =>
        RequestViewportFocus("front");

    [RelayCommand]
    private void ViewSelectedBack() =>
        RequestViewportFocus("back");

    /// <summary>
    /// A null face only fits the targets. "back" and "side" are derived from the front frame. Any
    /// other value, such as "front", uses the front frame as is.
    /// </summary>
    private void RequestViewportFocus(string? face)
    {
        var document = _session.PreviewDocument;
        var items = FocusItemIds();
        if (items.Count == 0)
        {
            return;
        }
        // The design parts plus any draft template body (not yet applied).
        var objects = new System.Collections.Generic.List<System.Guid>();
        // Preview objects whose ItemId belongs to the focus items.
        objects.AddRange(document.Objects
            .Where(o => o.ItemId is { } id && items.Contains(id))
            .Select(o => o.Id));
        objects.AddRange(TemplateDraftObjectIds(document, items));
        var targetObjectIds = objects.ToArray();
        // "front"/"back"/"side" orbit the camera onto that face; null just fits.
        TemplateFaceView? face3 = null;
        if (face is not null)
        {
            // Only the first focus item supplies the frame, always with the desk plate's front
            // face. If no frame is found, no event is raised.
            if (FrontFrame(document, items[0], AssemblyViewActive, deskFace: "front") is not { } front)
            {
                return;
            }

            // Up × Normal gives the side direction. Example: Normal (0,-1,0) and Up (0,0,1) give
            // (1,0,0).
            var sideUp = System.Numerics.Vector3.Normalize(
                System.Numerics.Vector3.Cross(front.Up, front.Normal));
            face3 = face switch
            {
                "back" => new TemplateFaceView(-front.Normal, front.Up),
                "side" => new TemplateFaceView(sideUp, front.Up),
                _ => front
            };
        }

        ViewportFocusRequested?.Invoke(this, new ViewportFocusRequest(face3, targetObjectIds));
    }

    /// <summary>Several selected design parts focus together; otherwise the active
    /// dimension provider's target is focused, or nothing.</summary>
    private IReadOnlyList<System.Guid> FocusItemIds()
    {
        // With a multi-selection every selected part is focused. Otherwise only the provider's
        // single target is used, which ignores a one-item design selection.
        if (SelectedDesignItemIds.Count > 1)
        {
            return SelectedDesignItemIds;
        }

        return ActiveDimensionProvider()?.Target() is { } target
            ? [target]
            : [];
    }

    /// <summary>The front frame (normal and up) for a focus: a nameplate's mapped body
    /// frame, a part set's template frame (the desk plate per <paramref name="deskFace"/>),
    /// or the item's edit or placed assembly pose.</summary>
    internal static TemplateFaceView? FrontFrame(
        CadDocument document, System.Guid itemId, bool assemblyView, string deskFace = "front")
    {
        // A nameplate: the frame of its body object.
        if (NameplateOf(document, itemId) is (var instance, var bodyObjectId, _))
        {
            // If the body object is absent the result is null.
            var body = document.Objects.FirstOrDefault(o => o.Id == bodyObjectId);
            // The body's local +Z becomes the normal and +Y the up, passed through its world
            // mapping.
            return body is null ? null : Mapped(
                ViewportWorldMapping.Create(document, itemId, body.Id, instance.FinalMesh, assemblyView),
                new System.Numerics.Vector3(0f, 0f, 1f), new System.Numerics.Vector3(0f, 1f, 0f));
        }

        // A part set: door signs face +Z, desk plate panels follow the chosen face,
        // any other set faces -Y with +Z up.
        if (CadDesignSession.LocatePartSets(document)
            .FirstOrDefault(x => x.Instance.Outputs.Any(o => o.ItemId == itemId)) is { } set)
        {
            // The mapping may be null, in which case Mapped returns null below.
            var setMap = TemplateWorldMapping.Create(
                document, itemId, assemblyView, set.Instance.TemplateId);
            if (set.Instance.TemplateId == "text-signage.door-sign")
            {
                return Mapped(setMap,
                    new System.Numerics.Vector3(0f, 0f, 1f),
                    new System.Numerics.Vector3(0f, 1f, 0f));
            }
            // Only the panel and body roles use the desk plate face frame. Other roles of that
            // template fall through to the -Y default.
            if (set.Instance.TemplateId == "text-signage.desk-plate"
                && setMap?.Role is "panel" or "body")
            {
                // The second tuple element is the face frame. Its Z axis becomes the normal and
                // its Y axis the up, narrowed from double to float.
                var frame = DeskPlateGenerator.FaceFrame(
                    set.Instance.Parameters, deskFace).Item2;
                return Mapped(setMap,
                    new System.Numerics.Vector3((float)frame.Z.X, (float)frame.Z.Y, (float)frame.Z.Z),
                    new System.Numerics.Vector3((float)frame.Y.X, (float)frame.Y.Y, (float)frame.Y.Z));
            }

            return Mapped(setMap,
                new System.Numerics.Vector3(0f, -1f, 0f),
                new System.Numerics.Vector3(0f, 0f, 1f));
        }

        // Items may be null, which yields null just like an unknown id.
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            return null;
        }

        // Defaults to the edit pose. In assembly view an occurrence's evaluated placement replaces
        // it, falling back to the edit pose if the evaluation has no entry for the item.
        var pose = item.EditPose;
        if (assemblyView
            && document.Assembly is { } assembly
            && assembly.Occurrences.Any(o => o.Id == itemId))
        {
            pose = CadAssemblyPlacement.Evaluate(assembly).GetValueOrDefault(itemId)
                ?? item.EditPose;
        }

        // Narrows a double vector to float and normalizes it.
        static System.Numerics.Vector3 V(TorviNia.Core.Models.CadVector3 v) =>
            System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(
                (float)v.X, (float)v.Y, (float)v.Z));
        // Undoing the source frame before applying the pose expresses source -Y (front) and +Z
        // (up) in world directions.
        var world = pose.Compose(item.SourceFrame.Inverse());
        return new TemplateFaceView(
            V(world.Direction(new TorviNia.Core.Models.CadVector3(0, -1, 0))),
            V(world.Direction(new TorviNia.Core.Models.CadVector3(0, 0, 1))));
    }

    /// <summary>
    /// A missing mapping propagates as null, so callers need no separate check.
    /// </summary>
    private static TemplateFaceView? Mapped(
        ViewportWorldMapping? map, System.Numerics.Vector3 normal, System.Numerics.Vector3 up) =>
        map is null ? null : new TemplateFaceView(map.Direction(normal), map.Direction(up));

    private string? _viewportPoseText;

    /// <summary>Hint comparing the target item's shown pose with its recommended print
    /// pose; the up-axis math is in <see cref="FrontSurfaceAxes"/>.</summary>
    public string? ViewportPoseText
    {
        get => _viewportPoseText;
        private set
        {
            // SetProperty returns false for an unchanged value, so the dependent flag is
            // re-announced only on a real change.
            if (!SetProperty(ref _viewportPoseText, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasViewportPoseText));
        }
    }

    public bool HasViewportPoseText => ViewportPoseText is not null;

    private void RefreshViewportPoseText(System.Guid? target)
    {
        // The hint stays null unless the target, its item and a recommended print pose are all
        // found.
        string? text = null;
        try
        {
            var document = _session.PreviewDocument;
            if (target is { } id
                && document.Items?.FirstOrDefault(i => i.Id == id) is { } item
                && RecommendedPrintPose(document, id) is { } print)
            {
                // Compares the edit pose, not an assembly placement, even in assembly view.
                var shown = item.EditPose;
                // One text when the shown front faces up like the recommended print
                // pose, another suggesting to use that pose.
                text = CadTexts[SameFaceUp(shown, print)
                    ? "Design.View.Pose.Print"
                    : "Design.View.Pose.Use"];
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or KeyNotFoundException)
        {
            // A lookup failure hides the hint instead of propagating.
            text = null;
        }
        ViewportPoseText = text;
    }

    internal static bool SameFaceUp(
        TorviNia.Core.Models.CadRigidPose shown,
        TorviNia.Core.Models.CadRigidPose print)
    {
        var a = FrontSurfaceAxes(shown);
        var b = FrontSurfaceAxes(print);
        // Dot product of the two axis triples. For unit axes, a value above 0.999 means they lie
        // within about 2.6 degrees of each other, and opposite axes give about -1 and fail.
        return a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3 > 0.999;
    }
    /// <summary>
    /// The CommunityToolkit source generator supplies storage and change notification for these
    /// partial properties.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAdvancedCommandOpen { get; set; }

    [ObservableProperty]
    public partial NativeChoice<CadAdvancedGeometryKind>? SelectedAdvancedCommand { get; set; }

    [ObservableProperty]
    public partial bool IsAssemblyOpen { get; set; }

    [ObservableProperty]
    public partial CadPartPurpose AssemblyPurpose { get; set; }

    [ObservableProperty]
    public partial AssemblyPartChoice? SelectedAssemblyPart { get; set; }

    [ObservableProperty]
    public partial bool IsAssemblyRemovalOpen { get; set; }

    [ObservableProperty]
    public partial bool IsAssemblyShapeNoticeOpen { get; set; }

    [ObservableProperty]
    public partial AssemblyStepChoice? AssemblyStep { get; set; }
}
