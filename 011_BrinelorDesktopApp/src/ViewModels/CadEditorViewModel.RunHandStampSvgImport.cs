/*
 * Imports a user SVG for one hand-stamp artwork role as a staged pipeline: read, digest, parse, an
 * optional unit prompt, an optional prompt to accept lossy content, then commit. A run object
 * holds the serial, draft generation and project captured at start, and `run.IsCurrent` is checked
 * after every await so that a superseded run abandons quietly instead of acting. Shared fields
 * `_hstImport` and `_hstAdopt` publish the active stage and any pending prompt, and
 * `RefreshHandStampImportState` is called after they change. Four exception types are caught and
 * reported only for the latest run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Reads, checks and parses a user SVG for the given artwork role, asks for a unit or
    /// for accepting lossy content where needed, and commits it while the import is still current.</summary>
    private async Task RunHandStampSvgImportAsync(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        TemplateSettingsViewModel vm,
        string name,
        string role,
        Func<Task<byte[]>> read)
    {
        var run = new HandStampSvgImportRun
        {
            Edit = edit,
            Owner = this,
            Vm = vm,
            Name = name,
            Role = role
        };
        // The pre-increment gives each run a serial above every earlier one, so a run started
        // later makes this one's serial differ from `_hstImportSerial`, which the catch block
        // compares.
        run.Serial = ++_hstImportSerial;
        run.Generation = _hstDraftGeneration;
        run.Project = _session.Document.ProjectId;
        run.CoreRole = HandStampSvgCoreRole(run.Role);
        // This marks the run as active in the "read" stage and clears any prompt or notes left by
        // a previous run before the state is refreshed.
        _hstImport = (run.Serial, run.Name, run.Role, "read");
        _hstAdopt = null;
        _hstImportNote = null;
        _hstWaitNote = null;
        RefreshHandStampImportState();

        try
        {
            await run.PauseAsync("read");
            var bytes = await read();
            // Another import may have started while awaiting. A stale run abandons rather than
            // rejects.
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            // The 2,000,000 limit is checked on the raw byte count before any decoding work. A
            // non-null result is the rejection to show.
            var budgetRejection = HandStampEarlyReject(bytes.Length, 2_000_000L, "svgBudget");
            if (budgetRejection is not null)
            {
                run.Reject(budgetRejection);
                return;
            }

            run.SetStage("digest");
            await run.PauseAsync("digest");
            // Decoding and parsing run through `Task.Run`. A null source means the bytes could not
            // be decoded.
            var source = await Task.Run(() => DecodeHandStampSvg(bytes));
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            if (source is null)
            {
                run.Reject(run.UnreadableSourceText);
                return;
            }
            // This content id is computed once from the decoded text and reused for the adoption
            // key, the adoption and the commit.
            var contentId = HandStampParameterResolver.SvgContentId(source);

            run.SetStage("parse");
            await run.PauseAsync("parse");
            // The outer length "o.L" is used only when it is finite and positive. For example,
            // NaN, 0 or -5 all fall back to 44.
            var outerLength = HandStampParameterResolver.N(HandStampValues(), "o.L");
            var options = new HandStampSvgRoleOptions(
                double.IsFinite(outerLength) && outerLength > 0d ? outerLength : 44d, null, null);
            var result = await Task.Run(() => HandStampParameterResolver.SvgForRole(source, run.CoreRole, options));
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }

            // When the file gives no usable unit, the user picks one and the source is parsed
            // again. `_hstAdopt` flags the open prompt with the next confirm serial and is cleared
            // once it closes.
            if (result.NeedsUnit)
            {
                run.SetStage("unit");
                await run.PauseAsync("unit");
                if (!run.IsCurrent())
                {
                    run.Abandon();
                    return;
                }
                _hstAdopt = (run.Serial, run.Name, _hstConfirmSerial + 1L);
                RefreshHandStampImportState();
                var unit = await AskHandStampSvgUnitAsync(run.Name);
                if (!run.IsCurrent())
                {
                    run.Abandon();
                    return;
                }
                _hstAdopt = null;
                // A null answer means the user dismissed the prompt, so the run is cancelled
                // rather than rejected.
                if (unit is null)
                {
                    run.Cancel();
                    return;
                }
                // "fit" scales the short side to `HandStampFitSide`. Any other answer is looked up
                // by name in `SvgUnitChoices`, and an unknown name makes `First` throw
                // `InvalidOperationException`, which the catch below handles.
                var chosen = unit != "fit"
                    ? options with
                    {
                        MillimetersPerUnit = HandStampParameterResolver.SvgUnitChoices
                            .First(choice => choice.Item1 == unit).Item2
                    }
                    : options with { FitShortSide = HandStampFitSide(HandStampValues()) };
                result = await Task.Run(() => HandStampParameterResolver.SvgForRole(source, run.CoreRole, chosen));
                if (!run.IsCurrent())
                {
                    run.Abandon();
                    return;
                }
            }

            // The rejection text joins the described dropped items and the fatal diagnostics, each
            // list using the localized clause separator.
            if (!result.Ok)
            {
                var droppedItems = HandStampParameterResolver.SvgDescribe(result.Read).Item2;
                var dropped = string.Join(CadTexts["Design.HandStamp.Arg.ClauseSeparator"],
                    droppedItems.Select(run.DroppedText));
                var fatal = string.Join(CadTexts["Design.HandStamp.Arg.ClauseSeparator"],
                    result.Read.Fatal.Select(diagnostic => HandStampArgumentText(diagnostic.Message)));
                run.Reject(() => HandStampSvgRejectedText(dropped, fatal));
                return;
            }

            var edges = HandStampSvgEdges(result);
            // Exactly 60000 edges still passes. 60001 is rejected.
            if (edges > 60000)
            {
                run.Reject(() => HandStampSvgTooComplexText(edges));
                return;
            }

            CookieCutterSvgAdoption? adoption = null;
            // Content that was lost in reading must be accepted explicitly. The key computed
            // before the prompt is compared with the adoption built after it, and any mismatch in
            // key or role cancels the run.
            if (result.Read.Loss.Count > 0)
            {
                run.SetStage("adopt");
                await run.PauseAsync("adopt");
                if (!run.IsCurrent())
                {
                    run.Abandon();
                    return;
                }
                _hstAdopt = (run.Serial, run.Name, _hstConfirmSerial + 1L);
                RefreshHandStampImportState();
                var adoptKey = HandStampParameterResolver.SvgAdoptKey(contentId, result.Read, run.CoreRole, 1);
                var adopted = await AskHandStampSvgAdoptAsync(run.Name, run.Role, result);
                if (!run.IsCurrent())
                {
                    run.Abandon();
                    return;
                }
                _hstAdopt = null;
                if (!adopted)
                {
                    run.Cancel();
                    return;
                }
                adoption = HandStampParameterResolver.SvgAdoption(contentId, result.Read, run.CoreRole, DateTimeOffset.UtcNow);
                if (adoption.Key != adoptKey || adoption.Role != run.CoreRole)
                {
                    run.Cancel();
                    return;
                }
            }

            run.SetStage("commit");
            await run.PauseAsync("commit");
            if (!run.IsCurrent())
            {
                run.Abandon();
                return;
            }
            // `IsCurrent` and `Abandon` are passed as delegates so the commit can check whether
            // the run is still current during its own awaits.
            await CommitHandStampSvgImportAsync(
                run.Name, run.Role, source, contentId, result, adoption, run.IsCurrent, run.Abandon);
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                              or InvalidDataException
                                              or ArgumentException
                                              or IOException)
        {
            // Failure status is shown only while this run is still the latest and the edit session
            // is unchanged. Otherwise the exception ends the run with no visible effect.
            if (run.Serial == _hstImportSerial && ReferenceEquals(run.Edit, _hstEdit))
            {
                _hstImport = null;
                _hstAdopt = null;
                run.Vm.SetFailureStatus(exception, false);
                RefreshHandStampImportState();
            }
        }
    }
}
