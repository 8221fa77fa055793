namespace Brinelor.Desktop.Cad.Relief;

/// <summary>What transparent pixels count as when an image becomes a relief height field.</summary>
public enum ReliefAlphaBackground
{
    Black,
    White,
}

/// <summary>
/// How an image is turned into a relief height field: the longest side in samples, brightness
/// shift, contrast and gamma, whether dark is high (Invert), the background under transparency and
/// the box-blur radius.
/// </summary>
public sealed record ReliefImagePreprocessOptions(
    int MaximumSampleDimension,
    double Brightness,
    double Contrast,
    double Gamma,
    bool Invert,
    ReliefAlphaBackground AlphaBackground,
    int DenoiseRadius);
