/*
 * Immutable record of label-holder measurements: paper flag, media, slot, holder, lip, visible
 * window and channel sizes.
 */
namespace TorviNia.Core.Templates;

public sealed record StorageLabelHolderFit(
    bool Paper,
    double MediaThickness,
    double SlotNormal,
    double HolderWidth,
    double HolderHeight,
    double HolderDepth,
    double LipInner,
    double LipOverlap,
    double VisibleWidth,
    double VisibleHeight,
    double ChannelWidth,
    double ChannelDepth);
