/*
 * Per-key items pair measured and analytic values with a state and note; the verdict filters its
 * items by state and looks them up by key.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarReadbackItem(
    string Key,
    string Name,
    SplitCollarReadbackState State,
    double Measured,
    double Analytic,
    string Note);

public sealed record SplitCollarReadbackVerdict(
    SplitCollarReadbackSource Source,
    IReadOnlyList<SplitCollarReadbackItem> Items)
{
    /// <summary>Csak a <c>Bad</c> elemek.</summary>
    public IReadOnlyList<SplitCollarReadbackItem> Mismatches =>
        [.. Items.Where(i => i.State == SplitCollarReadbackState.Bad)];

    /// <summary>Csak a <c>Unconfirmed</c> elemek.</summary>
    public IReadOnlyList<SplitCollarReadbackItem> Unconfirmed =>
        [.. Items.Where(i => i.State == SplitCollarReadbackState.Unconfirmed)];

    /// <summary>Csak a <c>Low</c> elemek.</summary>
    public IReadOnlyList<SplitCollarReadbackItem> Low =>
        [.. Items.Where(i => i.State == SplitCollarReadbackState.Low)];

    /// <summary>
    /// True for an empty item list, since All on an empty sequence is true; any Low, Unconfirmed or
    /// Bad item makes it false.
    /// </summary>
    public bool AllOk => Items.All(i => i.State == SplitCollarReadbackState.Ok);

    /// <summary>
    /// Ordinal key match returning the first hit, so later duplicates are ignored; null when no key
    /// matches.
    /// </summary>
    public SplitCollarReadbackItem? Item(string key) => Items.FirstOrDefault(i => i.Key == key);
}
