/*
 * Holds helper types nested in the main window view model: a deconstructor that unpacks a debug
 * snapshot of the online template presentation, a record pairing an integer generation with an
 * account region and user id, and two adapters that turn a delegate into an IProgress for G-code
 * preview parsing and workspace loading.
 */
using Avalonia.Input;
using Avalonia.Platform;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.DesignTemplates;
using Brinelor.Desktop.Cad.DesignTemplates.Online;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;
using TorviNia.Importing;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Concurrent;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private sealed partial record DebugOnlineTemplatePresentationSnapshot
    {
        /// <summary>
        /// Copies the nine properties into out parameters in declaration order, so a positional
        /// pattern or var (a, b, ...) = snapshot must list them in this same order.
        /// </summary>
        public void Deconstruct(
            out bool IsDesignEditorOpen,
            out bool IsWizardOpen,
            out IReadOnlyList<string> Steps,
            out int Step,
            out bool IsResourceBusy,
            out bool HasResourceError,
            out DesktopDisplayMessage? ResourceStatus,
            out OnlineTemplatePreviewScene Scene,
            out string Summary)
        {
            IsDesignEditorOpen = this.IsDesignEditorOpen;
            IsWizardOpen = this.IsWizardOpen;
            Steps = this.Steps;
            Step = this.Step;
            IsResourceBusy = this.IsResourceBusy;
            HasResourceError = this.HasResourceError;
            ResourceStatus = this.ResourceStatus;
            Scene = this.Scene;
            Summary = this.Summary;
        }
    }

    private sealed record ProfileAccountContext(
        int Generation,
        DesktopAccountRegion Region,
        string UserId);

    private sealed class GCodeLoadProgress(
        Action<GCodePreviewParseProgress> report) : IProgress<GCodePreviewParseProgress>
    {
        /// <summary>
        /// Calls the delegate directly on the reporting thread, without posting to a
        /// synchronization context as Progress&lt;T&gt; does, so the delegate must handle any
        /// thread switch itself.
        /// </summary>
        public void Report(GCodePreviewParseProgress value) =>
            report(value);
    }

    private sealed class WorkspaceProgress(
        Action<WorkspaceLoadProgress> report) : IProgress<WorkspaceLoadProgress>
    {
        public void Report(WorkspaceLoadProgress value) =>
            report(value);
    }
}
