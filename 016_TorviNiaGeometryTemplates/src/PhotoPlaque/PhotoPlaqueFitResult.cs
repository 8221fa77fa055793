/*
 * Holds one fit outcome as an immutable record of pair lists, seat data, clearance, positioning,
 * hold, occlusion and a note.
 */
namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// Record equality compares the three lists by reference, so results with equal contents but
/// different list instances are unequal.
/// </summary>
public sealed record PhotoPlaqueFitResult(
    string? Role,
    IReadOnlyList<PhotoPlaqueFitPair> Pairs,
    IReadOnlyList<PhotoPlaqueFitPair> Hit,
    IReadOnlyList<PhotoPlaqueFitPair> Touch,
    double SeatArea, string? SeatRel,
    PhotoPlaqueFitClearance Clearance,
    bool Positioned,
    string? Hold, PhotoPlaqueOcclusion Occlusion, double OccFrac,
    string? Note);
