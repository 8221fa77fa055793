using System.Globalization;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The stencil's SVG import run (RunCookieCutterSvgImportAsync form, CadEditorViewModel.CookieCutterSvgImport.cs, with the stencil's own pieces in
    /// CadEditorViewModel.StencilSvgCommit.cs and the Current/Withdraw/SetStage/Fail steps of RunStencilTraceImportAsync, CadEditorViewModel.StencilViewControls.cs): read, decode and
    /// parse on a worker, ask for a unit only when needed, ask for adoption of lossy content, then commit.
    /// </summary>
    private async Task RunStencilSvgImportAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel vm,
        string name, string role, Func<Task<byte[]>> read)
    {
        var serial = ++_stcImportSerial;
        long generation = _stcDraftGeneration;
        var owner = CadProjectOwner;
        _stcImport = (serial, name, role, "read");
        _stcAdopt = null;
        _stcImportNote = null;
        _stcWaitNote = null;
        RefreshStencilImportState();
        try
        {
            await Stage("read");
            var bytes = await read();
            if (!Current()) { Withdraw(); return; }
            // Only the bytes actually read count against the 2,000,000 byte budget.
            if (StencilEarlyReject(bytes.Length, 2_000_000L, "svgBudget") is { } reject) { Fail(reject); return; }

            SetStage("digest");
            await Stage("digest");
            var source = await Task.Run(() => DecodeStencilSvg(bytes));
            if (!Current()) { Withdraw(); return; }
            if (source is null) { Fail(() => CadTexts["Design.Stencil.Import.Encoding"]); return; }
            var id = StencilParameterResolver.SvgContentId(source)!;

            SetStage("parse");
            await Stage("parse");
            // The outline length is the target long side; a non-finite, zero or negative value falls back to 80
            // (StencilSvgRoleOptions' default).
            var length = StencilParameterResolver.N(StencilValues(), "o.L");
            var options = new StencilSvgRoleOptions(double.IsFinite(length) && length > 0d ? length : 80);
            var core = StencilSvgCoreRole(role);
            var result = await Task.Run(() => StencilParameterResolver.SvgForRole(source, core, options));
            if (!Current()) { Withdraw(); return; }
            if (result.NeedsUnit)
            {
                SetStage("unit");
                await Stage("unit");
                if (!Current()) { Withdraw(); return; }
                _stcAdopt = (serial, name, bytes.Length);
                RefreshStencilImportState();
                var unit = await AskStencilSvgUnitAsync(name);
                if (!Current()) { Withdraw(); return; }
                _stcAdopt = null;
                if (unit is null) { StopFor(); return; }
                // "fit" sizes the drawing to the stamp's allowed face; a unit gives its millimetres per unit.
                options = unit == "fit"
                    ? options with { FitShortSide = StencilFitSide(StencilValues()) }
                    : options with { MillimetersPerUnit = StencilParameterResolver.SvgUnitChoices.First(u => u.Id == unit).Scale };
                result = await Task.Run(() => StencilParameterResolver.SvgForRole(source, core, options));
                if (!Current()) { Withdraw(); return; }
            }
            if (!result.Ok)
            {
                var fatal = string.Join(CadTexts["Design.Stencil.Arg.ClauseSeparator"],
                    result.Read.Fatal.Select(f => StencilArgumentText(f.Message)));
                Fail(() => fatal.Length > 0 ? fatal : StencilParameterResolver.SvgNoneMessage(core));
                return;
            }
            var edges = StencilSvgEdges(result);
            // Capped at 60,000 anchors, so a file within the byte budget can still be rejected here.
            if (edges > 60000)
            {
                Fail(() => CadTexts.Format("Design.Stencil.Import.Reject.svgEdges",
                    edges.ToString("N0", CultureInfo.InvariantCulture), 60000.ToString("N0", CultureInfo.InvariantCulture)));
                return;
            }
            CookieCutterSvgAdoption? adopt = null;
            if (result.Read.Loss.Count > 0)
            {
                SetStage("adopt");
                await Stage("adopt");
                if (!Current()) { Withdraw(); return; }
                _stcAdopt = (serial, name, bytes.Length);
                RefreshStencilImportState();
                // The key is taken before the dialog, so the adoption always matches what the user saw.
                var key = StencilParameterResolver.SvgAdoptKey(id, result.Read, core);
                var adopted = await AskStencilSvgAdoptAsync(name, role, result);
                if (!Current()) { Withdraw(); return; }
                _stcAdopt = null;
                if (!adopted) { StopFor(); return; }
                adopt = StencilParameterResolver.SvgAdoption(id, result.Read, core, DateTimeOffset.UtcNow);
                if (adopt.Key != key) { StopFor(); return; }
            }

            SetStage("commit");
            await Stage("commit");
            if (!Current()) { Withdraw(); return; }
            await CommitStencilSvgImportAsync(name, role, source, id, result, adopt, Current, Withdraw);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            if (serial == _stcImportSerial && ReferenceEquals(_stcEdit, edit))
            {
                _stcImport = null;
                _stcAdopt = null;
                vm.SetFailureStatus(ex, false);
                RefreshStencilImportState();
            }
        }

        bool Current() => serial == _stcImportSerial && ReferenceEquals(edit, _stcEdit)
            && generation == _stcDraftGeneration && owner == CadProjectOwner;

        void Withdraw()
        {
            if (serial != _stcImportSerial) return;
            _stcImport = null;
            _stcAdopt = null;
            RefreshStencilImportState();
        }

        void SetStage(string stage)
        {
            if (_stcImport is not { } current || current.Serial != serial) return;
            _stcImport = (serial, name, role, stage);
            RefreshStencilImportState();
        }

        async Task Stage(string stage)
            => await (StencilImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);

        void Fail(Func<string> reason)
        {
            _stcImport = null;
            _stcAdopt = null;
            _stcImportNote = (PpNoticeKind.Danger, () => CadTexts.Format("Design.Stencil.Import.Rejected", name, reason()), role);
            RefreshStencilImportState();
        }

        // A declined unit or adoption ends the import with the cancel note.
        void StopFor()
        {
            _stcImport = null;
            _stcAdopt = null;
            _stcImportNote = (PpNoticeKind.Info, () => CadTexts.Format("Design.Stencil.Import.Cancelled", name), role);
            RefreshStencilImportState();
        }
    }
}
