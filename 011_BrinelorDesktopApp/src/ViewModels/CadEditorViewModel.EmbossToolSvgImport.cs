/*
 * Runs an SVG import for an emboss tool role as a staged async pipeline: read the bytes, decode
 * them to text, resolve the geometry for the role, optionally ask for a unit or for acceptance of
 * lossy content, then commit. Each import takes a new serial. Helpers compare that serial, the
 * edit session, the owner and the draft generation with the current state, so a newer import or a
 * changed draft turns an older run into a quiet no-op. The stage, reject and cancel helpers write
 * the shared `_emtImport`, `_emtAdopt` and note fields and then refresh the import state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Reads, checks and resolves an SVG for an emboss tool role, asking for a unit
    // or for adoption of lossy content where needed, then commits it. Every await
    // is followed by a currency check so a superseded import stops quietly.
    private async Task ImportEmbossToolSvgAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm,
        string name,
        string role,
        Func<Task<byte[]>> read)
    {
        // The pre-increment gives each call a fresh serial, so any import still in flight
        // immediately fails the serial checks in the stage and reject helpers.
        long serial = ++_emtImportSerial;
        // Generation and owner are captured before the first await so that `Current()` can tell if
        // the draft or project changed while the import was waiting.
        var generation = _emtDraftGeneration;
        var owner = CadProjectOwner;
        var coreRole = EmbossToolSvgCoreRole(role);
        _emtImport = (serial, name, role, "read");
        // Leftover prompt and notes from an earlier import are cleared before the first refresh,
        // so the new import starts from a blank state.
        _emtAdopt = null;
        _emtImportNote = null;
        _emtWaitNote = null;
        RefreshEmbossToolImportState();

        // The local functions bind serial, name and role once, so each checkpoint after an await
        // stays a single call.
        bool Current() => IsEmbossToolImportCurrent(edit, vm, owner, serial, generation);
        void Stale() => MarkEmbossToolImportStale(edit, serial, name, role);
        void Stage(string stage) => SetEmbossToolImportStage(serial, name, role, stage);
        void Reject(Func<string> note) => RejectEmbossToolImport(serial, note);
        Task Step(string stage) => EmbossToolImportStepAsync(serial, stage);
        void Cancel() => CancelEmbossToolImport();

        try
        {
            await Step("read");
            byte[] bytes = await read();
            if (!Current())
            {
                Stale();
                return;
            }
            // The byte length is checked against the 2000000 budget before any decoding; a
            // non-null result is a deferred note text.
            Func<string>? early = EmbossToolEarlyReject(bytes.Length, 2000000L, "svgBudget");
            if (early is not null)
            {
                Reject(early);
                return;
            }

            Stage("digest");
            await Step("digest");
            // Decoding runs off the calling thread; a null result means the bytes were not
            // accepted as text.
            string? source = await Task.Run(() => DecodeEmbossToolSvg(bytes));
            if (!Current())
            {
                Stale();
                return;
            }
            if (source is null)
            {
                Reject(() => EmtT("Design.EmbossTool.Import.Reject.notText"));
                return;
            }
            string contentId = EmbossToolParameterResolver.SvgContentId(source);

            Stage("parse");
            await Step("parse");
            if (!Current())
            {
                Stale();
                return;
            }
            double longSide = EmbossToolParameterResolver.N(EmbossToolValues(), "o.L");
            // The long side falls back to 80 when the `o.L` value is NaN, infinite, zero or
            // negative; for example, 0 gives 80 and 120 stays 120.
            var options = new EmbossToolSvgRoleOptions(double.IsFinite(longSide) && longSide > 0d ? longSide : 80d, null, null);
            CookieCutterSvgRoleResult result = await Task.Run(() => EmbossToolParameterResolver.SvgForRole(source, coreRole, options));
            if (!Current())
            {
                Stale();
                return;
            }

            if (result.NeedsUnit)
            {
                Stage("unit");
                await Step("unit");
                if (!Current())
                {
                    Stale();
                    return;
                }
                // The pending prompt records the confirmation serial it expects, one past the
                // current one, so the state refresh can show the open question.
                _emtAdopt = (serial, name, _emtConfirmSerial + 1L);
                RefreshEmbossToolImportState();
                string? unit = await AskEmbossToolSvgUnitAsync(name);
                if (!Current())
                {
                    Stale();
                    return;
                }
                // The prompt is cleared only after the currency check; a stale run leaves it to
                // `Stale()`.
                _emtAdopt = null;
                if (unit is null)
                {
                    Cancel();
                    return;
                }
                // "fit" scales to the short side taken from the current values; any other answer
                // looks up its millimetres per unit in `SvgUnitChoices`, and `First` throws
                // `InvalidOperationException` for an unlisted unit, which the catch turns into a
                // failure status.
                EmbossToolSvgRoleOptions chosen = unit == "fit"
                    ? options with { FitShortSide = EmbossToolFitSide(EmbossToolValues()) }
                    : options with { MillimetersPerUnit = EmbossToolParameterResolver.SvgUnitChoices.First(c => c.Item1 == unit).Item2 };
                // The re-resolved result replaces the first one, so the checks below apply to the
                // unit-adjusted geometry.
                result = await Task.Run(() => EmbossToolParameterResolver.SvgForRole(source, coreRole, chosen));
                if (!Current())
                {
                    Stale();
                    return;
                }
            }

            if (!result.Ok)
            {
                // Each dropped element becomes one localized item; items and fatal messages are
                // each joined with the localized clause separator.
                var described = EmbossToolParameterResolver.SvgDescribe(result.Read).Item2;
                string separator = EmtT("Design.EmbossTool.Arg.ClauseSeparator");
                string dropped = string.Join(separator, described.Select(d =>
                    EmtF("Design.EmbossTool.Import.Adopt.Item", d.Item1, EmbossToolArgumentText(d.Item2))));
                string fatal = string.Join(separator, result.Read.Fatal.Select(f => EmbossToolArgumentText(f.Message)));
                Reject(() => EmbossToolSvgRejectText(role, dropped, fatal));
                return;
            }

            int edges = EmbossToolSvgEdges(result);
            // A resolved result with 60001 edges is rejected; 60000 passes.
            if (edges > 60000)
            {
                Reject(() => EmbossToolSvgTooComplexText(edges));
                return;
            }

            CookieCutterSvgAdoption? adoption = null;
            if (result.Read.Loss.Count > 0)
            {
                Stage("adopt");
                await Step("adopt");
                if (!Current())
                {
                    Stale();
                    return;
                }
                _emtAdopt = (serial, name, _emtConfirmSerial + 1L);
                RefreshEmbossToolImportState();
                // The key is computed before asking, so the adoption built after acceptance must
                // match both key and role, or the import is cancelled rather than committed.
                string key = EmbossToolParameterResolver.SvgAdoptKey(contentId, result.Read, coreRole, 1);
                bool accepted = await AskEmbossToolSvgAdoptAsync(name, role, result);
                if (!Current())
                {
                    Stale();
                    return;
                }
                _emtAdopt = null;
                if (!accepted)
                {
                    Cancel();
                    return;
                }
                adoption = EmbossToolParameterResolver.SvgAdoption(contentId, result.Read, coreRole, DateTimeOffset.UtcNow);
                if (adoption.Key != key || adoption.Role != coreRole)
                {
                    Cancel();
                    return;
                }
            }

            Stage("commit");
            await Step("commit");
            if (!Current())
            {
                Stale();
                return;
            }
            // `Current` and `Stale` are passed along so the commit can recheck currency after its
            // own awaits.
            await CommitEmbossToolSvgImportAsync(name, role, source, contentId, result, adoption, Current, Stale);
        }
        catch (Exception x) when (x is InvalidOperationException or InvalidDataException or ArgumentException or IOException)
        {
            // Only the latest import on the same edit session reports a failure; an exception from
            // a superseded run is dropped without touching state.
            if (serial == _emtImportSerial && ReferenceEquals(edit, _emtEdit))
            {
                _emtImport = null;
                _emtAdopt = null;
                vm.SetFailureStatus(x, false);
                RefreshEmbossToolImportState();
            }
        }
    }

    private void SetEmbossToolImportStage(long serial, string name, string role, string stage)
    {
        // Stage updates from a superseded import, or after the import state was cleared, are
        // ignored.
        if (_emtImport is not { } current || current.Serial != serial) return;
        _emtImport = (serial, name, role, stage);
        RefreshEmbossToolImportState();
    }

    private void RejectEmbossToolImport(long serial, Func<string> reason)
    {
        if (serial != _emtImportSerial) return;
        // The name falls back to the adopt prompt's name, then to empty; the role defaults to
        // "art". The reason stays a delegate, so the note text is built when displayed.
        var name = _emtImport?.Name ?? _emtAdopt?.Name ?? "";
        var role = _emtImport?.Role ?? "art";
        _emtImport = null;
        _emtAdopt = null;
        _emtImportNote = (Brinelor.Desktop.App.Controls.PpNoticeKind.Danger, () => EmtF("Design.EmbossTool.Import.Rejected", name, reason()), role);
        RefreshEmbossToolImportState();
    }

    /// <summary>
    /// An optional per-stage gate is awaited with `ConfigureAwait(true)` to resume on the captured
    /// context; with no gate the step completes at once.
    /// </summary>
    private async Task EmbossToolImportStepAsync(long serial, string stage)
        => await (EmbossToolImportGateForTests?.Invoke(stage) ?? Task.CompletedTask).ConfigureAwait(true);

    /// <summary>The edge count and the 60000 limit are both shown with invariant group separators.</summary>
    private static string EmbossToolSvgTooComplexText(int edges)
        => EmtF("Design.EmbossTool.Import.Reject.edges",
            edges.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
            60000.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// The outer role gets its own message; with no dropped element names a generic "no elements"
    /// text fills that slot, and the fatal clause is left out when there is no fatal text.
    /// </summary>
    private static string EmbossToolSvgRejectText(string role, string dropped, string fatal)
        => EmtF(role == "outer" ? "Design.EmbossTool.Import.Reject.noContentOuter" : "Design.EmbossTool.Import.Reject.noContentArt",
            dropped.Length > 0 ? dropped : EmtT("Design.EmbossTool.Import.Reject.noElements"),
            fatal.Length > 0 ? EmtF("Design.EmbossTool.Import.Reject.fatal", fatal) : "");
}
