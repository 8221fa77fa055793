using TorviNia.Core.Printing;

namespace TorviNia.HostContracts;

/// <summary>
/// Defines deterministic selection behavior shared by native hosts.
/// </summary>
public static class CadHostPrinterSelectionPolicy
{
    /// <summary>
    /// Creates one initial slicing choice for each distinct build profile.
    /// If several printers share the same name and build volume, the first
    /// entry in list order represents them. An already selected printer
    /// represents its group instead.
    /// </summary>
    public static IReadOnlyList<CadHostPrinterChoice> CreateChoices(
        IReadOnlyList<CadHostPrinter> printers,
        string? selectedPrinterId)
    {
        // A null list throws; an empty list yields an empty result, not an error.
        ArgumentNullException.ThrowIfNull(printers);

        var choices = new List<CadHostPrinterChoice>(printers.Count);
        // GroupBy keeps groups in order of first appearance, so choices follow the printers' list
        // order.
        foreach (var profileGroup in printers.GroupBy(
                     CreateProfileKey,
                     StringComparer.Ordinal))
        {
            // A blank or absent selection matches nothing, so the group's first printer represents
            // it.
            var alreadySelected = profileGroup.FirstOrDefault(
                printer => !string.IsNullOrWhiteSpace(selectedPrinterId)
                           && string.Equals(
                               selectedPrinterId,
                               printer.Id,
                               StringComparison.Ordinal));
            var representative = alreadySelected ?? profileGroup.First();

            choices.Add(new CadHostPrinterChoice(
                representative,
                representative.DisplayName.Trim(),
                alreadySelected is not null));
        }

        return choices;
    }

    private static string CreateProfileKey(CadHostPrinter printer)
    {
        var profileVolume = printer.BuildVolume;

        var profileName = printer.DisplayName.Trim().ToUpperInvariant();
        // Invariant formatting keeps keys culture-independent; sizes round to three decimals, so
        // 200.0004 and 200 share a key, and the unit separator keeps name and sizes from running
        // together.
        return FormattableString.Invariant(
            $"{profileName}\u001F{profileVolume.Width:0.###}\u001F{profileVolume.Depth:0.###}\u001F{profileVolume.Height:0.###}");
    }
}
