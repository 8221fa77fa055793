/*
 * Maps each supported printer model to its filament operation profile, which lists the allowed
 * materials with a temperature for each.
 */
namespace PriraFen.Core.Printers.Filament;

public static class FilamentOperationProfileCatalog
{
    /// <summary>
    /// Shared by Tina2S and Tina2C: PLA and TPU at 240, PETG at 245.
    /// </summary>
    private static readonly IReadOnlyList<FilamentMaterialProfile> Tina2Materials =
    [
        new(FilamentMaterial.Pla, 240),
        new(FilamentMaterial.Tpu, 240),
        new(FilamentMaterial.Petg, 245)
    ];

    /// <summary>
    /// The spread copies the three base entries and then appends ABS at 240, so Tina2Plus gets four
    /// materials.
    /// </summary>
    private static readonly IReadOnlyList<FilamentMaterialProfile> Tina2PlusMaterials =
    [
        ..Tina2Materials,
        new(FilamentMaterial.Abs, 240)
    ];

    /// <summary>
    /// Each call builds a new profile around a shared static list; any other model throws
    /// ArgumentOutOfRangeException instead of returning an empty profile.
    /// </summary>
    public static FilamentOperationProfile Get(FilamentPrinterModel model) => model switch
    {
        FilamentPrinterModel.Tina2S => new(model, Tina2Materials),
        FilamentPrinterModel.Tina2C => new(model, Tina2Materials),
        FilamentPrinterModel.Tina2Plus => new(model, Tina2PlusMaterials),
        _ => throw new ArgumentOutOfRangeException(nameof(model), model, "不支持的耗材操作机型。")
    };
}
