/*
 * Records that describe which project revision and items an output covers, and which item poses
 * were overridden during placement.
 */
namespace Brinelor.Desktop.Cad;

public sealed record DesktopItemOutputScope(
    Guid ProjectId,
    long Revision,
    IReadOnlyList<Guid> ItemIds,
    DesktopItemPoseSource PoseSource,
    string RelevantSourceSha256);

public sealed record DesktopItemOutputPlacement(
    IReadOnlySet<Guid> OverriddenItems,
    bool TranslationDiscarded);
