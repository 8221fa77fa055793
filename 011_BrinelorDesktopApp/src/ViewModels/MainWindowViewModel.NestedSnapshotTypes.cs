/*
 * Nested types for the main window view model: a record that bundles the inputs for slicing one
 * plate in a batch, records that capture presentation state, and a restore point for numeric
 * edits. The restore point records the workspace revision when it is created. It undoes an edit
 * only while that revision, the active plate and the single selected object are unchanged and the
 * view model is idle.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private sealed partial record PlateBatchSliceContext(
        LocalSlicerInstallation Installation,
        PrinterProfileOption Printer,
        SlicerPresetOption Material,
        SlicerPresetOption Quality,
        string ModelPath,
        IReadOnlyDictionary<string, string> Overrides,
        IReadOnlyDictionary<string, string> PrinterOverrides,
        IReadOnlyDictionary<string, string> FilamentOverrides,
        IReadOnlyList<string> FilamentProfiles,
        IReadOnlyList<string> FilamentColors,
        IReadOnlyList<EngineSettingDefinition> PerMeshSettings,
        SlicingInputStamp InputStamp)
    {
        /// <summary>
        /// Stays "model" unless the creator sets it with an object initializer, because the
        /// positional constructor does not take it.
        /// </summary>
        public string ModelDisplayName { get; init; } = "model";
    }

    private sealed record DebugModelingTaskPresentationSnapshot(
        bool HasResumableTask,
        bool IsDismissed,
        DesktopDisplayMessage? Message,
        bool IsDesignEditorOpen);

    /// <summary>
    /// Token that can put the selected object's transform back to the baseline. It is valid only
    /// while no other workspace change has happened since the baseline.
    /// </summary>
    private sealed class WorkspaceNumericRestorePoint : INumericRestorePoint
    {
        private MainWindowViewModel? owner;
        private ModelWorkspaceSnapshot baseline;
        /// <summary>
        /// The revision that IsCurrent compares against. AcceptOwnCommit moves it forward, so this
        /// window's own commits do not invalidate the token.
        /// </summary>
        private long _expectedRevision;

        /// <summary>Creates the token from the committed immediate-edit baseline.</summary>
        public WorkspaceNumericRestorePoint(MainWindowViewModel owner, ModelWorkspaceSnapshot baseline)
        {
            this.owner = owner;
            this.baseline = baseline;
            // If Revision reads 7 here, a later edit that changes it makes IsCurrent false until
            // AcceptOwnCommit reads the new value.
            _expectedRevision = owner._workspaceService.Revision;
        }

        /// <summary>Reports whether the baseline object still owns an idle workspace revision.</summary>
        public bool IsCurrent => owner is { } target
            && target._workspaceService.Revision == _expectedRevision
            && target.WorkspaceSnapshot is { } snapshot
            && snapshot.SelectedObjectIds is { Count: 1 }
            && snapshot.ActivePlateId == baseline.ActivePlateId
            && snapshot.SelectedObjectId == baseline.SelectedObjectId
            && !target.IsBusy;

        /// <summary>Lets this window's own property commit advance its restore revision only.</summary>
        public void AcceptOwnCommit() => _expectedRevision = owner!._workspaceService.Revision;

        /// <summary>Reapplies the complete pre-edit model-body transform through normal history.</summary>
        public Task<NumericRestoreResult> RestoreAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked only once, before any work. After this point the restore
            // runs to the end.
            cancellationToken.ThrowIfCancellationRequested();
            // A stale token changes nothing. It returns a failed result with the localized
            // context-changed text.
            if (!IsCurrent) return Task.FromResult(new NumericRestoreResult(false, owner!.Texts["NumericEditor.RestoreContextChanged"]));

            owner!.ClearNumericWorkspacePreview();
            // The restore goes through ApplyWorkspaceOperation like a normal transform edit, so it
            // is recorded in history rather than bypassing it.
            owner.ApplyWorkspaceOperation(() => owner._workspaceService.SetSelectedTransform(baseline.SelectedObject.Transform), "Workspace.Operation.Transformed");
            // Success is judged by comparing the resulting selected transform with the baseline. A
            // null snapshot or no selected object counts as failure.
            var restored = owner.WorkspaceSnapshot?.SelectedObject?.Transform == baseline.SelectedObject.Transform;
            // The restore's own commit changed the revision. Accepting it keeps the token current,
            // so it can restore again later.
            if (restored) AcceptOwnCommit();
            return Task.FromResult(new NumericRestoreResult(restored, restored ? null : owner.Texts["NumericEditor.RestoreContextChanged"]));
        }
    }

    private sealed partial record DebugOnlineTemplatePresentationSnapshot(
        bool IsDesignEditorOpen,
        bool IsWizardOpen,
        IReadOnlyList<string> Steps,
        int Step,
        bool IsResourceBusy,
        bool HasResourceError,
        DesktopDisplayMessage? ResourceStatus,
        Brinelor.Desktop.Cad.DesignTemplates.Online.OnlineTemplatePreviewScene? Scene,
        string Summary);
}
