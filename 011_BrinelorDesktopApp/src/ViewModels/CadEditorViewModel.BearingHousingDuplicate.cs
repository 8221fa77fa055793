/*
 * Copies the committed bearing housing into a new part set named through NextPartSetName, opens
 * the copy for editing, and reports its suite name. It does nothing unless a session exists, can
 * output, and has a committed instance. Invalid-operation and invalid-data failures become the
 * panel's failure status; other exceptions propagate.
 */
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Copies the committed bearing housing into a new part set and opens it (the DuplicateHeadphoneStandAsync form).
    private async Task DuplicateBearingHousingAsync()
    {
        if (_brhEdit is not { } edit || !edit.CanOutput || edit.Committed is not { } committed) return;
        try
        {
            var copy = await _session.CopyPartSetAsync(committed.InstanceId,
                _session.NextPartSetName(BrhT("Design.BearingHousing.DefaultName")), CancellationToken.None);
            await EditBearingHousingAsync(copy);
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BrhF("Design.BearingHousing.Host.Copied", copy.SuiteName)));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        { _brhPanel?.SetFailureStatus(exception, false); }
    }
}
