/*
 * Decides whether the last sliced artifact still matches the current slicing inputs, and keeps the
 * preview fields and the send-dialog preflight in step with it. CaptureCurrentSlicingInputStamp
 * builds a stamp from the workspace revision, the selections and the override sets. Stored stamps
 * are compared with a fresh one to decide whether results can be reused. MarkArtifactStale keeps
 * the last slice result but blocks printing, while ClearArtifact drops the result and blanks the
 * preview. SelectPreviewLayer and RefreshPreviewMoveState fill the per-layer text from the parsed
 * G-code document, and RefreshPreviewResultStatistics fills the document-wide totals.
 * RefreshSendPreflightAsync uses a version counter so that a slow, older check cannot overwrite
 * the state of a newer one.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Telrabex.SharpEngine.Vulkan;
using PriraFen.Core;
using PriraFen.Modeling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using SkiaSharp;
using CommunityToolkit.Mvvm.ComponentModel;

using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Content;
using Avalonia.Diagnostics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
        private void ClearArtifactUnlessReusable(DesktopDisplayMessage reason)
        {
            // When the ready artifact can be reused, it is kept, and only the export, send and
            // quick-print bindings are re-raised so they reflect its state.
            if (HasReusableReadyArtifact())
            {
                OnPropertyChanged(nameof(CanExportGCode));
                OnPropertyChanged(nameof(CanOpenSendDialog));
                NotifyQuickPrintPresentation();
                return;
            }

            ClearArtifact(reason);
        }

        /// <summary>
        /// Batch results are compared without the active plate, so switching which plate is active
        /// does not by itself make the batch results out of date. A null batch stamp never matches.
        /// </summary>
        private bool PlateBatchInputsMatchCurrent()
        {
            return _plateBatchInputStamp is not null
                && SliceInputsMatchCurrent(_plateBatchInputStamp, includeActivePlate: false);
        }

        /// <summary>
        /// A null current stamp, when a required selection or the model path is missing, always
        /// counts as a mismatch. With includeActivePlate the whole stamp must be equal; otherwise
        /// only the batch-relevant inputs are compared.
        /// </summary>
        private bool SliceInputsMatchCurrent(SlicingInputStamp expected, bool includeActivePlate)
        {
            SlicingInputStamp? current = CaptureCurrentSlicingInputStamp();
            if (current is null)
            {
                return false;
            }

            return includeActivePlate
                ? expected == current
                : expected.MatchesBatchInputs(current);
        }

        private SlicingInputStamp? CaptureCurrentSlicingInputStamp()
        {
            // Returns null unless an installation, printer, material and quality are all selected
            // and the model path is not blank.
            if (_installation is null || SelectedPrinter is null || SelectedMaterial is null || SelectedQuality is null || string.IsNullOrWhiteSpace(ModelPath))
            {
                return null;
            }

            ModelWorkspaceSnapshot snapshot = GetCurrentDisplaySnapshot();
            // The workspace revision is part of the stamp, so any edit that bumps the revision
            // makes older stamps stop matching even when every selection is unchanged.
            return SlicingInputStamp.Capture(
                _workspaceService.Revision,
                snapshot.ActivePlateId,
                ModelPath,
                _installation,
                SelectedPrinter,
                SelectedMaterial,
                SelectedQuality,
                CreateCurrentSlicingOverrides(SelectedPrinter),
                _orcaPrinterOverrides,
                _orcaFilamentOverrides,
                CaptureFilamentProfiles(),
                CaptureFilamentColors());
        }

        private void MarkArtifactStale(string reason, bool invalidateBatchResults = true)
            => MarkArtifactStale(DesktopDisplayMessage.Raw(reason), invalidateBatchResults);

        /// <summary>
        /// Unlike ClearArtifact, this keeps _lastSliceResult, so the stale artifact can still be
        /// previewed while printing and export are turned off.
        /// </summary>
        private void MarkArtifactStale(DesktopDisplayMessage reason, bool invalidateBatchResults = true)
        {
            // The unsaved-project flag is set only for a workspace with objects that is not the
            // bundled demo.
            if (_workspaceService.HasObjects && !_isBundledDemoWorkspace)
            {
                _hasUnsavedSlicingProjectSettings = true;
                OnPropertyChanged(nameof(HasUnsavedSlicingProject));
                NotifyHomeSlicingProjectPresentation();
            }

            // These resets run even when there is no artifact, so the review flag and the ready
            // stamp are always dropped on any input change.
            IsPreviewReviewed = false;
            _readyArtifactInputStamp = null;
            _quickPrintWizard.InvalidateArtifact();
            NotifyQuickPrintPresentation();
            if (invalidateBatchResults && PlateBatchSliceResults.Count > 0)
            {
                ClearPlateBatchSliceResults(
                    DesktopDisplayMessage.Resource("Slice.Batch.Clear.ProjectChanged"));
            }
            // Returns early when there is no manifest or the artifact is already stale. A second
            // stale call therefore keeps the first reason in the status text.
            if (_lastSliceResult?.ArtifactManifest is null || IsArtifactStale)
            {
                return;
            }

            IsArtifactReady = false;
            IsArtifactStale = true;
            SetLocalizedArtifactStatus("Notification.ArtifactStale", reason);
            CanStartPrint = false;
            OnPropertyChanged(nameof(CanExportGCode));
            OnPropertyChanged(nameof(CanOpenSendDialog));
            OnPropertyChanged(nameof(PreviewReviewStatusText));
        }

        /// <summary>
        /// Nulling the stamp makes PlateBatchInputsMatchCurrent return false until a new batch
        /// stores a fresh stamp.
        /// </summary>
        private void ClearPlateBatchSliceResults(DesktopDisplayMessage status)
        {
            _plateBatchInputStamp = null;
            PlateBatchSliceResults.Clear();
            SelectedPlateBatchSliceResult = null;
            SetPlateBatchStatus(status);
            OnPropertyChanged(nameof(HasPlateBatchSliceResults));
            OnPropertyChanged(nameof(CanOpenSelectedPlateBatchSliceResult));
        }

        private void ClearArtifact(string reason)
            => ClearArtifact(DesktopDisplayMessage.Raw(reason));

        private void ClearArtifact(DesktopDisplayMessage reason)
        {
            // Metadata is cleared before the preview, so bindings that read both already see no
            // artifact while the preview fields are being blanked.
            ClearArtifactMetadata(reason);
            ClearPreview();
        }

        /// <summary>
        /// IsArtifactStale is set to false because, once the result is dropped, there is nothing
        /// left to be stale. The original G-code result is dropped as well.
        /// </summary>
        private void ClearArtifactMetadata(DesktopDisplayMessage reason)
        {
            _lastSliceResult = null;
            _originalGCodeSliceResult = null;
            _readyArtifactInputStamp = null;
            IsPreviewReviewed = false;
            _quickPrintWizard.InvalidateArtifact();
            IsArtifactReady = false;
            IsArtifactStale = false;
            SetArtifactMessage(reason);
            IsPreviewPlaybackRunning = false;
            CanStartPrint = false;
            OnPropertyChanged(nameof(CanExportGCode));
            OnPropertyChanged(nameof(CanOpenSendDialog));
            OnPropertyChanged(nameof(PreviewReviewStatusText));
            NotifyQuickPrintPresentation();
        }

        /// <summary>
        /// Resets every preview text to a dash, including the document-wide totals that
        /// SelectPreviewLayer leaves alone. Computed preview properties are re-raised because they
        /// read the now-null document.
        /// </summary>
        private void ClearPreview()
        {
            PreviewDocument = null;
            CurrentPreviewLayer = null;
            MinimumPreviewLayerIndex = 0;
            SelectedPreviewMoveIndex = 0;
            PreviewMoveText = "0 / 0";
            PreviewLayerText = "—";
            PreviewLayerHeightText = "—";
            PreviewLayerMotionTimeText = "—";
            PreviewToolText = "—";
            PreviewSpeedText = "—";
            PreviewTemperatureText = "—";
            PreviewFanText = "—";
            PreviewVolumetricFlowText = "—";
            PreviewLineWidthText = "—";
            PreviewAccelerationText = "—";
            PreviewJerkText = "—";
            PreviewPressureAdvanceText = "—";
            PreviewSourceLocationText = "—";
            PreviewSourceCommandText = "—";
            PreviewRetractionText = "—";
            PreviewTotalTimeText = "—";
            PreviewFilamentLengthText = "—";
            PreviewLayerCountText = "—";
            PreviewFeatureStatistics.Clear();
            // A new empty set is assigned, so every feature that was hidden becomes visible again
            // for the next preview.
            HiddenPreviewFeatures = new HashSet<GCodeFeatureKind>();
            OnPropertyChanged(nameof(PreviewMaximumLayer));
            OnPropertyChanged(nameof(PreviewMaximumMove));
            OnPropertyChanged(nameof(PreviewVisibleMoveCount));
            OnPropertyChanged(nameof(PreviewBounds));
        }

        private void SelectPreviewLayer(double value)
        {
            GCodePreviewDocument? document = PreviewDocument;
            // With no document or no layers, only the layer-level fields are reset; the total
            // time, filament length and layer count are kept.
            if (document is null || document.Layers.Count == 0)
            {
                CurrentPreviewLayer = null;
                SelectedPreviewMoveIndex = 0;
                PreviewMoveText = "0 / 0";
                PreviewLayerText = "—";
                PreviewLayerHeightText = "—";
                PreviewLayerMotionTimeText = "—";
                PreviewToolText = "—";
                PreviewSpeedText = "—";
                PreviewTemperatureText = "—";
                PreviewFanText = "—";
                PreviewVolumetricFlowText = "—";
                PreviewLineWidthText = "—";
                PreviewAccelerationText = "—";
                PreviewJerkText = "—";
                PreviewPressureAdvanceText = "—";
                PreviewSourceLocationText = "—";
                PreviewSourceCommandText = "—";
                PreviewRetractionText = "—";
                OnPropertyChanged(nameof(PreviewMaximumMove));
                OnPropertyChanged(nameof(PreviewVisibleMoveCount));
                return;
            }

            // Maps the slider value to a layer index, with the last layer's index as the upper
            // bound.
            int index = GCodePreviewPlayback.NormalizeLayerIndex(value, document.Layers.Count - 1);
            GCodePreviewLayer layer = document.Layers[index];
            CurrentPreviewLayer = layer;
            // PreviewMaximumMove is raised before it is read on the next lines, so the move index
            // is set to the new layer's last move and the whole layer is shown.
            OnPropertyChanged(nameof(PreviewBedTemperatureText));
            OnPropertyChanged(nameof(PreviewMaximumMove));
            SelectedPreviewMoveIndex = PreviewMaximumMove;
            RefreshPreviewMoveState();
            // Example: index 4 of 120 layers at Z 1.0 with 350 moves gives "5 / 120 · Z 1 mm ·
            // 350".
            PreviewLayerText = $"{index + 1} / {document.Layers.Count} · Z {layer.Z:0.###} mm · {layer.MoveCount}";
            PreviewLayerHeightText = layer.HeightMillimeters > 0
                ? $"{layer.HeightMillimeters:0.###} mm"
                : "—";
            PreviewLayerMotionTimeText = layer.CommandedPlanarMotionTimeSeconds > 0
                ? FormatPreviewMotionTime(layer.CommandedPlanarMotionTimeSeconds)
                : "—";
            GCodePreviewLayerStatistics statistics = GCodePreviewLayerStatistics.Get(
                layer,
                document.FilamentDiameterByTool);
            PreviewToolText = statistics.Tools.Count == 0
                ? Texts["Preview.NoExtrusion"]
                : string.Join(" / ", statistics.Tools.Select(tool => $"T{tool}"));
            // G-code feed rates are in mm/min, so dividing by 60 gives mm/s. A range of 3000 to
            // 6000 is shown as "50–100 mm/s".
            PreviewSpeedText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.Speed,
                "0.#",
                " mm/s",
                divisor: 60);
            PreviewTemperatureText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.Temperature,
                "0.#",
                " °C");
            PreviewFanText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.Fan,
                "0.#",
                "%");
            PreviewVolumetricFlowText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.VolumetricFlow,
                "0.##",
                " mm³/s");
            PreviewLineWidthText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.LineWidth,
                "0.###",
                " mm");
            PreviewAccelerationText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.Acceleration,
                "0.#",
                " mm/s²");
            PreviewJerkText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.Jerk,
                "0.###",
                " mm/s");
            // Pressure advance is shown without a unit.
            PreviewPressureAdvanceText = FormatLayerMetric(
                statistics,
                GCodePreviewColorMode.PressureAdvance,
                "0.####",
                string.Empty);
            // Example: 12 retractions, 12 unretractions and 9.6 mm gives "12 / 12 · 9.6 mm".
            // Events that move no filament get the firmware-retraction label in place of a length.
            PreviewRetractionText = statistics.RetractionCount == 0
                && statistics.UnretractionCount == 0
                ? Texts["Preview.NoRetractionEvents"]
                : $"{statistics.RetractionCount} / {statistics.UnretractionCount}"
                    + (statistics.RetractionAmountMillimeters > 0
                        ? $" · {statistics.RetractionAmountMillimeters:0.###} mm"
                        : " · " + Texts["Preview.FirmwareRetraction"]);
        }

        private static string FormatLayerMetric(
            GCodePreviewLayerStatistics statistics,
            GCodePreviewColorMode mode,
            string format,
            string unit,
            double divisor = 1)
        {
            // Returns a dash when the layer has no range for this mode. Otherwise min and max are
            // divided by the same divisor and formatted in the current culture.
            if (statistics.GetMetricRange(mode) is not { } range)
            {
                return "—";
            }

            return (range.Minimum / divisor).ToString(format) + "–" + (range.Maximum / divisor).ToString(format) + unit;
        }

        private void RefreshPreviewMoveState()
        {
            // The count is re-raised before it is read, so the text below uses the value for the
            // current layer and move index.
            OnPropertyChanged(nameof(PreviewVisibleMoveCount));
            int visible = PreviewVisibleMoveCount;
            int layerTotal = CurrentPreviewLayer?.Segments.Count ?? 0;
            int layerOrdinalTotal = CurrentPreviewLayer?.MoveCount ?? 0;
            // The third number appears only when the layer counts more moves than it has drawable
            // segments. For example, 10 of 40 segments out of 55 moves gives "10 / 40 · 55".
            PreviewMoveText = layerOrdinalTotal > layerTotal
                ? $"{visible} / {layerTotal} · {layerOrdinalTotal}"
                : $"{visible} / {layerTotal}";
            // With 10 of 40 visible, the source is segment 9. At or past the end, the statistics'
            // last segment is used instead, and at zero visible there is no source.
            GCodePreviewSegment? source = CurrentPreviewLayer is null || visible <= 0
                ? null
                : visible >= layerTotal
                    ? CurrentLayerStatistics.LastSegment
                    : CurrentPreviewLayer.Segments[visible - 1];
            PreviewSourceLocationText = source is null
                ? Texts["Preview.Source.None"]
                : Texts.Format(
                    "Preview.Source.Location",
                    source.Value.SourceLineNumber,
                    CurrentPreviewLayer!.Index + 1,
                    visible);
            PreviewSourceCommandText = source.HasValue && !string.IsNullOrWhiteSpace(source.Value.SourceCommand)
                ? source.Value.SourceCommand
                : "—";
        }

        private GCodePreviewParserOptions CreatePreviewParserOptions(IReadOnlyDictionary<string, string> jobOverrides)
        {
            // Non-Orca printers get default parser options.
            if (SelectedPrinter is null || SelectedPrinter.Engine != SlicerEngineKind.Orca)
            {
                return new GCodePreviewParserOptions();
            }

            // Resolved settings come first and job overrides replace them. Keys are matched
            // case-insensitively, so an override wins regardless of letter case.
            Dictionary<string, string> effective = _resolvedSettings.ToDictionary(
                setting => setting.NativeKey,
                setting => setting.Value,
                StringComparer.OrdinalIgnoreCase);
            foreach ((string key, string value) in jobOverrides)
            {
                effective[key] = value;
            }

            double? diameter = TryReadPositive(effective, "material_diameter");
            // Diameters outside 0.5 to 5 mm, or a missing one, fall back to default options.
            if (!diameter.HasValue || diameter.Value < 0.5 || diameter.Value > 5)
            {
                return new GCodePreviewParserOptions();
            }

            // Single-extruder multi-material printers use the slot count; others use the extruder
            // count. Both are at least 1. Example: 4 slots with 1.75 gives tools 0 to 3, each
            // mapped to 1.75.
            int count = SelectedPrinter.IsSingleExtruderMultiMaterial
                ? Math.Max(1, SelectedPrinter.MaterialSlotCount)
                : Math.Max(1, SelectedPrinter.ExtruderCount);
            return new GCodePreviewParserOptions(
                Enumerable.Range(0, count).ToDictionary(index => index, _ => diameter.Value));
        }

        /// <summary>
        /// Examples: 42.5 gives "42.5 s", 125 gives "2 min 5 s", and 3725 gives "1 h 2 min 5 s".
        /// Zero, negative and non-finite values give a dash.
        /// </summary>
        private static string FormatPreviewMotionTime(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds <= 0)
            {
                return "—";
            }

            if (seconds < 60)
            {
                return $"{seconds:0.#} s";
            }

            TimeSpan time = TimeSpan.FromSeconds(seconds);
            return time.TotalHours >= 1
                ? $"{(int)time.TotalHours} h {time.Minutes} min {time.Seconds} s"
                : $"{time.Minutes} min {time.Seconds} s";
        }

        private void RefreshPreviewResultStatistics(
            GCodeSummary summary,
            GCodePreviewDocument preview)
        {
            // The bed flag stays null when no slice result is loaded, so the bed-temperature text
            // does not depend on the printer for previews that have no slice result.
            _previewHasHeatedBed = _lastSliceResult is null
                ? null
                : SelectedPrinter?.HasHeatedBed;
            OnPropertyChanged(nameof(PreviewBedTemperatureSummary));
            OnPropertyChanged(nameof(PreviewBedTemperatureText));
            OnPropertyChanged(nameof(CanEditGCode));
            PreviewTotalTimeText = FormatPrintTime(summary.EstimatedPrintTimeSeconds);
            PreviewFilamentLengthText = FormatLength(summary.FilamentUsedMillimeters);
            PreviewLayerCountText = summary.LayerCount?.ToString() ?? "—";
            RefreshPreviewFeatureStatistics(preview);
        }

        private void RefreshPreviewFeatureStatistics(GCodePreviewDocument preview)
        {
            PreviewFeatureStatistics.Clear();
            // Percentages use the sum over all summaries, while rows are listed only for paths
            // longer than zero, largest first. Walls of 600 mm and infill of 400 mm give 60% and
            // 40%.
            double totalLength = preview.FeatureSummaries.Sum(item => item.PathLengthMillimeters);
            IOrderedEnumerable<GCodePreviewFeatureSummary> rows = preview.FeatureSummaries
                .Where(item => item.PathLengthMillimeters > 0)
                .OrderByDescending(item => item.PathLengthMillimeters);
            foreach (GCodePreviewFeatureSummary summary in rows)
            {
                (string Name, string Color) presentation = GetFeaturePresentation(summary.Feature);
                // A zero or negative total gives 0% instead of dividing by it.
                double percentage = totalLength <= 0 ? 0 : summary.PathLengthMillimeters / totalLength * 100;
                PreviewFeatureStatistics.Add(new PreviewFeatureStatisticItem(
                    summary.Feature,
                    presentation.Name,
                    FormatPreviewMotionTime(summary.CommandedMotionTimeSeconds),
                    $"{FormatLength(summary.PathLengthMillimeters)} · {percentage:0.#}%",
                    presentation.Color,
                    SetPreviewFeatureVisibility));
            }
        }

        /// <summary>
        /// Builds a new set instead of changing the current one, so assigning HiddenPreviewFeatures
        /// hands over a different instance.
        /// </summary>
        private void SetPreviewFeatureVisibility(GCodeFeatureKind feature, bool isVisible)
        {
            HashSet<GCodeFeatureKind> hidden = HiddenPreviewFeatures.ToHashSet();
            if (isVisible)
            {
                hidden.Remove(feature);
            }
            else
            {
                hidden.Add(feature);
            }

            HiddenPreviewFeatures = hidden;
        }

        /// <summary>
        /// Under an hour the minutes are rounded up, with a minimum of 1: 30 s gives "1 min", 150 s
        /// gives "3 min", and 5400 s gives "1 h 30 min".
        /// </summary>
        private static string FormatPrintTime(double? seconds)
        {
            if (!seconds.HasValue || !double.IsFinite(seconds.Value) || seconds.Value <= 0)
            {
                return "—";
            }

            TimeSpan time = TimeSpan.FromSeconds(seconds.Value);
            return time.TotalHours >= 1
                ? $"{(int)time.TotalHours} h {time.Minutes} min"
                : $"{Math.Max(1, (int)Math.Ceiling(time.TotalMinutes))} min";
        }

        /// <summary>
        /// Example: 1500 gives "1.5 m" and 999.94 gives "999.9 mm". Zero gives "0 mm", while
        /// negative and non-finite values give a dash.
        /// </summary>
        private static string FormatLength(double? millimeters)
        {
            if (!millimeters.HasValue || !double.IsFinite(millimeters.Value) || millimeters.Value < 0)
            {
                return "—";
            }

            return millimeters.Value >= 1000
                ? $"{millimeters.Value / 1000:0.##} m"
                : $"{millimeters.Value:0.#} mm";
        }

        /// <summary>
        /// Each known feature maps to a legend name and a hex colour. Any other feature shares the
        /// "other" label and colour.
        /// </summary>
        private (string Name, string Color) GetFeaturePresentation(GCodeFeatureKind feature)
        {
            return feature switch
            {
                GCodeFeatureKind.OuterWall => (FeatureName("Slice.LegendOuterWall"), "#FF7628"),
                GCodeFeatureKind.InnerWall => (FeatureName("Slice.LegendInnerWall"), "#D8A52C"),
                GCodeFeatureKind.Infill => (FeatureName("Slice.LegendSparseInfill"), "#A774EA"),
                GCodeFeatureKind.SolidInfill => (FeatureName("Slice.LegendTopBottom"), "#3F9ED7"),
                GCodeFeatureKind.Support => (FeatureName("Slice.LegendSupport"), "#718198"),
                GCodeFeatureKind.Adhesion => (FeatureName("Slice.LegendAdhesion"), "#35B96C"),
                GCodeFeatureKind.PrimeTower => ("Prime Tower", "#E95BCB"),
                _ => (Texts["Preview.Feature.Other"], "#2F7CF6")
            };
        }

        private string FeatureName(string key)
        {
            // Leading bullets and spaces are stripped from the legend text so it reads as a plain
            // name.
            return Texts[key].TrimStart('●', ' ');
        }
        private async Task RefreshSendPreflightAsync(CancellationToken cancellationToken)
        {
            if (IsDebugSendDialogPresentationActive) return;
            // Each call takes a new version. After each await, IsCurrentSendPreflight compares it
            // and the captured artifact, target and queue choice, and returns early if a newer
            // call started or the inputs changed.
            long version = ++_sendPreflightVersion;
            PrintDispatchTarget? target = LockedPrintTarget;
            // Printing and every check list are reset before any await, so the dialog never shows
            // results from an earlier run while this one is in progress.
            var queue = IsSaveToQueueSelected; CanStartPrint = false;
            SendPreflightChecks.Clear(); SendPassedChecks.Clear(); SendBlockingChecks.Clear(); SendWarningChecks.Clear();
            HasSendBlockingChecks = HasSendWarningChecks = false;
            IsSendPreflightPassed = IsSendPreflightDetailsVisible = false;
            PrintArtifactReference? artifact = CreateArtifactReference();
            // Without an artifact, every send field is set to its "missing" text and the method
            // returns.
            if (artifact is null) { SendArtifactFileName = Texts["Send.Runtime.Artifact.NotSelected"]; SetSendArtifactMetadataSummaryText("Send.Runtime.Artifact.SummaryMissing"); SetDispatchStatusText("Send.Runtime.Dispatch.NoArtifact"); SetSendPreflightSummaryText("Send.Runtime.Preflight.ArtifactMissing"); SetSendArtifactTechnicalDetailsText("Send.Runtime.Artifact.NoReview"); SetSendPresentationContext(null, null, null); CanStartPrint = false; NotifyQuickPrintPresentation(); return; }
            SendArtifactFileName = Path.GetFileName(artifact.GCodePath);
            SetSendArtifactPresentation(artifact);
            // The queue path checks only the manifest against the G-code and never needs a locked
            // target.
            if (IsSaveToQueueSelected)
            {
                PrintJobDraft? draft = CreatePrintJobDraft();
                if (draft is null) { SetDispatchStatusText("Send.Runtime.Dispatch.NoManifest"); SetSendPreflightSummaryText("Send.Runtime.Preflight.QueueInvalid"); CanStartPrint = false; NotifyQuickPrintPresentation(); return; }
                SliceArtifactVerification verification = await _artifactManifestService.VerifyGCodeAsync(draft.ManifestPath, draft.GCodePath, cancellationToken);
                if (!IsCurrentSendPreflight(version, artifact, target, queue)) return;
                // Passing needs a sendable verification whose manifest has the draft's artifact
                // id, compared exactly, and the draft's SHA-256. The hash is compared ignoring
                // case because hex digits may be upper or lower case.
                var passed = verification.CanSend && verification.Manifest is not null && string.Equals(verification.Manifest.ArtifactId, draft.ArtifactId, StringComparison.Ordinal) && string.Equals(verification.Manifest.GCodeSha256, draft.GCodeSha256, StringComparison.OrdinalIgnoreCase);
                CanStartPrint = passed; IsSendPreflightPassed = passed; HasSendBlockingChecks = !passed; IsSendPreflightDetailsVisible = ShouldExpandSendPreflightDetails(passed);
                SetSendPreflightSummaryText(passed ? "Send.Runtime.Preflight.QueuePassed" : "Send.Runtime.Preflight.QueueFailed");
                SetSendDialogConnectionDetailsText("Send.Runtime.Connection.Queue");
                SetDispatchStatusText(passed ? "Send.Runtime.Dispatch.QueueReady" : "Send.Runtime.Dispatch.QueueBlocked");
                NotifyQuickPrintPresentation(); return;
            }
            // Direct sending needs a locked target; without one the user is asked to choose a
            // printer.
            if (target is null) { SetDispatchStatusText("Send.Runtime.Dispatch.LockTarget"); SetSendPreflightSummaryText("Send.Runtime.Preflight.ChoosePrinter"); CanStartPrint = false; NotifyQuickPrintPresentation(); return; }
            PrintPreflightResult result = await _preflightService.CheckAsync(
                artifact,
                target,
                cancellationToken,
                ResolvePrintPreflightPolicy());
            // The result is dropped here if the dialog moved on while the check was running.
            if (!IsCurrentSendPreflight(version, artifact, target, queue)) return;
            TryWriteApplicationLogAsync("Information", "SendPreflightCompleted", $"protocol={target.Selection.Protocol}; canStart={result.CanStart}; blocked={string.Join(',', result.Checks.Where(check => !check.Passed).Select(check => check.Id))}");
            SetSendPresentationContext(artifact.MachineType, target.MachineType, target.Selection.Protocol.ToString());
            // The raw checks are added first, and the blocking and warning counts read next are
            // taken after RebuildSendPreflightPresentation.
            foreach (PrintPreflightCheck check in result.Checks) SendPreflightChecks.Add(check);
            RebuildSendPreflightPresentation();
            CanStartPrint = result.CanStart; HasSendBlockingChecks = SendBlockingChecks.Count > 0; HasSendWarningChecks = SendWarningChecks.Count > 0;
            // Passed only when every check passed, which can differ from CanStart when warnings do
            // not block.
            IsSendPreflightPassed = result.Checks.All(check => check.Passed);
            IsSendPreflightDetailsVisible = ShouldExpandSendPreflightDetails(IsSendPreflightPassed);
            // The count shown is the blocking count, else the warning count, else the total number
            // of checks.
            SetSendPreflightSummaryText(HasSendBlockingChecks ? "Send.Runtime.Preflight.Blocking" : HasSendWarningChecks ? "Send.Runtime.Preflight.Warning" : "Send.Runtime.Preflight.Passed", HasSendBlockingChecks ? SendBlockingChecks.Count : HasSendWarningChecks ? SendWarningChecks.Count : result.Checks.Count);
            UpdateSendDialogTargetPresentation(target);
            SetDispatchStatusText(
                result.CanStart
                    ? HasSendWarningChecks
                        ? "Send.Runtime.Dispatch.Warning"
                        : SelectedPrintSubmissionMode == PrintSubmissionMode.UploadOnly
                            ? "Send.Runtime.Dispatch.SendOnlyReady"
                            : "Send.Runtime.Dispatch.StartReady"
                    : "Send.Runtime.Dispatch.Blocked");
            NotifyQuickPrintPresentation();
        }

        /// <summary>
        /// Proceeding needs no blocking checks, and either every check passed or only warnings
        /// remain.
        /// </summary>
        private bool CanProceedWithCurrentSendPreflight => !HasSendBlockingChecks
            && (IsSendPreflightPassed || HasSendWarningChecks);

        private PrintPreflightPolicy ResolvePrintPreflightPolicy()
        {
            // The external G-code send flow gets its own policy; every other flow uses the strict
            // policy.
            return IsExternalArtifactSendFlow
                ? PrintPreflightPolicy.UserSelectedExternalGCode
                : PrintPreflightPolicy.Strict;
        }

        /// <summary>
        /// Details are expanded only when the preflight did not pass.
        /// </summary>
        internal static bool ShouldExpandSendPreflightDetails(bool preflightPassed)
            => !preflightPassed;

        /// <summary>
        /// The submission-mode selector is hidden for the queue-job send flow.
        /// </summary>
        internal static bool ShouldShowSendSubmissionModeSelector(bool isQueueJobSendFlow)
            => !isQueueJobSendFlow;
}
