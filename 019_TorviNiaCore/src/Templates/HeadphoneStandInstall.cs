/*
 * Holds the results of an install check: a list of hits, each naming a mover, an obstacle and a
 * penetration depth, along with a result for each pad direction.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Ok means the install produced no hits.
/// </summary>
public sealed record HeadphoneStandInstall(
    IReadOnlyList<HeadphoneStandInstallHit> Hits,
    string Want,
    string Direction,
    CadVector3 PadVector,
    IReadOnlyList<HeadphoneStandPadDirection> Directions)
{
    public bool Ok => Hits.Count == 0;
}

public sealed record HeadphoneStandPadDirection(
    string Id,
    CadVector3 Vector,
    bool Ok,
    HeadphoneStandInstallHit? First,
    IReadOnlyList<HeadphoneStandInstallHit> Hits);

public sealed record HeadphoneStandInstallHit(
    string Step,
    string Direction,
    double U,
    double Progress,
    string Mover,
    string Obstacle,
    double Penetration)
{
    /// <summary>
    /// Joins the two part names with a slash, so mover "pad" and obstacle "base" give "pad/base".
    /// </summary>
    public string Who => Mover + "/" + Obstacle;
}
