namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The confirmed single-document send to slicing (the merged handoff form of CadEditorViewModel.CadOutputConfirm.cs): the
    /// prepared document is written to an owned handoff STL and handed to the slicing workspace
    /// with the task name and the previewed source revision. A failure before the handler takes
    /// the file removes it.
    /// </summary>
    private async Task SendCadToSliceConfirmedAsync(CancellationToken cancellationToken)
    {
        if (_sendToSliceHandler is null) throw new InvalidOperationException("尚未配置切片工作区。 ");
        var path = CadSliceHandoffFiles.CreatePath();
        try
        {
            await ExportManufacturingStlAsync(RequirePreparedDocument(), path, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The document may have changed while the file was written; an older source is never
            // handed over.
            EnsureCadOutputSourceCurrent();
            await _sendToSliceHandler(new CadSliceTransferRequest(path, EffectiveCadOutputTaskName, _cadOutputSourceRevision)
            {
                AppendToWorkspace = AppendToSliceWorkspace,
                PauseAtColorChange = IsPauseOutput,
            }, cancellationToken);
        }
        catch
        {
            CadSliceHandoffFiles.TryDeleteOwned(path);
            throw;
        }
    }
}
