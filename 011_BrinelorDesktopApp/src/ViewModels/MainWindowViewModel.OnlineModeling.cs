using System.Security.Cryptography;
using System.Text;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.Modeling;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The signed-in account an online modeling task runs under: the session snapshot, its access
    /// token and user id, and the local account fingerprint (64 hex digits of SHA-256 over region
    /// and user id) that the task journal files resumable tasks under. Online modeling needs a
    /// signed-in account, so a missing one throws.
    /// </summary>
    private (DesktopAccountSnapshot Snapshot, string Token, string UserId, string Fingerprint) GetOnlineModelingIdentity()
    {
        var snapshot = _accountSession.Snapshot;
        var token = _accountSession.GetAccessToken();
        var userId = _accountSession.GetUserId();
        if (!snapshot.IsAuthenticated || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("在线建模需要先登录账号。");
        }

        var region = DesktopModelingRegion.FromAccountRegion(snapshot.Region ?? SelectedAccountRegion);
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(region + "\n" + userId)))
            .ToLowerInvariant();
        return (snapshot, token, userId, fingerprint);
    }

    /// <summary>
    /// Looks in the task journal for an online task of the current account that was last seen
    /// queued, preparing or executing (the ones ResumeMostRecentModelingTaskAsync can resume) and
    /// shows the resume notice when one exists. Signed out, there is nothing to resume.
    /// </summary>
    private async Task RefreshModelingTaskRecoveryStateAsync(CancellationToken cancellationToken)
    {
        if (_isDebugModelingTaskPresentationActive)
        {
            return;
        }

        var hasResumableTask = false;
        if (_accountSession.Snapshot.IsAuthenticated
            && !string.IsNullOrWhiteSpace(_accountSession.GetAccessToken()))
        {
            var (snapshot, _, _, fingerprint) = GetOnlineModelingIdentity();
            var region = DesktopModelingRegion.FromAccountRegion(snapshot.Region ?? SelectedAccountRegion);
            hasResumableTask = (await _modelingTaskJournalStore.LoadAsync(cancellationToken))
                .Any(item => item.Region == region && item.AccountFingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase)
                    && item.LastStatus is PriraFen.Modeling.Contracts.ModelingStatus.Queued
                        or PriraFen.Modeling.Contracts.ModelingStatus.Preparing
                        or PriraFen.Modeling.Contracts.ModelingStatus.Executing);
        }

        HasResumableModelingTask = hasResumableTask;
        if (hasResumableTask)
        {
            SetModelingTaskStatus("Modeling.Status.ResumableFound");
        }
    }

    /// <summary>
    /// Refreshes what the design hub needs from online modeling (the resumable-task notice). A
    /// journal that cannot be read leaves the hub as it is: local designs do not depend on it.
    /// </summary>
    private async Task TryRefreshOnlineDesignDependenciesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshModelingTaskRecoveryStateAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            await TryWriteApplicationLogAsync("Warning", "ModelingJournalUnavailable", exception.GetType().Name, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs an online template on the modeling service and previews the generated mesh in the
    /// CAD editor, in the ResumeMostRecentModelingTaskAsync form: the upload files are built from
    /// the template's parameters, the coordinator submits the task (journaled, so it can be
    /// resumed) and waits for it, and StopModelingTaskWaiting cancels the wait.
    /// </summary>
    private async Task PreviewOnlineTemplateAsync(DesignTemplateDefinition template, CancellationToken cancellationToken)
    {
        var (snapshot, token, userId, fingerprint) = GetOnlineModelingIdentity();
        var region = DesktopModelingRegion.FromAccountRegion(snapshot.Region ?? SelectedAccountRegion);
        var values = GetDesignTemplateParameterValues();
        var uploads = new OnlineModelingUploadBuilder(_designTemplateAssetStore).Build(template.Contract, values, cancellationToken);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _modelingTaskCancellation?.Cancel();
        _modelingTaskCancellation = linked;
        IsModelingTaskActive = true;
        try
        {
            var contract = await _designTemplateExecutionCoordinator.ExecuteAsync(
                new OnlineTemplateExecutionRequest(template.Contract, values, uploads, userId, region, fingerprint, token),
                linked.Token);
            var proposal = await _onlineGeneratedMeshImporter.ImportAsync(template.Contract, contract.Result ?? throw new InvalidDataException("在线任务没有可导入结果。"), new TemplateGenerationContext(110, 120, true, 1, "unversioned"), linked.Token);
            await CadEditor.PreviewExternalTemplateDesignAsync(template, proposal, linked.Token);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            SetModelingTaskStatus("Modeling.Status.WaitingStopped");
            throw;
        }
        finally
        {
            IsModelingTaskActive = false;
            if (ReferenceEquals(_modelingTaskCancellation, linked))
                _modelingTaskCancellation = null;
            await RefreshModelingTaskRecoveryStateAsync(CancellationToken.None);
        }
    }
}
