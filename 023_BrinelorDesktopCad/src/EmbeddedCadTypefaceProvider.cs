using SkiaSharp;
using TorviNia.Core.Models;
using TorviNia.Rendering.Scene;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// The two CAD text faces (CadTextFontFamily): Noto Sans Mono CJK SC Bold and Noto Serif CJK SC
/// Regular, the families 019's template definitions name. The font files are not in this repo, so
/// each face is taken from the installed fonts by family name and falls back to the default face.
/// AssetFingerprint names the faces actually resolved, so cached template geometry made with
/// another face is not reused.
/// </summary>
public sealed class EmbeddedCadTypefaceProvider : ICadTypefaceProvider
{
    public const string SansFamily = "Noto Sans Mono CJK SC";
    public const string SerifFamily = "Noto Serif CJK SC";

    private static readonly Lazy<SKTypeface> Sans = new(() => CreateBundledTypeface(CadTextFontFamily.NotoSansMonoCjkScBold));
    private static readonly Lazy<SKTypeface> Serif = new(() => CreateBundledTypeface(CadTextFontFamily.NotoSerifCjkScRegular));

    public static string AssetFingerprint { get; } =
        $"{Sans.Value.FamilyName}-{Sans.Value.FontStyle.Weight}|{Serif.Value.FamilyName}-{Serif.Value.FontStyle.Weight}";

    /// <summary>A new typeface for the family; the caller owns (disposes) it.</summary>
    public static SKTypeface CreateBundledTypeface(CadTextFontFamily family) => family == CadTextFontFamily.NotoSerifCjkScRegular
        ? SKTypeface.FromFamilyName(SerifFamily, SKFontStyle.Normal) ?? SKTypeface.CreateDefault()
        : SKTypeface.FromFamilyName(SansFamily, SKFontStyle.Bold) ?? SKTypeface.CreateDefault();

    public SKTypeface GetTypeface(CadTextFontFamily fontFamily) =>
        fontFamily == CadTextFontFamily.NotoSerifCjkScRegular ? Serif.Value : Sans.Value;
}
