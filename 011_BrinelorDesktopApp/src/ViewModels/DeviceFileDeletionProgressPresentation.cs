/*
 * Turns a deletion count into a whole-number percent and a localized line, with the file name
 * added when one is given.
 */
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

internal readonly record struct DeviceFileDeletionProgressPresentation(double Percent, string Text)
{
    internal static DeviceFileDeletionProgressPresentation Create(int processedCount, int totalCount, string? currentFileName, IDesktopLocalizationService texts)
    {
        ArgumentNullException.ThrowIfNull(texts);

        // A zero or negative total returns 0 percent and the not-started text, so the division
        // below never sees a zero divisor.
        if (totalCount <= 0)
        {
            return new DeviceFileDeletionProgressPresentation(0, texts["DeviceFile.DeleteProgress.NotStarted"]);
        }

        // Clamping keeps the percent within 0 to 100. Math.Round rounds ties to even, so 1 of 8
        // gives 12.5, which becomes 12.
        var processed = Math.Clamp(processedCount, 0, totalCount);
        return new DeviceFileDeletionProgressPresentation(
            Math.Round((double)processed * 100 / totalCount),
            string.IsNullOrWhiteSpace(currentFileName)
                ? texts.Format("DeviceFile.DeleteProgress.Count", processed, totalCount)
                : texts.Format("DeviceFile.DeleteProgress.Current", processed, totalCount, currentFileName));
    }
}
