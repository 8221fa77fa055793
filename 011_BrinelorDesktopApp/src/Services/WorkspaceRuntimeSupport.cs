/*
 * Builds XAML text bindings that turn workspace data into localized display strings. The markup
 * extension pairs the value at Path with the localization service's LanguageCode in a one-way
 * multi-binding, so the text is formatted again when either the value or the language changes. The
 * converter hands the value and the kind string to WorkspacePresentation.Format, which picks a
 * localization key from the value's type and the kind, then fills in the numbers. A type and kind
 * pair that matches no case gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
namespace Brinelor.Desktop.App.Services;
public sealed class WorkspaceTextExtension : MarkupExtension
{
    private readonly string _kind;

    public string Path { get; set; } = ".";

    public WorkspaceTextExtension(string kind) => _kind = kind;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Resolved once when the XAML loads; the same instance is the converter's text source and
        // the source of the language binding.
        var texts = ControlLanguageSubscription.ResolveTexts();
        var binding = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new WorkspaceTextConverter(texts, _kind),
            Bindings = { new Binding(Path), new Binding(nameof(texts.LanguageCode)) { Source = texts } }
        };
        return binding;
    }

    private sealed class WorkspaceTextConverter(IDesktopLocalizationService texts, string kind) : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
            values.Count != 2 || values[1] is not string ? string.Empty : WorkspacePresentation.Format(values[0], kind, texts);
    }
}
internal static class WorkspacePresentation
{
    /// <summary>
    /// Kind must match exactly and is case-sensitive. For Validation the order matters: no objects
    /// wins over a pending or running check, which wins over the fit result. Scales are shown as
    /// percentages, so an effective scale of 1.25 becomes 125.
    /// </summary>
    internal static string Format(object? value, string kind, IDesktopLocalizationService texts) => value switch
    {
        ModelWorkspaceSnapshot snapshot when kind is "Validation" => snapshot.Objects.Count == 0 ? texts["Slice.Workspace.Validation.Empty"] : snapshot.CheckStatus is WorkspaceCheckStatus.Pending or WorkspaceCheckStatus.Checking ? texts["Workspace.Check.Pending"] : snapshot.Validation.Fits ? texts.Format("Slice.Workspace.Validation.Fits", snapshot.BuildVolume.Width, snapshot.BuildVolume.Depth, snapshot.BuildVolume.Height) : texts["Slice.Workspace.Validation.Invalid"],
        ModelWorkspaceObject obj when kind is "Group" => obj.GroupId is null ? texts["Slice.Workspace.NotGrouped"] : string.IsNullOrWhiteSpace(obj.GroupName) ? texts["Slice.Workspace.GroupedUnnamed"] : obj.GroupName!,
        ModelWorkspaceObject obj when kind is "Visibility" => texts[obj.IsVisible ? "Slice.Workspace.Visible" : "Slice.Workspace.Hidden"],
        ModelWorkspaceObject obj when kind is "Overrides" => texts.Format("Slice.Workspace.OverrideCount", obj.SlicingOverrides.Count),
        ModelWorkspaceObject obj when kind is "Transform" => texts.Format("Slice.Workspace.Transform", obj.Transform.PositionX, obj.Transform.PositionY, obj.Transform.PositionZ, obj.Transform.RotationX, obj.Transform.RotationY, obj.Transform.RotationZ, obj.Transform.EffectiveScaleX * 100d, obj.Transform.EffectiveScaleY * 100d, obj.Transform.EffectiveScaleZ * 100d),
        WorkspacePlateSummary plate when kind is "PlateContent" => texts.Format("Slice.Workspace.PlateContent", plate.ObjectCount, plate.TriangleCount),
        WorkspaceModifierSnapshot modifier when kind is "Modifier" => texts.Format("Slice.Workspace.ModifierSummary", texts[ModifierRoleKey(modifier.Role)], modifier.Bounds.Width, modifier.Bounds.Depth, modifier.Bounds.Height, modifier.SlicingOverrides.Count),
        WorkspaceCutConnector connector when kind is "Connector" => FormatConnector(connector, texts),
        _ => string.Empty
    };
    private static string FormatConnector(WorkspaceCutConnector connector, IDesktopLocalizationService texts)
    {
        // Keys are built from enum member names, so renaming a member needs a matching
        // localization key.
        var type = texts[$"Slice.Connector.Type.{connector.Type}"];
        var shape = texts[$"Slice.Connector.Shape.{connector.Shape}"];
        // Snap connectors add the space and bulge proportions; every other type uses the shorter
        // summary.
        return connector.Type == WorkspaceCutConnectorType.Snap
            ? texts.Format("Slice.Connector.Summary.Snap", type, shape, connector.Size, connector.Depth, connector.SizeTolerance, connector.DepthTolerance, connector.SnapSpaceProportion, connector.SnapBulgeProportion)
            : texts.Format("Slice.Connector.Summary.Standard", type, shape, connector.Size, connector.Depth, connector.SizeTolerance, connector.DepthTolerance);
    }
    /// <summary>
    /// Any role not listed, including plain models, uses the Model label.
    /// </summary>
    private static string ModifierRoleKey(WorkspaceMeshRole role) => role switch
    {
        WorkspaceMeshRole.ParameterModifier => "Slice.Modifier.Role.Parameter",
        WorkspaceMeshRole.SupportEnforcer => "Slice.Modifier.Role.Enforcer",
        WorkspaceMeshRole.SupportBlocker => "Slice.Modifier.Role.Blocker",
        _ => "Slice.Modifier.Role.Model"
    };
}
