using System.Collections.ObjectModel;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>The machine the academy's device videos are for: the selected printer's name, or none.</summary>
    private static string ResolveAcademyMachineName(string? printerDisplayName) =>
        string.IsNullOrWhiteSpace(printerDisplayName) ? string.Empty : printerDisplayName.Trim();

    /// <summary>Regroups the academy articles into category sections, filtered by the search text.</summary>
    private void RebuildAcademySections() =>
        ReplaceCollection(AcademySections, _academyCatalogService.BuildSections(AcademyArticles, AcademySearch, language: LanguageCode));

    /// <summary>
    /// Loads the online courses, device videos, manuals and STEM levels for the selected printer in
    /// the current language. One load runs at a time; a failure keeps what was shown and reports
    /// the cause in the online status.
    /// </summary>
    private async Task RefreshAcademyOnlineAsync(CancellationToken cancellationToken)
    {
        await _academyRefreshGate.WaitAsync(cancellationToken);
        IsAcademyOnlineBusy = true;
        AcademyOnlineStatus = Texts["Academy.Loading"];
        try
        {
            var snapshot = await _academyService.LoadAsync(
                ResolveAcademyMachineName(SelectedPrinter?.DisplayName),
                LanguageCode,
                cancellationToken);
            ReplaceCollection(AcademyBeginnerCourses, snapshot.BeginnerCourses);
            ReplaceCollection(AcademyDeviceVideos, snapshot.DeviceVideos);
            ReplaceCollection(AcademyManuals, snapshot.Manuals);
            ReplaceCollection(AcademyStemLevels, snapshot.StemLevels);
            AcademyOnlineStatus = string.Join(Environment.NewLine, snapshot.Warnings);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or TimeoutException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            AcademyOnlineStatus = DesktopErrorPresentation.Format(exception, Texts);
        }
        finally
        {
            IsAcademyOnlineBusy = false;
            _academyRefreshGate.Release();
        }
    }

    /// <summary>Profile operations (refresh, tab switch, paging) run one at a time.</summary>
    private async Task RunProfileOperationAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken)
    {
        await _profileOperationGate.WaitAsync(cancellationToken);
        try
        {
            await operation(cancellationToken);
        }
        finally
        {
            _profileOperationGate.Release();
        }
    }
}
