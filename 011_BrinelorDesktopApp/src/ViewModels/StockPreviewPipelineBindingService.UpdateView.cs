/*
 * Declares immutable records that carry bookmark data: shapes built from CAD vectors, output item
 * rows, size-fit results, short text blocks and bars.
 */
namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares the Points array by reference, so shapes holding equal vertices in
/// separate arrays are unequal.
/// </summary>
internal sealed record BookmarkPageShape(
    TorviNia.Core.Models.CadVector3[] Points,
    bool Closed,
    string Label,
    string Tone,
    string Layer);

internal sealed record BookmarkOutputRecord(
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
    string Action,
    int CheckRule);

internal sealed record BookmarkOutputFit(string Name, double[] Size, bool Fits);

internal sealed record BookmarkBriefText(
    string Head,
    string Body,
    string Full,
    bool Danger);

/// <summary>
/// Being a readonly record struct, each bar copies by value.
/// </summary>
internal readonly record struct BookmarkBar(
    string Row,
    int Index,
    int Layer,
    double T0,
    double T1,
    bool Point,
    bool Narrow);
