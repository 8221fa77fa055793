namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// One candidate the hand-stamp output was checked against: its name,
/// its size, and whether the output fits it.
/// </summary>
internal sealed record HandStampOutputFit(string Name, double[] Size, bool Fits);
