/*
 * Declares small records for stencil output, fit checks and text bundles, a helper that fills
 * template parameter dictionaries from plain values, a re-edit context record, and a selectable
 * topology item. The item maps its candidate's boundary into world space once, at construction. It
 * calls its owner back whenever its selection flag changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record StencilOutputRecord(
    Guid ItemId,
    string Role,
    int InstanceVersion,
    int Revision,
    string Geometry,
    int Rule,
    string Pose,
    double Rotation,
    double[] Size,
    string Device,
    string Time,
    string Action);

internal sealed record StencilOutputFit(
    string Name,
    double[] Size,
    bool Fits);

internal sealed record StencilTextBundle(
    HandStampTextGlyphs Line1,
    HandStampTextGlyphs Line2,
    IReadOnlyDictionary<string, TemplateTextOutline> Outlines);

internal static class StorageLabelValueExtensions
{
    public static Dictionary<string, TemplateParameterValue> With(
        this Dictionary<string, TemplateParameterValue> values,
        string id,
        object value)
    {
        // A double becomes a number, a bool a boolean and a string an enum value. Any other type,
        // including int or null, throws with the id as message. An existing key is overwritten.
        values[id] = value switch
        {
            double number => new TemplateNumberValue(number),
            bool boolean => new TemplateBooleanValue(boolean),
            string text => new TemplateEnumValue(text),
            _ => throw new ArgumentException(id)
        };
        // Returning the same dictionary lets calls chain, e.g. values.With("a", 1.0).With("b",
        // true).
        return values;
    }
}

public sealed record CadTemplateReeditContext(
    CadDesignTemplateSource Record,
    ParametricTemplateDefinition Definition,
    IReadOnlyDictionary<string, TemplateParameterValue> Parameters,
    IReadOnlyList<Guid> ItemIds);

public sealed partial class CadTopologySelectionItem : ObservableObject
{
    private readonly Action _changed;
    private readonly bool _feature;
    [ObservableProperty] private bool _isSelected;
    public CadTopologySelectionItem(CadTopologySelectionCandidate candidate,
        CadTransform transform, int index, string label, Action changed,
        bool feature = false)
    {
        Candidate = candidate; Index = index; Label = label; _changed = changed;
        _feature = feature;
        // The points are narrowed to float and transformed once, so later changes to the transform
        // do not move WorldBoundary.
        var matrix = transform.CreateMatrix();
        WorldBoundary = candidate.Boundary.Select(point => Vector3.Transform(
            new Vector3((float)point.X, (float)point.Y, (float)point.Z), matrix)).ToArray();
    }
    public CadTopologySelectionCandidate Candidate { get; }
    public int Index { get; }
    public string Label { get; private set; }
    public IReadOnlyList<Vector3> WorldBoundary { get; }
    /// <summary>
    /// For example, index 3 without the feature flag gives "Design.Advanced.Topology.Item.3".
    /// </summary>
    public string AutomationId => (_feature
        ? "Design.Feature.Topology.Item." : "Design.Advanced.Topology.Item.") +
        Index.ToString();
    /// <summary>
    /// Label has a plain private setter, so the change notification is raised here by hand.
    /// </summary>
    public void RefreshLabel(string label) { Label = label; OnPropertyChanged(nameof(Label)); }
    /// <summary>
    /// The toolkit runs this hook only when IsSelected actually changes value, so setting the same
    /// value again does not call the owner.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _changed();
}
