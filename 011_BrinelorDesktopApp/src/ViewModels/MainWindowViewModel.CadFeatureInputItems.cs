/*
 * Declares the row records the CAD view-model uses, together with two item models for editing
 * feature inputs. The boolean item hands each toggle request to a callback that may refuse it. The
 * input item turns a procedural section or path asset into editable parameter items whose defaults
 * come from the asset. It then parses the edited values back into a replacement asset through
 * CadAdvancedCommandInputs.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record TubeCapOutputRecord(
    Guid ItemId,
    string Role,
    int InstanceVersion,
    int Revision,
    string Geometry,
    int Rule,
    string Pose,
    double[] Size,
    string Time,
    string Action
);

public sealed record CadSummaryRow(
    string Label,
    string Value,
    string AutomationId);

public sealed record ViewportFocusRequest(
    TemplateFaceView? View,
    IReadOnlyList<Guid> ObjectIds);

public sealed class CadFeatureBooleanInputItem : ObservableObject
{
    /// <summary>
    /// Receives the item and the requested value, and returns whether the change is accepted.
    /// </summary>
    private readonly Func<CadFeatureBooleanInputItem, bool, bool> _change;
    private bool _isIncluded;
    private bool _canToggle;
    public CadFeatureBooleanInputItem(
        CadFeatureTargetOption option,
        bool included,
        Func<CadFeatureBooleanInputItem, bool, bool> change)
    { Option = option; _isIncluded = included; _change = change; }
    public CadFeatureTargetOption Option { get; }
    public string Name => Option.Name;
    public string AutomationId => "Design.Feature.Boolean.Input." + Option.Reference;
    public bool IsIncluded
    {
        get => _isIncluded;
        // The callback is consulted before the store, so a refused change leaves the value as it
        // was and raises no property notification.
        set { if (value != _isIncluded && _change(this, value)) SetProperty(ref _isIncluded, value); }
    }
    public bool CanToggle
    {
        get => _canToggle;
        internal set => SetProperty(ref _canToggle, value);
    }
}

public sealed class CadFeatureInputItem
{
    private readonly Dictionary<string, string> _defaults;
    private readonly CadAdvancedGeometryKind _parserKind;
    private readonly string _initialSignature;
    public CadFeatureInputItem(
        CadProceduralInputAsset asset,
        IDesktopLocalizationService texts,
        Action changed)
    {
        Asset = asset;
        // Section assets are parsed as Extrude and all other assets as Sweep, and BuildReplacement
        // parses with this same kind.
        _parserKind = asset.Kind == CadProceduralInputKind.Section
            ? CadAdvancedGeometryKind.Extrude
            : CadAdvancedGeometryKind.Sweep;
        var fields = CadAdvancedCommandInputs.Describe(_parserKind);
        // Field defaults are copied first and then overwritten with the asset's data, so fields
        // not shown as parameters still carry a value when Values merges them.
        _defaults = fields.ToDictionary(field => field.Id, field => field.DefaultValue);
        if (asset.Section is { } section)
        {
            _defaults["section1.shape"] = "Contours";
            // Rings are joined with '|', points with ';' and coordinates with ','. For example, a
            // single ring (0,0),(2,1) becomes "0,0;2,1".
            _defaults["section1.contours"] = string.Join('|', section.Contours.Select(
                ring => string.Join(';', ring.Select(
                    p => N(p.X) + "," + N(p.Y)))));
            // Width and height are the bounding-box extents over every ring. For points (0,0),
            // (2,1) and (-1,3), both are 3. At least one point is required, because Max and Min
            // throw on an empty sequence.
            var points = section.Contours.SelectMany(ring => ring).ToArray();
            _defaults["section1.width"] = N(points.Max(p => p.X) - points.Min(p => p.X));
            _defaults["section1.height"] = N(points.Max(p => p.Y) - points.Min(p => p.Y));
        }
        else if (asset.Path is { } path)
        {
            _defaults["pathKind"] = path.Kind.ToString();
            _defaults["pathPoints"] = string.Join(';', path.Points.Select(V));
            _defaults["pathRadius"] = N(path.Radius);
            _defaults["pathAngle"] = N(path.AngleDegrees);
            _defaults["pathPitch"] = N(path.Pitch);
            _defaults["pathTurns"] = N(path.Turns);
            _defaults["segments"] = path.Segments.ToString(
                CultureInfo.InvariantCulture);
        }
        // Only the fields for this asset's kind become parameters, each seeded from _defaults. An
        // edit notifies the owner and then recomputes visibility, because a changed value can
        // alter which fields IsActive reports.
        Parameters = [.. fields
            .Where(field => asset.Kind == CadProceduralInputKind.Section
                ? field.Id is "section1.shape" or "section1.contours"
                    or "section1.width" or "section1.height"
                : field.Id is "pathKind" or "segments" or "pathPoints" or
                    "pathRadius" or "pathAngle" or "pathPitch" or "pathTurns")
            .Select(field => new CadAdvancedParameterItem(
                field with { DefaultValue = _defaults[field.Id] }, texts, () =>
                {
                    changed();
                    RefreshVisibility();
                }, "Design.Feature.Input." + asset.Id.ToString("N") + "."))];
        // Taken after the parameters are seeded, so HasChanges compares later edits against the
        // asset's own values.
        _initialSignature = Signature;
        RefreshVisibility();
    }
    public CadProceduralInputAsset Asset { get; }
    public string DisplayName => Asset.Name + " · " +
        Asset.Id.ToString("N")[..8] + " · v" + Asset.Revision;
    public IReadOnlyList<CadAdvancedParameterItem> Parameters { get; }
    /// <summary>
    /// A JSON array of id and value pairs in parameter order, so any edited value changes the
    /// string.
    /// </summary>
    public string Signature => JsonSerializer.Serialize(
        Parameters.Select(item => new { item.Field.Id, item.Value }));
    public bool HasChanges => Signature != _initialSignature;
    /// <summary>
    /// Parses the merged values with the kind chosen at construction. A section asset keeps its
    /// other section data and takes only the contours of the first parsed section. A path asset is
    /// assumed to have a non-null Path and keeps its old Origin and Reverse.
    /// </summary>
    public CadProceduralInputAsset BuildReplacement()
    {
        var values = Values();
        var definition = CadAdvancedCommandInputs.Parse(_parserKind, values);
        if (Asset.Section is { } oldSection)
        {
            return Asset with
            {
                Section = oldSection with
                {
                    Contours = definition.Sections[0].Contours
                }
            };
        }
        var oldPath = Asset.Path!;
        return Asset with
        {
            Path = definition.Path with
            {
                Origin = oldPath.Origin,
                Reverse = oldPath.Reverse
            }
        };
    }
    public void RefreshLanguage(IDesktopLocalizationService texts)
    {
        foreach (var item in Parameters) item.RefreshLanguage(texts);
    }
    private Dictionary<string, string> Values()
    {
        // Starts from a copy of the defaults so the parser also receives fields that are not
        // exposed as parameters, with edited values laid on top.
        var values = new Dictionary<string, string>(_defaults);
        foreach (var item in Parameters) values[item.Field.Id] = item.Value;
        return values;
    }
    private void RefreshVisibility()
    {
        var values = Values();
        foreach (var item in Parameters)
            item.IsVisible = CadAdvancedCommandInputs.IsActive(
                item.Field.Id, values);
    }
    /// <summary>
    /// Round-trip format with the invariant culture, so the text parses back to the same double and
    /// always uses '.' as the decimal separator, whatever the user's locale.
    /// </summary>
    private static string N(double value) => value.ToString(
        "R", CultureInfo.InvariantCulture);
    private static string V(CadVector3 value) => N(value.X) + "," +
        N(value.Y) + "," + N(value.Z);
}
