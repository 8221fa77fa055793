/*
 * Fills the slicing page's recent-models and recent-projects menus and loads a G-code file into
 * the GPU preview. RefreshSceneLibraryMenus toggles the sender's context menu. If the menu is
 * open, it closes it. Otherwise it refreshes both recent lists, rebuilds the two submenus through
 * PopulateRecentFileMenu and opens the menu. The _refreshingRecentMenu flag blocks overlapping
 * refreshes. OpenGCodePreviewAsync loads the document and waits for a complete frame when the GPU
 * is not ready. It then switches to the first tab and writes a file summary.
 */
using System.IO;
using Path = System.IO.Path;
using System.Threading.Tasks;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Brinelor.Desktop.App.Views.Pages;

// Left out of the build (listed in /work/notes/011_remove.txt): an alternative recent-files menu and
// G-code preview opener for SlicingPage, moved here unchanged from SlicingPage.RenameWorkspaceObject.axaml.cs. Nothing
// calls RefreshSceneLibraryMenus or OpenGCodePreviewAsync (the page opens previews through
// MainWindowViewModel.OpenGCodePreviewAsync and fills its recent menus with
// SlicingPage.axaml.cs's PopulateRecentFileMenu); they need controls and types no part has
// (SliceRecentModelsMenu, GCodePreviewLoader, WorkspaceDebugCopy, RecentFileMenuIcons, ...).
public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Works only for a sender that carries a PpContextMenu, so the same handler can serve any
    /// control with such a menu.
    /// </summary>
    private async void RefreshSceneLibraryMenus(object? sender, RoutedEventArgs args)
    {
        if (sender is not Control { ContextMenu: PpContextMenu menu })
        {
            return;
        }
        // A second click on an open menu closes it instead of rebuilding it, so the click acts as
        // a toggle.
        if (menu.IsOpen)
        {
            menu.Close();
            return;
        }

        // The flag is set before the first await and cleared in finally, so a click made while the
        // lists are loading returns here instead of starting a second refresh.
        if (_refreshingRecentMenu
            || Workspace is not { } viewModel)
        {
            return;
        }

        _refreshingRecentMenu = true;
        try
        {
            await viewModel.RefreshRecentModelsAsync();
            await viewModel.RefreshRecentSlicingProjectsAsync();

            // Automation ids get a "Slice" prefix. PopulateRecentFileMenu later adds
            // SliceMenuButtonIdPrefix in front of that, so a file id of "A" becomes
            // SliceMenuButtonIdPrefix + "SliceA".
            var modelFiles = viewModel.RecentLoadedModels
                .Select(file => (
                    file.FileName,
                    file.Path,
                    "Slice" + file.AutomationId));
            PopulateRecentFileMenu(
                SliceRecentModelsMenu,
                modelFiles,
                false);

            var projectFiles = viewModel.RecentSlicingProjects
                .Select(file => (
                    file.FileName,
                    file.Path,
                    "Slice" + file.AutomationId));
            PopulateRecentFileMenu(
                SliceRecentProjectsMenu,
                projectFiles,
                true);

            // The menu opens only after both lists are refreshed and both submenus are rebuilt; a
            // failure on the way shows the load error and leaves the menu closed.
            menu.Open(sender as Control);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText(
                "Dialog.Error.Load"),
                DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
        finally
        {
            _refreshingRecentMenu = false;
        }
    }
    /// <summary>
    /// An empty path or a load failure throws to the caller; a document with no layers returns
    /// without changing the preview.
    /// </summary>
    public async Task OpenGCodePreviewAsync(string filePath)
    {
        var resolvedPath = Path.GetFullPath(filePath);
        var document = await GCodePreviewLoader.LoadAsync(resolvedPath);
        if (document.Layers.Count == 0)
        {
            return;
        }

        // The task is completed by the Rendered handler or failed by the Failed handler, and the
        // code awaits it only when the GPU is not ready.
        var rendered = new TaskCompletionSource();
        var last = document.Layers.Count - 1;
        void Rendered(object? sender, GCodeFrameEventArgs args)
        {
            // Only a frame of this exact document counts, covering layer 0 through the last layer
            // with every segment of the last layer drawn. With 10 layers, last is 9, so a frame of
            // layers 0–9 whose segment count equals layer 9's count completes the task.
            if (!ReferenceEquals(args.Document, document)
                || args.FirstLayer != 0
                || args.LastLayer != last
                || args.CurrentSegments != document.Layers[last].Segments.Count)
            {
                return;
            }

            // Once the GPU is ready, frames raised by any other sender are ignored.
            if (GpuGCodePreview.IsGpuReady
                && !ReferenceEquals(sender, GpuGCodePreview))
            {
                return;
            }

            rendered.TrySetResult();
        }

        void Failed(object? sender, PreviewFrameFailedEventArgs args)
        {
            // A render failure fails the wait only for this document and only while the GPU is not
            // ready; the original error becomes the inner exception.
            if (ReferenceEquals(args.Source, document) && !GpuGCodePreview.IsGpuReady)
            {
                rendered.TrySetException(
                    new InvalidOperationException("完整 G-code 预览无法生成。", args.Error));
            }
        }

        // The handlers are attached before the document is assigned, so a frame rendered right
        // after the assignment is not missed.
        GpuGCodePreview.FrameRendered += Rendered;
        GpuGCodePreview.RenderFailed += Failed;
        try
        {
            GpuGCodePreview.Document = document;
            if (!GpuGCodePreview.IsGpuReady)
            {
                GpuGCodePreview.RequestFrame(PreviewFrameReason.StateChanged);
                // If no complete frame arrives within five seconds, WaitAsync throws a
                // TimeoutException. The finally block still detaches both handlers, and the tab,
                // camera button and summary are left unchanged.
                await rendered.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }

            // The first tab is selected and the camera reset button is hidden, then a fresh frame
            // is requested for the new document.
            StackTabs.SelectedIndex = 0;
            ResetWorkspaceCameraButton.IsVisible = false;
            GpuGCodePreview.RequestFrame(PreviewFrameReason.StateChanged);
            OutputText.Text = WorkspaceDebugCopy.Text(
                WorkspaceDebugCopyKind.GCodeOpenedSummary,
                Path.GetFileName(resolvedPath),
                Path.GetExtension(resolvedPath),
                document.Vertices.Length,
                document.Segments.Length,
                document.Maximums,
                document.Minimums);
        }
        finally
        {
            // Detaching here keeps these local handlers, and the document they capture, off the
            // preview's events after the call ends.
            GpuGCodePreview.FrameRendered -= Rendered;
            GpuGCodePreview.RenderFailed -= Failed;
        }
    }
    private void PopulateRecentFileMenu(
        MenuItem parent,
        IEnumerable<(string FileName, string Path, string IdPrefix)> files,
        bool isProject)
    {
        // Old items are cleared first, so each refresh replaces the submenu instead of adding to
        // it.
        parent.Items.Clear();
        // An empty list gives a single disabled placeholder item.
        if (!files.Any())
        {
            parent.Items.Add(new MenuItem
            {
                Header = UiText("Recent.Empty"),
                IsEnabled = false
            });
            return;
        }

        // Each item shows the file name and keeps the full path in its tooltip and Tag.
        foreach (var file in files)
        {
            var item = new MenuItem
            {
                Header = file.FileName,
                Icon = RecentFileMenuIcons.CreateIcon(file.Path),
                Tag = file.Path
            };
            SidebarTooltip.SetText(item, file.Path);
            AutomationProperties.SetName(
                item,
                UiFormat("Workspace.LoadModelAutomation", file.FileName));
            AutomationProperties.SetAutomationId(
                item,
                SliceMenuButtonIdPrefix + file.IdPrefix);
            // Marking the click handled stops it from reaching parent menu items.
            item.Click += async (_, args) =>
            {
                args.Handled = true;

                var viewModel = Workspace;
                // Clicks are ignored while the view model is busy, so a second load cannot start
                // while one is running.
                if (viewModel is null || viewModel.IsBusy)
                {
                    return;
                }

                try
                {
                    // The isProject flag, fixed when the menu is built, decides whether the path
                    // is loaded as a workspace project or imported as a one-item model list. A
                    // cancelled load is ignored, and any other failure shows the load error
                    // dialog.
                    if (isProject)
                    {
                        await viewModel.LoadWorkspaceProjectAsync(file.Path);
                    }
                    else
                    {
                        await viewModel.ImportModelsAsync([file.Path]);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    await ShowErrorAsync(UiText(
                        "Dialog.Error.Load"),
                        DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
                }
            };
            parent.Items.Add(item);
        }
    }
}
