/*
 * Applies a set of template parameter values to the active template session and commits the
 * rebuilt parts to the workspace. The template, values and migration string are queued on the
 * apply coordinator. Its callback builds the plant display mappings and the rebuilt parts. After
 * the coordinator finishes, a UI-thread continuation checks that the captured build ticket,
 * session and apply key are still current, so a stale completion is dropped. Accepted results then
 * update the session status, part catalog, viewport, parts section, scene status bar and template
 * status line.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Telrabex.SharpEngine.Common;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Models;
using Brinelor.Desktop.Content.Gcode;
using Brinelor.Desktop.Content.Slicing;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Archimedean3D;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Ai.Contracts;
using TorviNia.AiClient;
using TorviNia.HostContracts.Ui;
using TorviNia.Importing.Obj;
using PriraFen.Core.Files;
using TorviNia.Importing.Assembly;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private async Task ApplyTemplateAsync(IReadOnlyDictionary<string, TemplateParameterValue> input, string migration)
    {
        if (_activeTemplateSession is null)
        {
            return;
        }

        var workspace = ActiveWorkspaceTab;
        if (workspace is null)
        {
            return;
        }

        // Session and ticket are captured before any await so the continuation can tell whether a
        // newer session or build replaced them while the rebuild ran.
        var session = _activeTemplateSession;
        var ticket = _currentTemplateBuildTicket;

        var queued = _templateApplyCoordinator.TryQueue(
            session.Template,
            input,
            migration,
            async (request, ct) =>
            {
                var plantMapping = await BuildPlantDisplayMappingsAsync(request.Input, request.Migration, ct);
                var partResults = await _templateHost
                    .RebuildPartsAsync(request.Template, request.Input, request.Migration, ct)
                    .ConfigureAwait(false);

                return new TemplateApplyResult(partResults, plantMapping);
            });

        // A false return from TryQueue is reported as unchanged parameters: a failed rebuild
        // result wrapping the current catalog updates the status without touching the catalog or
        // viewport.
        if (!queued)
        {
            var failure = "Template parameters are unchanged.";
            var rebuildResult = new PartCatalog.PartTemplateRebuildResult(
                _currentPartCatalog,
                session.Template,
                false,
                failure);
            UpdateTemplateStatusState(rebuildResult);
            return;
        }

        var partResult = await _templateApplyCoordinator.WaitForCompletionAsync();

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Both the stored ticket's identity and its IsCurrent flag must hold; otherwise the
            // completion belongs to a superseded build and nothing is applied.
            if (!ReferenceEquals(_currentTemplateBuildTicket, ticket) ||
                !ticket.IsCurrent)
            {
                return;
            }

            if (!ReferenceEquals(_activeTemplateSession, session))
            {
                return;
            }

            var completionKey = TemplateApplyCoordinator.BuildApplyKey(
                session.Template,
                input,
                migration);

            // The key is rebuilt from this call's own inputs, so a mismatch with the pending key
            // means a later apply was requested and this result is discarded.
            if (!string.Equals(completionKey, _pendingApplyKey, StringComparison.Ordinal))
            {
                return;
            }

            // If no completion can be consumed, the mapping stays null and both plant steps below
            // receive null.
            var plantMapping = (IReadOnlyDictionary<string, MachineTemplateDisplayBinding>?)null;
            
            if (_templateApplyCoordinator.TryConsumeCompletion(out var result))
            {
                plantMapping = result.Payload.PlantMapping;
            }

            var plantMappingApplied = ApplyPlantDisplayMappingsToSceneParts(plantMapping);
            var plantMappingUpdated = UpdatePlantVisualBindings(plantMapping);

            var appliedTemplate = partResult.Template;
            // When the plant path is flagged as broken, the status shows the translated delay
            // message instead of the template summary.
            var applyStatus = partResult.PlantBrokenStopping
                ? Translate(
                    "CadEditor.TemplateBrokenSuppressed",
                    "Security path interrupts the rung before PLANT. Plant nodes generation is delayed.")
                : BuildTemplateEditorSummary(appliedTemplate);

            session.Apply(input, applyStatus);
            var catalogRebuild = ApplyTemplatePartsToCatalog(workspace, appliedTemplate, partResult);

            // The viewport is refreshed in both branches; the parts section and scene status bar
            // update only when a catalog was actually rebuilt.
            if (!catalogRebuild.Succeeded || catalogRebuild.Catalog is null)
            {
                UpdateViewport();
            }
            else
            {
                UpdateViewport();
                UpdatePartsSectionExternalDataSource();
                UpdateSceneStatusBar();
            }

            // A failed catalog rebuild is replaced by a result that keeps the current catalog and
            // carries a generic message.
            var rebuildResult = catalogRebuild.Succeeded
                ? catalogRebuild
                : new PartCatalog.PartTemplateRebuildResult(
                    _currentPartCatalog,
                    session.Template,
                    false,
                    "Template parts did not produce display meshes.");

            // The second argument is true when either plant mapping step reported a change.
            UpdateTemplateStatusState(rebuildResult, plantMappingApplied || plantMappingUpdated);
        });
    }
}
