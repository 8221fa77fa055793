namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Applies the previewed template to the design under the selected template's name; a
    /// re-edit, if one was running, ends with it.
    /// </summary>
    public async Task ApplySelectedTemplatePreviewAsync(CancellationToken cancellationToken = default)
    {
        await CadEditor.ApplyTemplatePreviewAsync(SelectedDesignTemplateDisplayName, cancellationToken);
        EndTemplateReedit();
    }

    /// <summary>Drops the template preview without touching the design; a re-edit ends with it.</summary>
    public async Task CancelSelectedTemplatePreviewAsync(CancellationToken cancellationToken = default)
    {
        await CadEditor.DiscardTemplatePreviewAsync(cancellationToken);
        EndTemplateReedit();
    }

    /// <summary>Closes the online template wizard: its resource load stops and its resources are released.</summary>
    public void CloseOnlineTemplateWizard()
    {
        CancelOnlineTemplateResourceLoad();
        IsOnlineTemplateWizardOpen = false;
        DisposeOnlineTemplateWizardResources();
    }

    /// <summary>Loads the open wizard's preview resources again after a failed load.</summary>
    public async Task RetryOnlineTemplateResourcesAsync(CancellationToken cancellationToken = default)
    {
        if (!CanRetryOnlineTemplateResources || SelectedDesignTemplate is not { } template)
        {
            return;
        }

        CancelOnlineTemplateResourceLoad();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _onlineTemplateResourceCancellation = cancellation;
        try
        {
            await LoadOnlineTemplateWizardResourcesAsync(template, cancellation.Token);
        }
        finally
        {
            // Only this load's source is cleared; a newer load keeps its own.
            if (Interlocked.CompareExchange(ref _onlineTemplateResourceCancellation, null, cancellation) == cancellation)
            {
                cancellation.Dispose();
            }
        }
    }
}
