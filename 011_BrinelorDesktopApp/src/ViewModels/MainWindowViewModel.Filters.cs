using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The selected template's current parameter values, keyed by parameter id, in the contract
    /// form the validator, exporter and CAD preview take.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateParameterValue> GetDesignTemplateParameterValues() =>
        DesignTemplateParameters.ToDictionary(parameter => parameter.Id, parameter => parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Rebuilds the filtered library list from the loaded items whose name contains the search
    /// text (ignoring case); a blank search shows every item.
    /// </summary>
    private void ApplyLibraryFilter()
    {
        var search = LibrarySearch.Trim();
        FilteredLibraryItems.Clear();
        foreach (var item in LibraryItems)
        {
            if (search.Length == 0 || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                FilteredLibraryItems.Add(item);
            }
        }
    }

    /// <summary>
    /// Reloads the local job ledger: active jobs (queued or submitting) fill the queue list, all
    /// others the history list, newest first as the store returns them; the device-scoped lists
    /// follow.
    /// </summary>
    private async Task RefreshJobLedgerAsync(CancellationToken cancellationToken)
    {
        var jobs = await _jobLedgerStore.LoadAsync(cancellationToken);
        QueueJobs.Clear();
        HistoryJobs.Clear();
        foreach (var job in jobs)
        {
            (job.IsActive ? QueueJobs : HistoryJobs).Add(job);
        }

        RefreshDeviceScopedJobs();
    }
}
