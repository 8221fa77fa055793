namespace TorviNia.Geometry.Templates.NapkinRing;

using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// Derived ring content zones.
/// </summary>
public sealed record NapkinRingZones(CookieCutterBounds Box, Paths64 Text, Paths64 Art);

/// <summary>
/// One nameable part of the finished ring geometry.
/// </summary>
public sealed record NapkinRingPart(
    string Key,
    NapkinRingPartKind Kind,
    Paths64 Region,
    string Name)
{
    /// <summary>
    /// -1 marks a part with no position in a sequence.
    /// </summary>
    public int Index { get; init; } = -1;

    /// <summary>
    /// Empty when the part stands for no single character.
    /// </summary>
    public string Character { get; init; } = string.Empty;

    public CookieCutterItem? Item { get; init; }
}

/// <summary>
/// Complete pure product of the napkin-ring model pipeline.
/// </summary>
public sealed record NapkinRingContentResult(
    Paths64 Allowed,
    NapkinRingZones Zones,
    (double X, double Y) ArtCenter,
    NapkinRingNameLayout Name,
    Paths64 Text,
    Paths64 Art,
    Paths64 Border,
    Paths64 Content,
    IReadOnlyList<NapkinRingPart> Parts,
    IReadOnlyList<NapkinRingModelIssue> Issues)
{
    /// <summary>
    /// Shared empty result with no geometry, parts or issues. Zones is null here despite the
    /// non-nullable type, so code reaching Empty must not read Zones members.
    /// </summary>
    public static NapkinRingContentResult Empty { get; } = new(
        new Paths64(),
        null!,
        (0, 0),
        NapkinRingNameLayout.None,
        [],
        [],
        [],
        [],
        Array.Empty<NapkinRingPart>(),
        Array.Empty<NapkinRingModelIssue>());

    /// <summary>
    /// True only while the name layout is in the hand-stamp Pending state; any other state,
    /// including that of NapkinRingNameLayout.None, reads as not pending.
    /// </summary>
    public bool TextPending => Name.State == HandStampTextLineState.Pending;
}

/// <summary>
/// Result of adopting one current graphic artifact.
/// </summary>
public sealed record NapkinRingGraphicAdoption(
    bool Ok,
    string Key,
    string Namespace,
    IReadOnlyList<CookieCutterItem> Items,
    double Scale,
    double Tolerance,
    string Reason);
