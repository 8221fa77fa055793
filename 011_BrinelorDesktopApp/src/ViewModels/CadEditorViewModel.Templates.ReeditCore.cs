/*
 * Previews a template re-edit. It checks that a re-edit context and its arguments exist, then runs
 * a host operation that sets a status, rebuilds the draft CAD state and raises TemplateEditApplied
 * with a restore record of the re-edit's source and selected items. A cancelled run ends quietly.
 * A failed run is shown as a blocked status. Only a successful run restores the re-edit's initial
 * parameters and selects the template.
 */
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

// Another version of the template re-edit preview, written against a host API no part has (_catalog,
// RunCadHostOperationAsync, LastCadHostStatusCode/LastCadToolResult, ActiveDocumentContext, TemplateEditApplied,
// SelectTemplate). The built form is PreviewDesignTemplateReeditAsync (CadEditorViewModel.DesignTemplatePreview.cs), which
// PreviewTemplateReeditAsync in CadEditorViewModel.Templates.Reedit.cs calls. Left out.
public sealed partial class CadEditorViewModel
{
    public async Task PreviewTemplateReeditAsync(
        DesignTemplateDefinition template,
        IReadOnlyDictionary<string, TemplateParameterValue> parameters,
        CancellationToken cancellationToken = default)
    {
        // The context is checked before the arguments, so a missing context throws
        // InvalidOperationException even when template or parameters is null.
        if (ActiveTemplateReedit is not { } reedit)
            throw new InvalidOperationException(_catalog.GetText("Cad.Status.TemplateReeditMissingContext"));
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(parameters);
        // Task.Yield hands control back to the caller before the host operation begins.
        await Task.Yield();
        await RunCadHostOperationAsync(async () =>
        {
            await _session.SetStatusAsync(_catalog.GetText("Cad.Status.TemplateReeditPreviewing"), cancellationToken);
            DraftCadState = _session.BuildHostState();
            TemplateEditApplied?.Invoke(this, new TemplateEditAppliedEventArgs(
                DraftCadState, _activeCadFilePath, zoomExtents: false,
                TemplateReeditRestore: new CadTemplateReeditPreview(reedit.Source, reedit.SelectedItemIds)));
            return true;
        });
        if (LastCadHostStatusCode == "cancelled") return;
        if (LastCadToolResult is not { Success: true })
        {
            var reason = ActiveDocumentContext.ResolveCoreMessage(
                _lastCadToolResult?.Message ?? _lastCadToolResult?.Error);
            // A reason that already is the blocked-reason resource is reused with its own
            // arguments instead of being wrapped inside the generic blocked message a second time.
            var message = reason.Kind == DesktopDisplayMessageKind.Resource &&
                reason.Key == "Cad.Status.TemplateReeditBlocked.Reason"
                ? DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditBlocked.Reason", reason.Arguments.ToArray())
                : DesktopDisplayMessage.Resource("Cad.Status.TemplateReeditBlocked", reason);
            SetCadDisplayStatus(message, false);
            return;
        }
        // ActiveTemplateReedit is read again here; if it no longer holds a context,
        // DesignParameters keeps its current value.
        DesignParameters = ActiveTemplateReedit?.InitialParameters ?? DesignParameters;
        SelectTemplate(template);
    }
}
