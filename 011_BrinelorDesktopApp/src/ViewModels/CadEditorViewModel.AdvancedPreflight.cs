using Brinelor.Desktop.App.Services;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Runs the target checks the advanced preview makes (CadEditorViewModel.AiCadBridge.cs: a group member outside the
    /// targets, then each target through CadOperationRules) ahead of the preview, and shows the
    /// first failure as the preflight message; a newer schedule cancels this one quietly.
    /// </summary>
    private async Task RunAdvancedPreflightAsync(CancellationToken token)
    {
        try
        {
            var document = _session.Document;
            var targets = _session.CommandDraft?.GetSnapshot().FrozenTargetIds.ToArray()
                ?? GetOrderedSelectedObjectIds().ToArray();
            DesktopDisplayMessage? failure = null;
            if (FindGroupMemberOutsideTargets(document, targets) is { } modified)
                failure = DesktopDisplayMessage.Resource("Cad.Error.GROUP_MEMBER_MODIFIER", modified.Name);
            else
                foreach (var id in targets)
                {
                    var rule = await Task.Run(() => CadOperationRules.ValidateGeometryCommandTarget(document, id), token);
                    if (rule != null)
                    {
                        failure = GetGeometryFailureMessage(rule.Code);
                        break;
                    }
                }
            if (!token.IsCancellationRequested)
                AdvancedPreflightMessage = failure?.Format(CadTexts) ?? string.Empty;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            if (!token.IsCancellationRequested)
                AdvancedPreflightMessage = DesktopDisplayMessage.Resource("Cad.Status.OperationFailed", GetCadFailureDetail(exception)).Format(CadTexts);
        }
    }
}
