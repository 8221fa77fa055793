/*
 * Turns CAD identifiers, enum values and object-tree row state into current-language text by
 * mapping each one to a localization key and looking that key up in the supplied service. When
 * nothing matches, it falls back to the object's own name, label or id. The members keep no state
 * of their own. TreeSubtitle reuses ShapeName for plain rows, ParameterName builds on
 * ParameterLabel, and ReferenceName asks CadReferenceStandardSizes whether a custom size is a
 * standard cube. RefreshTab is the member that writes a result back, into the tab's display label;
 * the others return strings.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Chooses the current-language display for CAD state that is intentionally
/// computed outside individual controls.
/// </summary>
public static class CadDisplayText
{
    /// <summary>
    /// The prefix test ignores case, so "ZH-Hans", "ja" and "ko-KR" all give 3 columns, while
    /// "en-US" or any other code gives 2.
    /// </summary>
    public static int ShapeGridPreferredColumns(string languageCode)
        => languageCode.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
           || languageCode.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
           || languageCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
            ? 3
            : 2;

    /// <summary>
    /// Ids are matched exactly and case-sensitively. An unknown id returns fallback unchanged,
    /// which TreeSubtitle relies on when it passes the row subtitle as both id and fallback.
    /// </summary>
    public static string ShapeName(
        string definitionId,
        string fallback,
        IDesktopLocalizationService texts)
        => definitionId switch
        {
            "basic.box" => texts["Cad.Shape.Box"],
            "basic.cylinder" => texts["Cad.Shape.Cylinder"],
            "basic.sphere" => texts["Cad.Shape.Sphere"],
            "basic.cone" => texts["Cad.Shape.Cone"],
            "basic.frustum" => texts["Cad.Shape.Frustum"],
            "basic.triangular-prism" => texts["Cad.Shape.TriangularPrism"],
            "basic.rounded-box" => texts["Cad.Shape.RoundedBox"],
            "basic.torus" => texts["Cad.Shape.Torus"],
            "basic.tube" => texts["Cad.Shape.Tube"],
            "basic.text" => texts["Cad.Shape.Text"],
            "basic.wedge" => texts["Cad.Shape.Wedge"],
            "basic.hemisphere" => texts["Cad.Shape.Hemisphere"],
            "basic.capsule" => texts["Cad.Shape.Capsule"],
            "basic.rounded-cylinder" => texts["Cad.Shape.RoundedCylinder"],
            "creative.star-prism" => texts["Cad.Shape.StarPrism"],
            "basic.pyramid" => texts["Cad.Shape.Pyramid"],
            "basic.polygon-prism" => texts["Cad.Shape.PolygonPrism"],
            "basic.hex-prism" => texts["Cad.Shape.HexPrism"],
            "basic.chamfered-box" => texts["Cad.Shape.ChamferedBox"],
            _ => fallback
        };

    /// <summary>
    /// The description flag picks between the localized description and the localized name for the
    /// three known operations. Any other operation kind shows the option's own Description or Name.
    /// </summary>
    public static string BooleanText(
        CadBooleanOperationOption option,
        IDesktopLocalizationService texts,
        bool description = false)
        => option.Operation switch
        {
            BooleanOperationKind.Union => description
                ? texts["Cad.Boolean.UnionDescription"]
                : texts["Cad.Boolean.Union"],
            BooleanOperationKind.Subtract => description
                ? texts["Cad.Boolean.SubtractDescription"]
                : texts["Cad.Boolean.Subtract"],
            BooleanOperationKind.Intersect => description
                ? texts["Cad.Boolean.IntersectDescription"]
                : texts["Cad.Boolean.Intersect"],
            _ => description ? option.Description : option.Name
        };

    /// <summary>
    /// Only the three listed units are localized; any other unit keeps the option's own Name.
    /// </summary>
    public static string UnitName(
        CadObjUnitOption option,
        IDesktopLocalizationService texts)
        => option.Unit switch
        {
            ImportedModelLengthUnit.Millimeter => texts["Cad.Unit.Millimeter"],
            ImportedModelLengthUnit.Centimeter => texts["Cad.Unit.Centimeter"],
            ImportedModelLengthUnit.Meter => texts["Cad.Unit.Meter"],
            _ => option.Name
        };

    /// <summary>
    /// The parameter key is matched exactly; an unrecognized key keeps the parameter's own Label.
    /// </summary>
    public static string ParameterLabel(
        CadPrimitiveParameterItem parameter,
        IDesktopLocalizationService texts)
        => parameter.Key switch
        {
            "radialSegments" => texts["Cad.Parameter.RadialSegments"],
            "verticalSegments" => texts["Cad.Parameter.VerticalSegments"],
            "cornerSegments" => texts["Cad.Parameter.CornerSegments"],
            "tubeSegments" => texts["Cad.Parameter.TubeSegments"],
            "cornerRadiusRatio" => texts["Cad.Parameter.CornerRadiusRatio"],
            "topRadiusRatio" => texts["Cad.Parameter.TopRadiusRatio"],
            "wallThicknessRatio" => texts["Cad.Parameter.WallThicknessRatio"],
            "majorRadiusRatio" => texts["Cad.Parameter.MajorRadiusRatio"],
            "tubeRadiusRatio" => texts["Cad.Parameter.TubeRadiusRatio"],
            "bevelSize" => texts["Cad.Parameter.BevelSize"],
            "startAngleDegrees" => texts["Cad.Parameter.StartAngleDegrees"],
            "slopeRatio" => texts["Cad.Parameter.SlopeRatio"],
            "capHeightRatio" => texts["Cad.Parameter.CapHeightRatio"],
            "capsuleCapRatio" => texts["Cad.Parameter.CapsuleCapRatio"],
            "edgeRadiusRatio" => texts["Cad.Parameter.EdgeRadiusRatio"],
            "starPoints" => texts["Cad.Parameter.StarPoints"],
            "innerRadiusRatio" => texts["Cad.Parameter.InnerRadiusRatio"],
            "twistDegrees" => texts["Cad.Parameter.TwistDegrees"],
            _ => parameter.Label
        };

    public static string ParameterName(
        CadPrimitiveParameterItem parameter,
        IDesktopLocalizationService texts)
    {
        var label = ParameterLabel(parameter, texts);
        // An ordinal suffix match cuts the unit off and trims the whitespace before it, so label
        // "Bevel size mm" with unit "mm" becomes "Bevel size". The length check stops an empty
        // unit from reaching TrimEnd, so the label keeps its trailing whitespace in that case.
        return parameter.Unit.Length > 0 && label.EndsWith(parameter.Unit, StringComparison.Ordinal)
            ? label[..^parameter.Unit.Length].TrimEnd()
            : label;
    }

    public static void RefreshTab(
        PpTabItem tab,
        IDesktopLocalizationService texts)
    {
        // The switch matches values from three different enums on the same object, by type and
        // value. The circular array mode takes its key from the Design set rather than Cad.Tab.
        var key = tab.Value switch
        {
            CadEditorLeftTab.Shapes => "Cad.Tab.Shapes",
            CadEditorLeftTab.Quick => "Cad.Tab.Quick",
            CadEditorLeftTab.Scribble => "Cad.Tab.Scribble",
            CadEditorLeftTab.Resources => "Cad.Tab.Resources",
            CadInspectorTab.Edit => "Cad.Tab.Edit",
            CadInspectorTab.Properties => "Cad.Tab.Properties",
            CadArrayMode.Grid => "Cad.Tab.Grid",
            CadArrayMode.Circular => "Design.Circular",
            _ => null
        };
        // For an unrecognized tab value, the tab keeps whatever label it already shows.
        if (key is not null)
        {
            tab.UpdateDisplayLabel(texts[key]);
        }
    }

    public static string TreeSubtitle(
        CadObjectTreeItem row,
        IDesktopLocalizationService texts)
    {
        if (row.IsItem)
        {
            // The editing marker appears only for a non-empty item being edited, joined with " ·
            // ". For example, an edited Purchased item reads "<Editing> · <Purchased>". An empty
            // item gets the no-objects text with no marker.
            var editing = row.IsEditingItem && !row.IsEmptyItem
                ? texts["Design.Item.Editing"] + " · "
                : "";
            return editing + texts[
                row.IsEmptyItem
                    ? "Design.Item.NoObjects"
                    : row.ItemPurpose switch
                    {
                        CadPartPurpose.Purchased => "Design.Item.Purpose.Purchased",
                        CadPartPurpose.Reference => "Design.Item.Purpose.Reference",
                        _ => "Design.Item.TreePurpose.Printed"
                    }];
        }

        // A group with a known member count shows the formatted count. A group whose count is
        // null, and every other row, goes through ShapeName, which returns the subtitle itself
        // when it is not a known shape id.
        return row.IsGroup && row.GroupMemberCount is not null
            ? texts.Format("Cad.Display.GroupMembers", row.GroupMemberCount.Value)
            : ShapeName(
                row.Subtitle,
                row.Subtitle,
                texts);
    }

    /// <summary>
    /// Only groups and items get a label, and it names the action a click would take: Collapse when
    /// the row is expanded, Expand when it is not. Other rows get an empty string.
    /// </summary>
    public static string TreeExpandAction(
        CadObjectTreeItem row,
        IDesktopLocalizationService texts)
        => row.IsGroup || row.IsItem
            ? texts[row.IsExpanded ? "Cad.Display.Collapse" : "Cad.Display.Expand"]
            : string.Empty;

    /// <summary>
    /// Arms are tried in order, and each keyed arm needs both the stable key and the mode to agree.
    /// A follow option that is available but has no source name falls through to option.Name.
    /// Because the "custom" arm comes first, an option keyed "custom" never reaches the
    /// standard-size arm. A Custom option keyed "standard-200" at 200×200×200 does reach it and is
    /// formatted with "20".
    /// </summary>
    public static string ReferenceName(
        CadReferenceWorkspaceOption option,
        IDesktopLocalizationService texts)
        => option.StableKey switch
        {
            "follow-slicing-target" when option.Mode ==
                CadReferenceWorkspaceMode.FollowSlicingTarget && option.IsAvailable &&
                option.SourceDisplayName is not null =>
                texts.Format("Cad.Reference.FollowTarget", option.SourceDisplayName),
            "follow-slicing-target" when option.Mode ==
                CadReferenceWorkspaceMode.FollowSlicingTarget && !option.IsAvailable =>
                texts["Cad.Reference.Follow"],
            "generic" when option.Mode ==
                CadReferenceWorkspaceMode.Generic => texts["Cad.Reference.Generic"],
            "custom" when option.Mode ==
                CadReferenceWorkspaceMode.Custom => texts["Cad.Reference.CustomSize"],
            _ when option.Mode == CadReferenceWorkspaceMode.Custom &&
                CadReferenceStandardSizes.Match(
                    option.Width,
                    option.Depth,
                    option.Height) is { } standardSize =>
                // A standard size presented as the generic "CUBE · Custom"
                // would steer the user away exactly when they have just
                // chosen one; the name names the concrete shape and size.
                texts.Format(
                    "Cad.Reference.StandardSize",
                    CadReferenceStandardSizes.Centimetres(standardSize)),
            _ => option.Name
        };

    /// <summary>
    /// The dimension text is used only when width, depth and height are all set; if any one is
    /// null, the workspace is reported as unbounded.
    /// </summary>
    public static string ReferenceDimensions(
        CadReferenceWorkspaceOption option,
        IDesktopLocalizationService texts)
        => option.Width is not null && option.Depth is not null && option.Height is not null
            ? option.DimensionText
            : texts["Cad.Reference.Unbounded"];

    /// <summary>
    /// A mode outside the four listed maps to the Unknown key, so the lookup still gets a key.
    /// </summary>
    public static string ReferenceMode(
        CadReferenceWorkspaceMode mode,
        IDesktopLocalizationService texts)
        => texts[mode switch
        {
            CadReferenceWorkspaceMode.FollowSlicingTarget => "Cad.Reference.Follow",
            CadReferenceWorkspaceMode.PrinterProfile => "Cad.Reference.Profile",
            CadReferenceWorkspaceMode.Custom => "Cad.Reference.Custom",
            CadReferenceWorkspaceMode.Generic => "Cad.Reference.Generic",
            _ => "Cad.Reference.Unknown"
        }];

    /// <summary>
    /// The centered build-plate frame takes its key from the Design set. Any other unlisted frame
    /// maps to the Unknown key.
    /// </summary>
    public static string CoordinateFrame(
        CadCoordinateFrame frame,
        IDesktopLocalizationService texts)
        => texts[frame switch
        {
            CadCoordinateFrame.UnspecifiedLegacyV1 => "Cad.Coordinates.Unconfirmed",
            CadCoordinateFrame.LegacyPositiveXYV1 => "Cad.Coordinates.Positive",
            CadCoordinateFrame.CenteredBuildPlateV1 => "Design.CenteredCoordinates",
            _ => "Cad.Coordinates.Unknown"
        }];
}
