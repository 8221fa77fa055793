namespace TorviNia.Core.Templates;

/// <summary>
/// One run of ribs along the outline: whether it is the whole closed loop, where it starts, its
/// clear length, the ribs in it, and their pitch.
/// </summary>
public sealed record PenHolderRibRun(bool Closed, double Start, double Length, int Count, double Pitch);
