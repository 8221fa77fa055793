namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Immutable photo data. W, H, T and E are stored unchecked, so no range or sign rule applies here.
/// </summary>
public sealed record PictureFramePathPhoto(double W, double H, double T, string Src, double E);

public sealed class PictureFramePath
{
    /// <summary>
    /// Only this member is a mutable Dictionary; init stops reassignment, yet steps can still be
    /// added or removed after construction.
    /// </summary>
    public required Dictionary<string, PictureFrameStep> Steps { get; init; }
    public required IReadOnlyList<PictureFrameSeq> Seq { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a path built without guards has no guard entries.
    /// </summary>
    public IReadOnlyList<PictureFrameGuard> Guard { get; init; } = [];
    public required string Use { get; init; }
    /// Physical thickness (mm) of the picked picture. Mutable: set when the
    /// value is supplied.
    public double PmE { get; set; }
    /// Where PmE came from once it is set.
    public string? PmWhy { get; set; }
    /// W/H/T/E and source of the photo.
    public required PictureFramePathPhoto Photo { get; init; }
}

/// <summary>
/// Edge defaults to false, so an item marks an edge only when a caller passes true.
/// </summary>
public sealed record PictureFramePathItem(PictureFrameEvent Event, string Now, bool Edge = false);

/// One cell of the frame rule: its state, key label, time, the items
/// emitted there, their text, and the step at the cell.
public sealed record PictureFramePathAt(
    string State,
    string K,
    double S,
    IReadOnlyList<PictureFramePathItem> Items,
    string Text,
    PictureFrameStep Step);

/// The route's whole picture as one map: Procs maps each event to its
/// label (K), emit text (D) and edge flag (E), with summary counts.
public sealed record PictureFramePathView(
    string State,
    IReadOnlyDictionary<string, (string K, string D, string E)> Procs,
    string Summary,
    int Hits,
    int Unknown,
    int Off,
    string Hint,
    string Limit);
