using System.IO;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The stencil's trace reference image import (the ImportStencilSvgAsync form of CadEditorViewModel.StencilImportState.cs over the image
    // picker of the napkin-ring/hand-stamp trace imports): pick a bitmap, check its size, then run
    // CadEditorViewModel.StencilViewControls.cs RunStencilTraceImportAsync, which reads, refuses, decodes and writes "tr".
    internal void ImportStencilTrace() => _ = ImportStencilTraceAsync();

    private async Task ImportStencilTraceAsync()
    {
        var edit = _stcEdit;
        if (edit is null || _stcPanel is not { } vm) return;
        if (StencilPendingInput(edit) is { } busy)
        {
            StencilLocate(busy);
            return;
        }
        if (PickTemplateImageFileAsync is null)
        {
            _stcImportNote = (PpNoticeKind.Warning, () => CadTexts["Design.Stencil.Import.NoPicker"], "trace");
            RefreshStencilPanel();
            return;
        }
        (long Length, string Name, Func<Task<byte[]?>> Read)? picked;
        try { picked = await PickTemplateImageFileAsync()!; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            vm.SetFailureStatus(e, false);
            return;
        }
        if (picked is not { } file || !ReferenceEquals(edit, _stcEdit) || !ReferenceEquals(vm, _stcPanel)) return;
        // 8,000,000 bytes is the trace budget RunStencilTraceImportAsync and AddStencilTraceImage hold to.
        if (StencilEarlyReject(file.Length, 8_000_000, "traceBudget") is { } early)
        {
            _stcImportNote = (PpNoticeKind.Danger,
                () => CadTexts.Format("Design.Stencil.Import.Rejected", file.Name, early()), "trace");
            RefreshStencilPanel();
            return;
        }
        await RunStencilTraceImportAsync(edit, vm, file.Name, async () => await file.Read() ?? []);
    }
}
