/*
 * Switches the view model onto a newly activated slicing environment, or leaves it as it was.
 * Everything is first built and checked on the side: a runtime registry from the environment's
 * roots, its catalog, the Orca runtime picked by the saved settings id, an installation, and, when
 * a printer is selected, its Orca material and quality profiles. Only then is the current state
 * snapshotted and the candidate applied. Any non-cancellation failure while applying restores the
 * snapshot and returns false. Success refreshes the presets and marks existing artifacts stale.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    public bool TryReloadSlicingEnvironment(ActivatedSlicingEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        // Without a preparable or prepared update activation, this returns false before anything
        // is built.
        if (!CanPrepareUpdateActivation && !IsUpdateActivationPrepared)
        {
            return false;
        }

        var candidateRegistry = new SlicerRuntimeRegistry(
            environment.ProfilePackRoot,
            environment.CuraComponentRoot,
            environment.OrcaComponentRoot);
        var desktopSettings = _applicationSettingsStore.Load();
        // Early returns up to the snapshot leave the view model untouched, because only candidate
        // objects exist so far.
        if (!candidateRegistry.TryLoad(out var candidateCatalog) || candidateCatalog is null)
        {
            return false;
        }

        var selectedOrca = candidateCatalog.Resolve(
            SlicerEngineKind.Orca,
            desktopSettings.OrcaRuntimeId);
        if (selectedOrca is null
            || !candidateRegistry.TryCreateInstallation(null, selectedOrca.RuntimeId, out var candidateInstallation)
            || candidateInstallation is null)
        {
            return false;
        }

        // A selected printer must get at least one material and one quality from the new
        // installation. A printer without a Printer profile throws here, outside the try, so the
        // exception reaches the caller instead of returning false.
        if (SelectedPrinter is not null)
        {
            var orcaPrinterDirectory = ResolvePrinterProfileDirectory(
                candidateInstallation.OrcaProfilesDirectory,
                SelectedPrinter);
            var orcaOptions = _profileCatalog.LoadOrca(
                orcaPrinterDirectory,
                SelectedPrinter.Printer ?? throw new InvalidOperationException("Orca 机型缺少 Printer Profile。"));
            if (orcaOptions.Materials.Count == 0 || orcaOptions.Qualities.Count == 0)
            {
                return false;
            }
        }

        // These are captured before applying so the catch can restore them. The runtime options
        // are copied to an array because the collection is cleared during rollback.
        var previousMaterialId = SelectedMaterial?.Id;
        var previousQualityId = SelectedQuality?.Id;
        var previousRegistry = _runtimeRegistry;
        var previousCatalog = _runtimeCatalog;
        var previousInstallation = _installation;
        var previousOrcaRuntime = SelectedOrcaRuntime;
        var previousOrcaRuntimeOptions = OrcaRuntimeOptions.ToArray();
        var previousStatus = EngineStatus;

        try
        {
            ApplyLoadedSlicerRuntimeOptions(candidateRegistry, candidateCatalog, candidateInstallation, selectedOrca);
            // Previous profile ids are handed to RefreshProfileOptions through these fields, and
            // the finally block clears them on every path.
            _restoredMaterialProfileId = previousMaterialId;
            _restoredQualityProfileId = previousQualityId;
            RefreshProfileOptions();

            // Reselection can still come up empty, so throwing here sends control to the rollback.
            if (SelectedPrinter is not null
                && (SelectedMaterial is null || SelectedQuality is null))
            {
                throw new InvalidOperationException("新切片环境没有可用的材料或质量 Profile。");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // OperationCanceledException skips this rollback and propagates.
            _runtimeRegistry = previousRegistry;
            _runtimeCatalog = previousCatalog;
            _installation = previousInstallation;
            OrcaRuntimeOptions.Clear();
            foreach (var option in previousOrcaRuntimeOptions)
            {
                OrcaRuntimeOptions.Add(option);
            }

            // The flag stays raised only while the previous runtime is reassigned, and the finally
            // block lowers it even if that setter throws.
            _updatingRuntimeSelection = true;
            try
            {
                SelectedOrcaRuntime = previousOrcaRuntime;
            }
            finally
            {
                _updatingRuntimeSelection = false;
            }

            EngineStatus = previousStatus;
            _restoredMaterialProfileId = previousMaterialId;
            _restoredQualityProfileId = previousQualityId;
            RefreshProfileOptions();
            RefreshDesktopDiagnostics();
            return false;
        }
        finally
        {
            _restoredMaterialProfileId = null;
            _restoredQualityProfileId = null;
        }

        RefreshParameterPresetOptions();
        MarkArtifactStale(
            DesktopDisplayMessage.Resource("Artifact.Stale.RuntimeActivated"),
            true);
        return true;
    }
}
