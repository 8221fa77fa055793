using System;

namespace TorviNia.Core.Templates;

/// <summary>
/// Mapování pixelů fotodesky na lineární pole: rozměry, kroky Dx/Dy a počátek.
/// </summary>
public sealed record PhotoPlaquePixelMap(int Width, int Height, int Dx, int Dy, int Origin)
{
    /// <summary>Lineární index pixelu (tx, ty).</summary>
    public int IndexOf(int tx, int ty) => Origin + tx * Dx + ty * Dy;
}

/// <summary>Jas → laserový výkon.</summary>
public sealed record PhotoPlaqueTone(double Black, double White, double Gamma, double Background)
{
    /// <summary>Světlost jasu l0: <c>(l0 − černá)/(bílá − černá)</c>
    /// oříznuto do 0–1, pak <c>pow(·, γ)</c> (γ = 1 se vynechá).</summary>
    public double L1(double l0)
    {
        // Maps l0 linearly so Black gives 0 and White gives 1, e.g. Black 0.1, White 0.9, l0 0.5
        // gives 0.5. White equal to Black divides by zero.
        double v = (l0 - Black) / (White - Black);
        // Clamps to 0–1 so values outside the black/white range saturate and Pow never sees a
        // negative base.
        v = v < 0.0 ? 0.0 : v > 1.0 ? 1.0 : v;
        // Skipping Pow at gamma 1 returns v unchanged; v 0.5 with gamma 2 gives 0.25.
        return Gamma == 1.0 ? v : Math.Pow(v, Gamma);
    }

    /// <summary>Světlost podkladu.</summary>
    public double BackgroundL1 => L1(Background / 255.0);
}

/// <summary>Chyba tónu fotky (kód "toneBW").</summary>
public sealed record PhotoPlaqueToneError(string Kind, string Message)
{
    public const string Code = "toneBW";
}

/// <summary>Osově zarovnaný obdélník; Width = X1 − X0, Height = Y1 − Y0.</summary>
public readonly record struct PhotoPlaqueRect(double X0, double Y0, double X1, double Y1)
{
    /// <summary>
    /// Negative when X1 is less than X0; the record does not order its corners.
    /// </summary>
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
}

/// <summary>Plán ořezu fotky na desku.
/// Při <see cref="Ok"/> == false nese <see cref="Error"/> důvod.</summary>
public sealed record PhotoPlaqueCropPlan
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public double ULo { get; init; }
    public double VLo { get; init; }
    public PhotoPlaqueRect Rect { get; init; }
    public double MaxWidth { get; init; }
    public double MaxHeight { get; init; }
    public double Scale { get; init; }
    public PhotoPlaqueRect Content { get; init; }
    public bool Cover { get; init; }
    public double LostFraction { get; init; }
}
