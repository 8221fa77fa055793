/*
 * Immutable records that carry data between the CAD sidebar code and its views: selectable print
 * poses, add-item targets, two-line hand stamp text with its outlines, and one record per output
 * for pendant and lidded box results.
 */
using System.Runtime.CompilerServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.LiddedBox;

namespace Brinelor.Desktop.App.ViewModels;

public sealed record CadPrintPoseOption(string Value, string Label)
{
    /// <summary>
    /// Returning Label means any control that shows items through ToString displays the readable
    /// label, while Value keeps the stored key.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record CadAddItemTarget(Guid? ItemId, string Name)
{
}

internal sealed record HandStampTextBundle(
    HandStampTextGlyphs Line1,
    HandStampTextGlyphs Line2,
    IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateTextOutline> Outlines)
{
}

internal sealed record HolidayPendantOutputRecord(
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
    string Action)
{
}

internal sealed record HolidayPendantOutputFit(
    string Name,
    double[] Size,
    bool Fits)
{
}

internal sealed record LiddedBoxOutputRecord(
    string Role,
    int Revision,
    string Mesh,
    string Fit,
    string Time,
    string Action)
{
}
