/*
 * Turns a bound design-view object into localized display text or an icon source for XAML. The
 * markup extension checks at construction that the requested kind is one of a fixed set.
 * ProvideValue then builds a one-way MultiBinding that pairs the data at the given path with the
 * localization service's LanguageCode. A nested converter picks a formatter from the kind and the
 * runtime type of the bound value. It hands most of the work to CadDisplayText,
 * CadShapeIconCatalog and DesignTemplateDisplayText, and maps feature and parameter names to
 * resource keys itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Used in markup as a single-argument or two-argument extension: the first argument selects which
/// display field to produce, and the optional second is the binding path to the source object.
/// </summary>
public sealed class DesignTextExtension : MarkupExtension
{
    /// <summary>
    /// One of the kind strings accepted by the constructor; the converter switches on it for every
    /// value it converts.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Binding path for the first MultiBinding input; "." binds the current DataContext itself.
    /// </summary>
    private readonly string _path;

    /// <summary>
    /// Defaults the path to ".", so the converter receives the whole DataContext, such as a list
    /// item.
    /// </summary>
    public DesignTextExtension(string kind)
        : this(kind, ".")
    {
    }

    public DesignTextExtension(string kind, string path)
    {
        // Rejecting unknown kinds here surfaces a misspelt kind when the extension is created.
        // Without this check, the converter's fallback arm would quietly render an empty string.
        if (kind is not ("RecentSummary" or "RecentCardMetadata" or "RecentOpened" or "TemplateResult"
            or "InsertMode" or "CadShape" or "CadShapeIcon" or "CadBoolean" or "CadUnit"
            or "CadParameter" or "CadParameterName" or "CadTreeSubtitle" or "CadTreeIcon" or "CadTreeExpand"
            or "FeatureParameter" or "FeatureName" or "FeatureImpact" or "CadReference" or "CadReferenceDimensions"))
        {
            throw new ArgumentException("Unsupported design display field.", nameof(kind));
        }

        _kind = kind;
        _path = path;
    }

    /// <summary>
    /// The binding ProvideValue makes, for views built in code (ProvideValue does not use the
    /// service provider).
    /// </summary>
    public BindingBase ToBinding() => (BindingBase)ProvideValue(null!);

    /// <summary>
    /// Every call builds a new binding and a new converter. The service provider argument is never
    /// read, which is why ToBinding can pass null.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The localization service is resolved once, when the binding is created. The converter
        // keeps this instance for all later conversions.
        var texts = ControlLanguageSubscription.ResolveTexts();
        // The second input, LanguageCode taken from the same service, is never used for its value.
        // It is there so that a notified language change re-runs the converter and the text is
        // re-localized.
        return new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new DesignTextConverter(texts, _kind),
            Bindings = { new Binding(_path), new Binding("LanguageCode") { Source = texts } }
        };
    }

    /// <summary>
    /// Holds the localization service and the kind captured through the primary constructor. It
    /// converts in one direction only; no ConvertBack is shown.
    /// </summary>
    private sealed class DesignTextConverter(IDesktopLocalizationService texts, string kind) : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Returns an empty string while the inputs are incomplete. That covers any count other
            // than two, or a language code that is still null or not a string.
            if (values.Count != 2 || values[1] is not string)
            {
                return string.Empty;
            }

            // Each arm needs both the kind and the runtime type of values[0] to match; any other
            // pair falls to an empty string. FeatureName takes a CadFeatureItem, a plain string or
            // a CadFeatureTreeEntry. CadTreeIcon returns UnsetValue when the subtitle has no icon
            // resource key, which lets the target property keep its default. FeatureImpact splits
            // on both "、" and " · " and rejoins with "、". For example, "basic.cube · Mirror" is
            // split into two names: the first starts with "basic.", so it goes to ShapeName, while
            // "Mirror" goes to FeatureName. The result is the two localized names joined by "、".
            return kind switch
            {
                "RecentSummary" when values[0] is RecentCadDesignProject project =>
                    texts.Format("Design.Recent.Summary", project.ObjectCount, project.FileSizeText),
                "RecentCardMetadata" when values[0] is RecentCadDesignProject project =>
                    project.LastOpenedUtc.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.CurrentCulture)
                    + " · "
                    + texts.Format("Slice.ObjectCount", project.ObjectCount),
                "RecentOpened" when values[0] is RecentCadDesignProject project =>
                    texts.Format("Design.Recent.LastOpened", project.LastOpenedUtc.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.CurrentCulture)),
                "TemplateResult" when values[0] is DesignTemplateDefinition definition =>
                    DesignTemplateDisplayText.ResultKind(definition, texts),
                "InsertMode" when values[0] is CadTemplateInsertModeOption mode => texts[mode.Mode switch
                {
                    CadTemplateInsertMode.NewItem => "Template.Mode.NewItem",
                    CadTemplateInsertMode.ReplaceItem => "Template.Mode.ReplaceItem",
                    CadTemplateInsertMode.AddToCurrent => "Template.Mode.AddItem",
                    _ => "Template.Mode.ReplaceProject"
                }],
                "CadShape" when values[0] is CadShapeOption shape =>
                    CadDisplayText.ShapeName(shape.DefinitionId, shape.Name, texts),
                "CadShapeIcon" when values[0] is CadShapeOption shape =>
                    CadShapeIconCatalog.ResolveSource(shape.DefinitionId),
                "CadBoolean" when values[0] is CadBooleanOperationOption boolean => CadDisplayText.BooleanText(boolean, texts, false),
                "CadUnit" when values[0] is CadObjUnitOption unit => CadDisplayText.UnitName(unit, texts),
                "CadParameter" when values[0] is CadPrimitiveParameterItem parameterItem =>
                    CadDisplayText.ParameterLabel(parameterItem, texts),
                "CadParameterName" when values[0] is CadPrimitiveParameterItem parameterItem =>
                    CadDisplayText.ParameterName(parameterItem, texts),
                "CadTreeSubtitle" when values[0] is CadObjectTreeItem item => CadDisplayText.TreeSubtitle(item, texts),
                "CadTreeIcon" when values[0] is CadObjectTreeItem item =>
                    CadShapeIconCatalog.ResourceKey(item.Subtitle) is null ? AvaloniaProperty.UnsetValue : CadShapeIconCatalog.ResolveSource(item.Subtitle),
                "CadTreeExpand" when values[0] is CadObjectTreeItem item => CadDisplayText.TreeExpandAction(item, texts),
                "FeatureParameter" when values[0] is CadFeatureParameterItem featureParameter => FeatureParameterLabel(featureParameter.Definition.Name, texts),
                "FeatureName" when values[0] is CadFeatureItem feature => FeatureName(feature.Node.Name, texts),
                "FeatureName" when values[0] is string name => FeatureName(name, texts),
                "FeatureName" when values[0] is CadFeatureTreeEntry entry => FeatureName(entry.Name, texts),
                "FeatureImpact" when values[0] is string impact =>
                    string.Join("、", impact.Split(["、", " · "], StringSplitOptions.None).Select(name =>
                        name.StartsWith("basic.", StringComparison.Ordinal)
                            ? CadDisplayText.ShapeName(name, name, texts)
                            : FeatureName(name, texts))),
                "CadReference" when values[0] is CadReferenceWorkspaceOption reference =>
                    CadDisplayText.ReferenceName(reference, texts),
                "CadReferenceDimensions" when values[0] is CadReferenceWorkspaceOption reference =>
                    CadDisplayText.ReferenceDimensions(reference, texts),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Maps a feature parameter's internal name to a label. Axis-suffixed names reuse one
        /// shared resource and append the axis letter, so "centerX" becomes the text of
        /// "Design.CircleCenter" followed by " X". The mesh, path and section names become keys
        /// directly: "pathTurns" looks up "Advanced.Field.pathTurns". Any name not listed is shown
        /// as is.
        /// </summary>
        private static string FeatureParameterLabel(string name, IDesktopLocalizationService texts) => name switch
        {
            "count" => texts["Common.Quantity"],
            "spacing" => texts["Slice.Spacing"],
            "angle" => texts["Slice.Angle"],
            "countX" => texts["Design.ArrayCountX"],
            "countY" => texts["Design.ArrayCountY"],
            "spacingX" => texts["Design.ArraySpacingX"],
            "spacingY" => texts["Design.ArraySpacingY"],
            "centerX" => texts["Design.CircleCenter"] + " X",
            "centerY" => texts["Design.CircleCenter"] + " Y",
            "centerZ" => texts["Design.CircleCenter"] + " Z",
            "positionX" => texts["Design.Position"] + " X",
            "positionY" => texts["Design.Position"] + " Y",
            "positionZ" => texts["Design.Position"] + " Z",
            "rotationX" => texts["Common.Rotate"] + " X",
            "rotationY" => texts["Common.Rotate"] + " Y",
            "rotationZ" => texts["Common.Rotate"] + " Z",
            "sizeX" => texts["Common.Size"] + " X",
            "sizeY" => texts["Common.Size"] + " Y",
            "sizeZ" => texts["Common.Size"] + " Z",
            "meshWidth" or "meshDepth" or "meshRiseX" or "meshRiseY" or "meshLayerDistance"
                or "meshUSegments" or "meshVSegments"
                or "meshLobe1CenterX" or "meshLobe1CenterY" or "meshLobe1RadiusX" or "meshLobe1RadiusY"
                or "meshLobe1RotationDegrees" or "meshLobe1Amplitude" or "meshLobe1SkewX" or "meshLobe1SkewY"
                or "meshLobe2CenterX" or "meshLobe2CenterY" or "meshLobe2RadiusX" or "meshLobe2RadiusY"
                or "meshLobe2RotationDegrees" or "meshLobe2Amplitude" or "meshLobe2SkewX" or "meshLobe2SkewY"
                or "segments" or "distance" or "levels" or "endScale" or "twist"
                or "pathRadius" or "pathPitch" or "pathTurns" or "pathAngle"
                or "section1.width" or "section1.height" or "section2.width" or "section2.height"
                => texts["Advanced.Field." + name],
            _ => name
        };

        /// <summary>
        /// Maps an operation or feature name to display text. The "Advanced." names drop their
        /// prefix and look up "Advanced.Command." plus the rest, so "Advanced.Loft" reads
        /// "Advanced.Command.Loft". Several operations share one label: all three array kinds use
        /// "Design.Array", and EditObject, SetTransforms and SetRole all use
        /// "Design.TransformAppearance". Unlisted names are returned unchanged.
        /// </summary>
        private static string FeatureName(string name, IDesktopLocalizationService texts) => name switch
        {
            "Advanced.AppearanceMesh" or "Advanced.Revolve" or "Advanced.Chamfer" or "Advanced.Sweep"
                or "Advanced.Shell" or "Advanced.Twist" or "Advanced.Taper" or "Advanced.Loft"
                or "Advanced.Bend" or "Advanced.Fillet" or "Advanced.Subdivide" => texts["Advanced.Command." + name["Advanced.".Length..]],
            "CreateGridArray" or "CreateLinearArray" or "CreateCircularArray" => texts["Design.Array"],
            "Mirror" => texts["Slice.Mirror"],
            "Align" => texts["Design.Align"],
            "EditObject" => texts["Design.TransformAppearance"],
            "Group" => texts["Design.Group"],
            "Ungroup" => texts["Design.Ungroup"],
            "DuplicateSelection" => texts["Common.Duplicate"],
            "RenameGroup" => texts["Design.Context.RenameGroup"],
            "Delete" => texts["Common.Delete"],
            "SnapBelow" => texts["Design.SnapBelow"],
            "RetainInputs" => texts["Feature.RetainInputs"],
            "AddShape" => texts["Design.BasicShapes"],
            "CenterSelection" => texts["Design.Context.CenterOnPlatform"],
            "MoveToPlate" => texts["Cad.Status.DroppedToPlate"],
            "ApplyTransformDelta" => texts["Cad.Status.TransformRepeated"],
            "SetTransforms" => texts["Design.TransformAppearance"],
            "SetRole" => texts["Design.TransformAppearance"],
            "GroupDifference" or "SetGroupBooleanEnabled" => texts["Cad.Boolean.Subtract"],
            "DetachGroupInput" => texts["Design.Feature.RemoveInput"],
            "Boolean" => texts["Design.ApplyBoolean"],
            _ => name
        };
    }
}
