/*
 * Opens and configures the slicing page's G-code preview from command-line switches, so a preview
 * can be set up without user input. UsePreviewAutomationArguments does nothing unless
 * --preview-gcode is present. Otherwise it checks the path, awaits the view model's load of the
 * file, and then applies the optional layer, minimum-layer, clip-plane and color-mode switches in
 * that order, throwing ArgumentException on a bad value. It then reports a diagnostic summary and,
 * with --preview-playback-smoke, steps both preview controls through the fixed camera views and
 * starts playback. A separate click handler passes a button's scene item id to the rename prompt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Each switch is matched case-insensitively against whole arguments, and only its first
    /// occurrence counts. Its value is always the next array element.
    /// </summary>
    private async Task UsePreviewAutomationArguments(MainWindowViewModel viewModel)
    {
        string[] commandLineArguments = Environment.GetCommandLineArgs();
        int previewGCodeIndex = Array.FindIndex(
            commandLineArguments,
            argument => string.Equals(argument, "--preview-gcode", StringComparison.OrdinalIgnoreCase));
        if (previewGCodeIndex < 0)
            return;

        // A trailing --preview-gcode with no value, or a blank value, throws before any file
        // access.
        if (previewGCodeIndex + 1 >= commandLineArguments.Length ||
            string.IsNullOrWhiteSpace(commandLineArguments[previewGCodeIndex + 1]))
        {
            throw new ArgumentException("--preview-gcode 必须提供本地 G-code 路径。");
        }

        // A relative path resolves against the process's current working directory.
        string sourcePath = Path.GetFullPath(commandLineArguments[previewGCodeIndex + 1]);
        string sourceExtension = Path.GetExtension(sourcePath);
        // The extension test ignores case, so .GCODE passes. It runs before the existence check,
        // so a wrong extension reports InvalidDataException even for a missing file.
        if (!string.Equals(sourceExtension, ".gcode", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(sourceExtension, ".gco", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(sourceExtension, ".g", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("--preview-gcode 只接受 .gcode、.gco 或 .g 文件。");
        }

        FileInfo sourceInfo = new(sourcePath);
        if (!sourceInfo.Exists)
        {
            throw new FileNotFoundException(
                "命令行指定的 G-code 不存在。",
                sourcePath);
        }

        // The later switches read PreviewMaximumLayer, SelectedLayerIndex and the document, so
        // they must run after this await has loaded the file.
        await viewModel.OpenLocalLibraryItemAsync(
            new DesktopLibraryItem(
                sourceInfo.Name,
                sourceInfo.FullName,
                DesktopLibraryItemKind.GCode,
                sourceInfo.Length,
                sourceInfo.LastWriteTimeUtc,
                DesktopLibraryItemSource.Local));

        // Layer numbers on the command line are one-based, while the view model's indexes are
        // zero-based.
        int previewLayerIndex = Array.FindIndex(
            commandLineArguments,
            argument => string.Equals(argument, "--preview-layer", StringComparison.OrdinalIgnoreCase));
        if (previewLayerIndex >= 0)
        {
            if (previewLayerIndex + 1 >= commandLineArguments.Length)
                throw new ArgumentException("--preview-layer 必须提供层号或 last。");

            string layerValue = commandLineArguments[previewLayerIndex + 1];
            if (string.Equals(layerValue, "last", StringComparison.OrdinalIgnoreCase))
            {
                viewModel.SelectedLayerIndex = viewModel.PreviewMaximumLayer;
            }
            else if (!int.TryParse(layerValue, out int oneBasedLayer) || oneBasedLayer < 1)
            {
                throw new ArgumentException("--preview-layer 只接受从 1 开始的层号或 last。");
            }
            else
            {
                // For example, "5" selects index 4. "9999" on a preview whose maximum is 119
                // clamps to 119, and the (int) cast drops any fraction of the maximum.
                viewModel.SelectedLayerIndex = Math.Clamp(
                    oneBasedLayer - 1,
                    0,
                    (int)viewModel.PreviewMaximumLayer);
            }
        }

        int previewMinLayerIndex = Array.FindIndex(
            commandLineArguments,
            argument => string.Equals(argument, "--preview-min-layer", StringComparison.OrdinalIgnoreCase));
        if (previewMinLayerIndex >= 0)
        {
            if (previewMinLayerIndex + 1 >= commandLineArguments.Length ||
                !int.TryParse(commandLineArguments[previewMinLayerIndex + 1], out int oneBasedMinLayer) ||
                oneBasedMinLayer < 1)
            {
                throw new ArgumentException("--preview-min-layer 只接受从 1 开始的层号。");
            }

            // The display mode is switched before the minimum is set.
            viewModel.PreviewLayerDisplayModeIndex = 1;
            // The minimum is clamped to the rounded current layer, so the range never starts above
            // it. This is why --preview-layer is applied first. For example, --preview-min-layer
            // 50 with index 9 selected gives 9.
            viewModel.MinimumPreviewLayerIndex = Math.Clamp(
                oneBasedMinLayer - 1,
                0,
                (int)Math.Round(viewModel.SelectedLayerIndex));
        }

        int previewClipPlaneIndex = Array.FindIndex(
            commandLineArguments,
            argument => string.Equals(argument, "--preview-clip-plane", StringComparison.OrdinalIgnoreCase));
        if (previewClipPlaneIndex >= 0)
        {
            if (previewClipPlaneIndex + 1 >= commandLineArguments.Length)
                throw new ArgumentException("--preview-clip-plane 必须提供 nx,ny,nz,offset。");

            // The switch expects four comma-separated values, such as "0,0,1,12.5". Each part is
            // trimmed and parsed with the invariant culture, so '.' is the decimal separator
            // whatever the system locale.
            string[] components = commandLineArguments[previewClipPlaneIndex + 1].Split(
                ',',
                StringSplitOptions.TrimEntries);
            double[] parsedValues = new double[4];
            // The length check short-circuits first, so the index passed to parsedValues never
            // exceeds 3. Where writes each successful parse into its slot, and TryCreate then
            // validates the four numbers. The created plane is discarded, and the raw values are
            // copied into the view model below.
            if (components.Length != parsedValues.Length ||
                components.Where((value, index) => !double.TryParse(
                        value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out parsedValues[index]))
                    .Any() ||
                !GCodePreviewClipPlane.TryCreate(
                    parsedValues[0],
                    parsedValues[1],
                    parsedValues[2],
                    parsedValues[3],
                    out _))
            {
                throw new ArgumentException("--preview-clip-plane 只接受有限的 nx,ny,nz,offset，法向不能为零。");
            }

            viewModel.PreviewClipNormalX = parsedValues[0];
            viewModel.PreviewClipNormalY = parsedValues[1];
            viewModel.PreviewClipNormalZ = parsedValues[2];
            viewModel.PreviewClipOffset = parsedValues[3];
            // Clipping is enabled only after all four components have been set.
            viewModel.IsPreviewClipEnabled = true;
        }

        int previewColorModeIndex = Array.FindIndex(
            commandLineArguments,
            argument => string.Equals(argument, "--preview-color-mode", StringComparison.OrdinalIgnoreCase));
        if (previewColorModeIndex >= 0)
        {
            // Enum.TryParse also accepts numeric strings such as "42". IsDefined rejects numbers
            // that are not enum members, so only the listed names or their defined values pass.
            if (previewColorModeIndex + 1 >= commandLineArguments.Length ||
                !Enum.TryParse(
                    commandLineArguments[previewColorModeIndex + 1],
                    ignoreCase: true,
                    out GCodePreviewColorMode mode) ||
                !Enum.IsDefined(mode))
            {
                throw new ArgumentException(
                    "--preview-color-mode 只接受 Feature、Tool、Speed、Temperature、Fan、VolumetricFlow、LineWidth、LayerHeight、LayerTime 或 Acceleration。");
            }

            // The combo index is the enum's integer value.
            viewModel.PreviewColorModeIndex = (int)mode;
        }

        // One pipe-separated line. A null document reports 0 layers and segments, and hasTime is
        // false while the total-time text is still the "—" placeholder.
        GpuRuntimeDiagnostics.Report(
            $"GCODE_PREVIEW_LOADED|layers={viewModel.PreviewDocument?.Layers.Count ?? 0}|segments={viewModel.PreviewDocument?.Layers.Sum(layer => layer.Segments.Count) ?? 0}|features={viewModel.PreviewFeatureStatistics.Count}|hasTime={viewModel.PreviewTotalTimeText != "—"}|first={viewModel.MinimumPreviewLayerIndex:0}|current={viewModel.SelectedLayerIndex:0}|color={viewModel.PreviewColorMode}");

        // This flag takes no value; its presence alone triggers the sequence.
        if (Array.Exists(
            commandLineArguments,
            argument => string.Equals(
                argument,
                "--preview-playback-smoke",
                StringComparison.OrdinalIgnoreCase)))
        {
            _closeAfterPreviewPlayback = true;
            // Each view call is made on both the GPU and the software preview, so both paths run
            // through top, front, right, back, left, bottom, view-cube and isometric views.
            // FitCamera runs last.
            GpuGCodePreview.ShowTopView();
            SoftwareGCodePreview.ShowTopView();
            GpuGCodePreview.ShowFrontView();
            SoftwareGCodePreview.ShowFrontView();
            GpuGCodePreview.ShowRightView();
            SoftwareGCodePreview.ShowRightView();
            GpuGCodePreview.ShowBackView();
            SoftwareGCodePreview.ShowBackView();
            GpuGCodePreview.ShowLeftView();
            SoftwareGCodePreview.ShowLeftView();
            GpuGCodePreview.ShowBottomView();
            SoftwareGCodePreview.ShowBottomView();
            GpuGCodePreview.ShowViewCubeDirection(
                PreviewViewCubeMath.CreateViewDirection(Vector3.One));
            SoftwareGCodePreview.ShowViewCubeDirection(
                PreviewViewCubeMath.CreateViewDirection(Vector3.One));
            GpuGCodePreview.ShowIsometricView();
            SoftwareGCodePreview.ShowIsometricView();
            GpuGCodePreview.FitCamera();
            SoftwareGCodePreview.FitCamera();
            // Playback starts from the first layer and first move at speed index 2.
            viewModel.PreviewPlaybackSpeedIndex = 2;
            viewModel.SelectedLayerIndex = 0;
            viewModel.SelectedPreviewMoveIndex = 0;
            StartPreviewPlayback(viewModel);
        }
    }

    /// <summary>
    /// The handler acts only on a Button whose Tag is a Guid; other senders return with the event
    /// left unhandled. Handled is set only after the rename prompt completes.
    /// </summary>
    private async void OnRenameWorkspaceObjectClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        if (sender is not Button { Tag: Guid sceneItemId })
            return;

        await PromptRenameWorkspaceObjectAsync(sceneItemId);
        eventArgs.Handled = true;
    }
}
