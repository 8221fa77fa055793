/*
 * Maps each CAD shape to the primitive parameters it can edit, and round-trips those parameters
 * between the CadPrimitiveParameters record and string-keyed editor items. The same key strings
 * link GetPrimitiveDescriptors, BuildPrimitiveParameters and GetPrimitiveParameterValue, so the
 * three switches must stay in sync. The file also maps shapes to display names and automation IDs,
 * and boolean phases to resource keys. It tracks which objects came from a template, guards
 * saving, output and import against pending drafts or previews, and moves imported objects onto
 * the session's placement center. It also renders a placeholder PNG thumbnail for custom shapes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the trimmed name passed to SetTemplatePresentationContext and goes back to null in
    /// ClearTemplatePresentationContext. It is kept together with _activeTemplateObjectIds.
    /// </summary>
    private string? _activeTemplateName;

    /// <summary>
    /// The definition id is checked before ShapeKind, so the four "basic.*" ids override their
    /// underlying kind. Shape kinds without an arm, such as Box and TriangularPrism, get an empty
    /// list and show no parameters. A DecimalPlaces of 0 marks a field that
    /// BuildPrimitiveParameters rounds and casts to int. For example, a Sphere yields two
    /// descriptors: radial segments from 8 to 128 and vertical segments from 3 to 64. Several lower
    /// bounds come from Stencil2DBridgeWidthStep rather than a literal.
    /// </summary>
    private static IReadOnlyList<(string Key, string Label, double Minimum, double Maximum, int DecimalPlaces, string ToolTipResourceKey)> GetPrimitiveDescriptors(CadObject item)
    {
        // If the id is null or unrecognised, none of the string patterns match, so selection falls
        // through to the ShapeKind switch.
        var definitionId = item.ShapeDefinitionId;
        return definitionId switch
        {
            "basic.pyramid" => [
                ("radialSegments", "Radial segments", 3, 128, 0, "CadRadialSegments"),
                ("topRadiusRatio", "Top radius ratio", 0, 1, 2, "CadTopRadiusRatio"),
                ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
            "basic.polygon-prism" or "basic.hex-prism" => [
                ("radialSegments", "Radial segments", 3, 128, 0, "CadRadialSegments"),
                ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
            "basic.chamfered-box" => [("cornerRadiusRatio", "Corner radius ratio", 0, 0.5, 2, "CadCornerRadiusRatio")],
            _ => item.ShapeKind switch
            {
                TorviNia.Core.Models.CadShapeKind.Cylinder => [
                    ("radialSegments", "Radial segments", 3, 128, 0, "CadRadialSegments"),
                    ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
                TorviNia.Core.Models.CadShapeKind.Sphere => [("radialSegments", "Radial segments", 8, 128, 0, "CadRadialSegments"), ("verticalSegments", "Vertical segments", 3, 64, 0, "CadVerticalSegments")],
                TorviNia.Core.Models.CadShapeKind.Cone or TorviNia.Core.Models.CadShapeKind.Frustum => [
                    ("radialSegments", "Radial segments", 3, 128, 0, "CadRadialSegments"),
                    ("topRadiusRatio", "Top radius ratio", 0, 1, 2, "CadTopRadiusRatio"),
                    ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
                TorviNia.Core.Models.CadShapeKind.RoundedBox => [
                    ("cornerRadiusRatio", "Corner radius ratio", 0, 0.5, 2, "CadCornerRadiusRatio"),
                    ("cornerSegments", "Corner segments", 1, 16, 0, "CadCornerSegments")],
                TorviNia.Core.Models.CadShapeKind.Torus => [
                    ("majorRadiusRatio", "Major radius ratio", 0.51, 0.95, 2, "CadMajorRadiusRatio"),
                    ("tubeRadiusRatio", "Tube radius ratio", 0.01, 0.49, 2, "CadTubeRadiusRatio"),
                    ("radialSegments", "Radial segments", 8, 128, 0, "CadRadialSegments"),
                    ("tubeSegments", "Tube segments", 3, 64, 0, "CadTubeSegments")],
                TorviNia.Core.Models.CadShapeKind.Tube => [
                    ("wallThicknessRatio", "Wall thickness ratio", 0.01, 0.49, 2, "CadWallThicknessRatio"),
                    ("radialSegments", "Radial segments", 3, 128, 0, "CadRadialSegments"),
                    ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
                TorviNia.Core.Models.CadShapeKind.Text => [("bevelSize", "Text bevel ratio", 0, 0.49, 2, "CadBevelSize")],
                TorviNia.Core.Models.CadShapeKind.Wedge => [
                    ("slopeRatio", "Top retention ratio", 0, 1, 2, "CadSlopeRatio")],
                TorviNia.Core.Models.CadShapeKind.Hemisphere => [
                    ("capHeightRatio", "Cap height ratio", Stencil2DBridgeWidthStep, 0.9, 2, "CadCapHeightRatio"),
                    ("radialSegments", "Radial segments", 8, 128, 0, "CadRadialSegments"),
                    ("verticalSegments", "Vertical segments", 3, 64, 0, "CadVerticalSegments")],
                TorviNia.Core.Models.CadShapeKind.Capsule => [
                    ("capsuleCapRatio", "End cap height ratio", Stencil2DBridgeWidthStep, 0.49, 2, "CadCapsuleCapRatio"),
                    ("radialSegments", "Radial segments", 8, 128, 0, "CadRadialSegments"),
                    ("verticalSegments", "Vertical segments", 3, 64, 0, "CadVerticalSegments")],
                TorviNia.Core.Models.CadShapeKind.RoundedCylinder => [
                    ("edgeRadiusRatio", "Edge radius ratio", 0.01, 0.49, 2, "CadEdgeRadiusRatio"),
                    ("radialSegments", "Radial segments", 8, 128, 0, "CadRadialSegments"),
                    ("verticalSegments", "Vertical segments", 3, 64, 0, "CadVerticalSegments")],
                TorviNia.Core.Models.CadShapeKind.StarPrism => [
                    ("starPoints", "Star points", 3, 32, 0, "CadStarPoints"),
                    ("innerRadiusRatio", "Inner radius ratio", Stencil2DBridgeWidthStep, 0.9, 2, "CadInnerRadiusRatio"),
                    ("twistDegrees", "Twist angle °", -180, 180, 1, "CadTwistDegrees"),
                    ("startAngleDegrees", "Start angle °", -180, 180, 1, "CadStartAngleDegrees")],
                _ => Array.Empty<(string Key, string Label, double Minimum, double Maximum, int DecimalPlaces, string ToolTipResourceKey)>()
            }
        };
    }
    /// <summary>
    /// Uses the view model's current PrimitiveParameterItems as the edits to apply over source.
    /// </summary>
    private TorviNia.Core.Models.CadPrimitiveParameters BuildPrimitiveParameters(TorviNia.Core.Models.CadPrimitiveParameters source)
        => BuildPrimitiveParameters(source, PrimitiveParameterItems);

    /// <summary>
    /// Folds the items over source one at a time; each with-expression replaces a single field, so
    /// fields without an item keep their source values. If a key appears twice, the later item
    /// wins. Any key outside the list throws before a result is returned.
    /// </summary>
    private static TorviNia.Core.Models.CadPrimitiveParameters BuildPrimitiveParameters(TorviNia.Core.Models.CadPrimitiveParameters source, IEnumerable<CadPrimitiveParameterItem> items)
    {
        var result = source;
        foreach (var item in items)
        {
            // Rounding applies only when DecimalPlaces is 0. Math.Round defaults to
            // round-half-to-even, so 12.5 becomes 12 and 13.5 becomes 14. The checked casts below
            // throw OverflowException when the rounded value falls outside the int range.
            var value = item.DecimalPlaces == 0 ? Math.Round(item.Value) : item.Value;
            result = item.Key switch
            {
                "radialSegments" => result with { RadialSegments = checked((int)value) },
                "verticalSegments" => result with { VerticalSegments = checked((int)value) },
                "cornerSegments" => result with { CornerSegments = checked((int)value) },
                "tubeSegments" => result with { TubeSegments = checked((int)value) },
                "cornerRadiusRatio" => result with { CornerRadiusRatio = value },
                "topRadiusRatio" => result with { TopRadiusRatio = value },
                "wallThicknessRatio" => result with { WallThicknessRatio = value },
                "tubeRadiusRatio" => result with { TubeRadiusRatio = value },
                "majorRadiusRatio" => result with { MajorRadiusRatio = value },
                "bevelSize" => result with { BevelSize = value },
                "startAngleDegrees" => result with { StartAngleDegrees = value },
                "slopeRatio" => result with { SlopeRatio = value },
                "capHeightRatio" => result with { CapHeightRatio = value },
                "capsuleCapRatio" => result with { CapsuleCapRatio = value },
                "edgeRadiusRatio" => result with { EdgeRadiusRatio = value },
                "starPoints" => result with { StarPoints = checked((int)value) },
                "innerRadiusRatio" => result with { InnerRadiusRatio = value },
                "twistDegrees" => result with { TwistDegrees = value },
                _ => throw new ArgumentOutOfRangeException(nameof(item.Key), item.Key, "Unknown primitive parameter.")
            };
        }

        // The result is a new record built by the with-expressions; the source record is returned
        // unchanged only when there are no items.
        return result;
    }

    /// <summary>
    /// Reads back the field for each key that BuildPrimitiveParameters writes, widening integer
    /// counts to double. An unknown key throws instead of returning a default value.
    /// </summary>
    private static double GetPrimitiveParameterValue(TorviNia.Core.Models.CadPrimitiveParameters source, string key)
        => key switch
        {
            "radialSegments" => source.RadialSegments,
            "verticalSegments" => source.VerticalSegments,
            "cornerSegments" => source.CornerSegments,
            "tubeSegments" => source.TubeSegments,
            "cornerRadiusRatio" => source.CornerRadiusRatio,
            "topRadiusRatio" => source.TopRadiusRatio,
            "wallThicknessRatio" => source.WallThicknessRatio,
            "tubeRadiusRatio" => source.TubeRadiusRatio,
            "majorRadiusRatio" => source.MajorRadiusRatio,
            "bevelSize" => source.BevelSize,
            "startAngleDegrees" => source.StartAngleDegrees,
            "slopeRatio" => source.SlopeRatio,
            "capHeightRatio" => source.CapHeightRatio,
            "capsuleCapRatio" => source.CapsuleCapRatio,
            "edgeRadiusRatio" => source.EdgeRadiusRatio,
            "starPoints" => source.StarPoints,
            "innerRadiusRatio" => source.InnerRadiusRatio,
            "twistDegrees" => source.TwistDegrees,
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown primitive parameter.")
        };

    /// <summary>
    /// Returns a fixed English name for the four definition ids and for the listed kinds. Any other
    /// kind falls back to the enum member's ToString text.
    /// </summary>
    private static string GetShapeOptionName(string? definitionId, TorviNia.Core.Models.CadShapeKind shapeKind) => definitionId switch
    {
        "basic.pyramid" => "Pyramid",
        "basic.polygon-prism" => "Pentagonal Prism",
        "basic.hex-prism" => "Hexagonal Prism",
        "basic.chamfered-box" => "Chamfered Box",
        _ => shapeKind switch
        {
            TorviNia.Core.Models.CadShapeKind.Box => "Box",
            TorviNia.Core.Models.CadShapeKind.Cylinder => "Cylinder",
            TorviNia.Core.Models.CadShapeKind.Sphere => "Sphere",
            TorviNia.Core.Models.CadShapeKind.Cone => "Cone",
            TorviNia.Core.Models.CadShapeKind.Frustum => "Frustum",
            TorviNia.Core.Models.CadShapeKind.TriangularPrism => "Triangular Prism",
            TorviNia.Core.Models.CadShapeKind.RoundedBox => "Rounded Box",
            TorviNia.Core.Models.CadShapeKind.Torus => "Torus",
            TorviNia.Core.Models.CadShapeKind.Tube => "Tube",
            TorviNia.Core.Models.CadShapeKind.Text => "Text",
            TorviNia.Core.Models.CadShapeKind.Wedge => "Wedge",
            TorviNia.Core.Models.CadShapeKind.Hemisphere => "Hemisphere",
            TorviNia.Core.Models.CadShapeKind.Capsule => "Capsule",
            TorviNia.Core.Models.CadShapeKind.RoundedCylinder => "Rounded Cylinder",
            TorviNia.Core.Models.CadShapeKind.StarPrism => "Star Prism",
            _ => shapeKind.ToString()
        }
    };

    /// <summary>
    /// StarPrism maps to "CadAddStar" rather than following the "CadAdd" + kind name pattern. Every
    /// kind not listed shares the single fallback id "CadAddShape".
    /// </summary>
    private static string GetShapeAutomationId(string? definitionId, TorviNia.Core.Models.CadShapeKind shapeKind) => definitionId switch
    {
        "basic.pyramid" => "CadAddPyramid",
        "basic.polygon-prism" => "CadAddPolygonPrism",
        "basic.hex-prism" => "CadAddHexPrism",
        "basic.chamfered-box" => "CadAddChamferedBox",
        _ => shapeKind switch
        {
            TorviNia.Core.Models.CadShapeKind.Box => "CadAddBox",
            TorviNia.Core.Models.CadShapeKind.Cylinder => "CadAddCylinder",
            TorviNia.Core.Models.CadShapeKind.Sphere => "CadAddSphere",
            TorviNia.Core.Models.CadShapeKind.Cone => "CadAddCone",
            TorviNia.Core.Models.CadShapeKind.Frustum => "CadAddFrustum",
            TorviNia.Core.Models.CadShapeKind.TriangularPrism => "CadAddTriangularPrism",
            TorviNia.Core.Models.CadShapeKind.RoundedBox => "CadAddRoundedBox",
            TorviNia.Core.Models.CadShapeKind.Torus => "CadAddTorus",
            TorviNia.Core.Models.CadShapeKind.Tube => "CadAddTube",
            TorviNia.Core.Models.CadShapeKind.Text => "CadAddText",
            TorviNia.Core.Models.CadShapeKind.Wedge => "CadAddWedge",
            TorviNia.Core.Models.CadShapeKind.Hemisphere => "CadAddHemisphere",
            TorviNia.Core.Models.CadShapeKind.Capsule => "CadAddCapsule",
            TorviNia.Core.Models.CadShapeKind.RoundedCylinder => "CadAddRoundedCylinder",
            TorviNia.Core.Models.CadShapeKind.StarPrism => "CadAddStar",
            _ => "CadAddShape"
        }
    };

    /// <summary>
    /// Matches are exact and case-sensitive, so any other phase string, including a differently
    /// cased one, shows the generic running stage.
    /// </summary>
    private static string GetBooleanStageResourceKey(string phase) => phase switch
    {
        "preparing" => "Cad.Boolean.Stage.PreparingMesh",
        "merging" => "Cad.Boolean.Stage.Merging",
        "subtracting" => "Cad.Boolean.Stage.Subtracting",
        "intersecting" => "Cad.Boolean.Stage.Intersecting",
        "finalizing" => "Cad.Boolean.Stage.Finalizing",
        _ => "Cad.Boolean.Stage.Running"
    };

    /// <summary>
    /// Both arguments are validated before any field changes, so a rejected call leaves the
    /// previous context intact. The ids are copied into a new collection, which enumerates the
    /// sequence once and detaches the context from the caller's sequence.
    /// </summary>
    private void SetTemplatePresentationContext(string templateName, IEnumerable<Guid> objectIds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateName);
        ArgumentNullException.ThrowIfNull(objectIds);
        _activeTemplateName = templateName.Trim();
        _activeTemplateObjectIds = [.. objectIds];
    }

    /// <summary>
    /// Also resets IsTemplatePreviewStale, so a cleared context never reports a stale preview.
    /// </summary>
    private void ClearTemplatePresentationContext()
    {
        _activeTemplateName = null;
        _activeTemplateObjectIds = [];
        IsTemplatePreviewStale = false;
    }

    /// <summary>
    /// Does nothing while a template preview is active or when no template objects are recorded.
    /// Otherwise the context is dropped as soon as any recorded id is missing from the preview
    /// document. For example, if a template placed objects A and B and B is deleted, the whole
    /// context is cleared.
    /// </summary>
    private void NormalizeTemplatePresentationContext()
    {
        if (IsTemplatePreviewActive || _activeTemplateObjectIds.Count == 0)
        {
            return;
        }

        // A hash set keeps each membership check in the All call below constant-time.
        var currentIds = _session.PreviewDocument.Objects.Select(static item => item.Id).ToHashSet();
        if (!_activeTemplateObjectIds.All(currentIds.Contains))
        {
            ClearTemplatePresentationContext();
        }
    }

    /// <summary>
    /// Checks run in a fixed order: the session's template check first, then each pending draft or
    /// preview, so the first blocker found decides the error. Once no draft blocks,
    /// allowEmptyProject switches the final test from CanUseDocumentOutput to CanSaveProject. A
    /// project can then be saved even when there is nothing to output.
    /// </summary>
    private void EnsureFormalDocumentOutputAllowed(bool allowEmptyProject = false)
    {
        _session.EnsureTemplateOutputAllowed();
        if (HasAssemblyStepDraft)
        {
            throw new InvalidOperationException("请先保存或取消展示步骤预览，再保存工程或输出。");
        }

        if (HasAssemblyMatePreview) throw new InvalidOperationException("请先确认或取消对接预览，再保存工程或输出。");
        if (HasAssemblyInlineDraft) throw new InvalidOperationException("请先提交或取消步骤行内输入。");
        if (HasAssemblyAnchorDraft) throw new InvalidOperationException("请先应用或取消锚点候选，再保存工程或输出。");
        if (allowEmptyProject ? CanSaveProject : CanUseDocumentOutput) return;
        // The status is set before throwing, and the exception carries StatusText read afterwards.
        SetCadDisplayStatus(DesktopDisplayMessage.Resource(IsAnyPreviewActive ? "Cad.Status.ResolvePreviewBeforeOutput" : "Cad.Status.NoOutputObjects"));
        throw new InvalidOperationException(StatusText);
    }

    /// <summary>
    /// Import needs a modifiable formal document and an ordinary-geometry check that passes. It
    /// also needs a placement center that the session can compute.
    /// </summary>
    private void EnsureImportAllowed()
    {
        if (!CanModifyFormalDocument)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ResolvePreviewBeforeImport"));
            throw new InvalidOperationException(StatusText);
        }

        if (RejectOrdinaryGeometry()) throw new CadOrdinaryGeometryBlockedException();

        try
        {
            // Called only to see whether it throws; the returned center is discarded. The bare
            // throw rethrows the original exception with its stack trace after the status message
            // is set.
            _session.GetAbsolutePlacementCenter();
        }
        catch (InvalidOperationException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Coordinates.Unconfirmed"));
            throw;
        }
    }

    /// <summary>
    /// Reports failure through the return value and a status message instead of an exception. The
    /// filter limits this to the named frames; in any other case the InvalidOperationException
    /// still propagates to the caller.
    /// </summary>
    private bool TryEnsureAbsolutePlacementAllowed()
    {
        try
        {
            _session.GetAbsolutePlacementCenter();
            return true;
        }
        // The frames 023 GetAbsolutePlacementCenter can refuse: all but the centred plate and the imported origin.
        catch (InvalidOperationException) when (_session.AuthoringContext.CoordinateFrame is not (CadCoordinateFrame.CenteredBuildPlateV1 or CadCoordinateFrame.ImportedReferenceOrigin))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Coordinates.Unconfirmed"));
            return false;
        }
    }

    /// <summary>
    /// Moves the objects as a group so that the centre of their combined XY bounding box lands on
    /// the session's placement center. Z is left unchanged and relative positions are kept. For
    /// example, objects spanning X from -10 to 30 have a centre of 10, so a target X of 0 gives a
    /// delta of -10.
    /// </summary>
    private IReadOnlyList<CadObject> CenterImportedObjects(IReadOnlyList<CadObject> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        if (objects.Count == 0)
        {
            // The explicit empty check turns an empty import into an InvalidDataException with a
            // clear message. Without it, Min would throw a generic InvalidOperationException.
            throw new InvalidDataException("The import did not produce an editable object.");
        }

        var originalCenterX = (objects.Min(static item => item.Transform.MinimumX) + objects.Max(static item => item.Transform.MaximumX)) / 2.0;
        var originalCenterY = (objects.Min(static item => item.Transform.MinimumY) + objects.Max(static item => item.Transform.MaximumY)) / 2.0;
        // Can throw InvalidOperationException when no placement center can be computed.
        var target = _session.GetAbsolutePlacementCenter();
        var delta = new CadVector3(target.X - originalCenterX, target.Y - originalCenterY, 0.0);
        return objects.Select(item => item with
        {
            Transform = item.Transform with { Position = item.Position + delta }
        }).ToArray();
    }

    /// <summary>
    /// Draws a 256×256 opaque PNG: a 160×140 rounded rectangle centred on (128,128) with up to six
    /// label characters in bold white. A name that is null or whitespace falls back to "CAD".
    /// </summary>
    private static byte[] CreateCustomShapeThumbnail(string name)
    {
        // The using declarations dispose the native Skia objects when the method exits.
        // data.ToArray copies the encoded bytes into a managed array before that happens.
        using var bitmap = new SkiaSharp.SKBitmap(256, 256, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque);
        using var canvas = new SkiaSharp.SKCanvas(bitmap);
        canvas.Clear(SkiaSharp.SKColor.Parse("#EEF9FB"));
        using var shape = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#27C6D9"), IsAntialias = true };
        canvas.DrawRoundRect(new SkiaSharp.SKRect(48, 58, 208, 198), 24, 24, shape);
        using var text = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, IsAntialias = true };
        // A null family name asks Skia for its default typeface in bold.
        using var typeface = SkiaSharp.SKTypeface.FromFamilyName(null, SkiaSharp.SKFontStyle.Bold);
        using var font = new SkiaSharp.SKFont(typeface, 28, 1, 0);
        // Take(6) counts UTF-16 chars rather than visible characters.
        var label = string.IsNullOrWhiteSpace(name) ? "CAD" : new string(name.Take(6).ToArray());
        // Centre alignment places the text at x = 128, and y = 137 is the baseline, set a little
        // below the rectangle's centre.
        canvas.DrawText(label, 128, 137, SkiaSharp.SKTextAlign.Center, font, text);
        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }
}
