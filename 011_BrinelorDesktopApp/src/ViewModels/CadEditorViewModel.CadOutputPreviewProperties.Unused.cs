using CommunityToolkit.Mvvm.Input;
using PriraFen.Modeling;
using Brinelor.Desktop.Workspace;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.CadOutputPreviewProperties.cs; read nowhere (no binding, no
// nameof), written against a typed text accessor (Text.CadOutputUseDesignFirst / Text.CadOutputFixItems) no part has.
// Also the CadEditorViewModel.CadOutputPreviewProperties.cs forms of CanExportMobileProject and CadOutputPlatformText (moved unchanged): written against
// HasMobileProjectPreviewError, _cadController.EnumerateLegacyPrimitiveRecovery, CurrentCadMachinePlatform and Text.*,
// which no part has; CadEditorViewModel.CadOutputPreviewProperties.cs builds the first-commit forms of CadEditorViewModel.FeatureEditor.cs / CadEditorViewModel.CadOutputItemChoices.cs instead (dropped there as repeats).
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// An unsaved project takes priority over blocked items, so only one migration action is
    /// offered at a time.
    /// </summary>
    public string CadOutputMigrationActionText => IsCadOutputProjectUnsaved ? Text.CadOutputUseDesignFirst : HasCadOutputBlockedSummary ? Text.CadOutputFixItems : string.Empty;

    /// <summary>
    /// Export needs both a preview without error and no pending legacy primitive recovery entries;
    /// the recovery check enumerates only until the first entry.
    /// </summary>
    public bool CanExportMobileProject => !HasMobileProjectPreviewError && !_cadController.EnumerateLegacyPrimitiveRecovery().Any();
    public string CadOutputPlatformText
    {
        get
        {
            // PoloPromo platforms show only their size limits, formatted as width, depth and
            // height in that order, and never the separate STL hint.
            if (CurrentCadMachinePlatform.IsPoloPromo)
            {
                return string.Format(
                    Text.PoloPromoOutputHint,
                    CurrentCadMachinePlatform.MaxWidthMm,
                    CurrentCadMachinePlatform.MaxDepthMm,
                    CurrentCadMachinePlatform.MaxHeightMm);
            }

            var stlHint = ShowSeparateStlDirectoryHint ? Text.SetAContainsSeparateStlFilesAndWillExportSeparately : string.Empty;
            // With no STL hint the platform text is empty, not just the slice label.
            return string.IsNullOrWhiteSpace(stlHint) ? string.Empty : string.Concat(Text.SliceOutput, "  ", stlHint);
        }
    }
}
