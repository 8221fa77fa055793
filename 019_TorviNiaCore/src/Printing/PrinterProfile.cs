/*
 * Lists the three supported printer models with their display names and cubic build volumes, and
 * looks them up by model.
 */
namespace TorviNia.Core.Printing;

public sealed record PrinterProfile(PrinterModel Model, string DisplayName, BuildVolume BuildVolume)
{
    public static IReadOnlyList<PrinterProfile> All { get; } =
    [
        new(PrinterModel.Tina2S, "Tina2S", new BuildVolume(100, 100, 100)),

        new(PrinterModel.Tina3, "Tina3", new BuildVolume(150, 150, 150)),

        new(PrinterModel.TinaUltra, "TinaUltra", new BuildVolume(220, 220, 220)),
    ];

    /// <summary>
    /// The last entry, TinaUltra with a 220 mm build volume.
    /// </summary>
    public static PrinterProfile Default => All[^1];

    public static PrinterProfile Get(PrinterModel model)
    {
        // Single throws InvalidOperationException when no profile or more than one profile has
        // this model.
        return All.Single(profile => profile.Model == model);
    }
}
