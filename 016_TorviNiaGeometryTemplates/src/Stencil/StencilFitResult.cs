namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// Outcome of confining a stencil's ink inside its matched frame: whether the attempt succeeded, an
/// explanation in <see cref="Why"/>, the applied scale percentage and offsets, and whether the fit
/// was <see cref="Resolved"/>.
/// </summary>
public sealed record StencilFitResult(bool Ok, string Why, double ScalePercent, double Dx, double Dy, bool Resolved);
