/*
 * Keeps the emboss tool's panel responsive by resolving parameters quickly on the caller's thread
 * while the slow work runs in background tasks. EmbossToolResolveQuick validates the input, marks
 * the fields that should be visible, and reports issues from a settled model. EmbossToolResultFor
 * and EmbossToolFixesFor each build a string key from the inputs and the device. They return a
 * cached answer at once, or start a background task and report it as pending. The tasks store
 * their results only while the panel, key and project owner they captured still match, then
 * refresh the panel. Each kind of work keeps its own in-flight key, cancellation source and
 * settled result in the fields below.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using Brinelor.Desktop.App.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// When not null, EmbossToolShowChanged copies the current values of the show keys into
        /// this dictionary.
        /// </summary>
        private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? _emtPriorInput;
        /// <summary>
        /// Key of the evaluation running now; it is cleared when that evaluation finishes or fails,
        /// so an equal key does not start a second run.
        /// </summary>
        private string? _emtEvalKey;
        /// <summary>
        /// Latest finished model, returned alongside Pending while a newer evaluation is running.
        /// </summary>
        private EmbossToolEvaluation? _emtLastModel;
        // The repairable issues of the model shown, found off the UI thread.
        private (string Key, System.Collections.Generic.IReadOnlyList<EmbossToolFix> Fixes)? _emtFixes;
        /// <summary>
        /// Key of the fix search started last; a finishing search whose key differs is discarded.
        /// </summary>
        private string? _emtFixKey;

        /// <summary>
        /// Every field starts inactive with its definition's limits, and the display-text map is
        /// always empty. A missing parameter, or an allowlist, unknown or type issue, returns the
        /// validator's issues without activating anything. A finite issue does the same unless its
        /// parameter is one of the number keys.
        /// </summary>
        private TorviNia.Core.Templates.TemplateParameterResolution EmbossToolResolveQuick(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            // The ordinal copy lets FillMissingSources add entries without changing the caller's
            // dictionary.
            var input = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            EmbossToolTemplateDefinition.FillMissingSources(input);
            var definition = EmbossToolTemplateDefinition.Definition;
            var resolved = definition.Parameters.ToDictionary(
                p => p.Id,
                p => new TorviNia.Core.Templates.TemplateResolvedField(false, p.Minimum, p.Maximum), StringComparer.Ordinal);
            var validation = TorviNia.Core.Templates.TemplateParameterValidator.Validate(definition, input);
            var texts = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
            if (definition.Parameters.Any(p => !input.ContainsKey(p.Id))
                || validation.Issues.Any(i => i.Code is "allowlist" or "unknown" or "type"
                    || (i.Code == "finite" && !EmbossToolTemplateDefinition.NumberKeys.Contains(i.ParameterId))))
                return new TorviNia.Core.Templates.TemplateParameterResolution(input, resolved, validation.Issues.ToArray(), texts);

            foreach (var key in EmbossToolVisibleKeys(input))
            {
                // Keys not in the definition are skipped, and the with expression keeps the
                // field's minimum and maximum.
                if (resolved.TryGetValue(key, out var field)) resolved[key] = field with { IsActive = true };
            }
            var settled = EmbossToolCurrentModel(input);
            // Until a model has settled, no issues are reported for these inputs.
            if (settled is null)
                return new TorviNia.Core.Templates.TemplateParameterResolution(input, resolved, System.Array.Empty<TorviNia.Core.Templates.TemplateValidationIssue>(), texts);
            return new TorviNia.Core.Templates.TemplateParameterResolution(
                input, resolved,
                EmbossToolValidation(settled).ToArray(),
                texts);
        }

        /// <summary>
        /// Yields lazily the keys whose fields are shown, and the output depends on the roller
        /// switch, the art and reference switches, and which text lines are enabled.
        /// </summary>
        private static IEnumerable<string> EmbossToolVisibleKeys(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            var roller = EmbossToolParameterResolver.IsRoller(values);
            foreach (var key in EmbossToolParameterResolver.ActiveKeys(values))
            {
                yield return key;
                // An optional key is followed by its set id, so both fields are shown together.
                if (EmbossToolTemplateDefinition.IsOptional(key)) yield return EmbossToolTemplateDefinition.SetId(key);
            }
            yield return "style";
            yield return "k.a";
            yield return "k.pol";
            yield return "i.on";
            // Roller layouts show these fields in place of the source, the ar switch and its clip
            // setting.
            if (roller)
            {
                yield return "r.R0";
                yield return "r.B";
                yield return "r.band";
                yield return "r.mw";
                yield return "cy.on";
                yield return "hw.dir";
            }
            else
            {
                yield return "o.src";
                yield return "ar.on";
                if (EmbossToolParameterResolver.ArOn(values)) yield return "ar.clip";
            }
            if (EmbossToolParameterResolver.ArtOn(values)) yield return "i.src";
            foreach (var n in EmbossToolTemplateDefinition.TextLines)
            {
                yield return EmbossToolTemplateDefinition.LineKey(n, "on");
                if (EmbossToolParameterResolver.LineEnabled(values, n))
                {
                    yield return EmbossToolTemplateDefinition.LineKey(n, "s");
                    yield return EmbossToolTemplateDefinition.LineKey(n, "f");
                    yield return EmbossToolTemplateDefinition.LineKey(n, "al");
                }
            }
            foreach (var key in EmbossToolTemplateDefinition.SourcedReferenceKeys)
            {
                // The hw reference is offered only for rollers.
                if (key == "hw" && !roller) continue;
                yield return key + ".use";
                if (EmbossToolParameterResolver.RefOn(values, key))
                {
                    yield return key + ".show";
                    yield return key + ".src";
                }
            }
            if (roller) yield return "mv.rkm";
            yield return "tr.use";
            yield return "tr.keep";
            if (roller)
            {
                yield return "out.rp";
                yield return "out.yp";
            }
            else
            {
                yield return "out.pose";
            }
            foreach (var kind in EmbossToolTemplateDefinition.EvidenceKinds)
            {
                // For the pr kind, the material key comes before its record text keys, which are
                // picked by the ordinal prefix "pr.".
                if (kind == "pr") yield return "pr.mat";
                foreach (var key in EmbossToolTemplateDefinition.RecordTextKeys.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal)))
                    yield return key;
            }
        }

        /// <summary>
        /// A hit in the evaluator's cache is stored and returned as not pending. Otherwise a
        /// background run starts and the last model comes back with Pending set. A repeat call with
        /// the key already running starts nothing new, so edits that keep the key cause no
        /// restarts.
        /// </summary>
        private (EmbossToolEvaluation? Model, bool Pending) EmbossToolResultFor(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            var device = EmbossToolCurrentDevice();
            var inputs = EmbossToolInputsCached(values);
            if (inputs is not null)
            {
                var cached = EmbossToolEvaluator.TryCached(inputs, device);
                if (cached is not null)
                {
                    _emtLastModel = cached;
                    return (cached, false);
                }
            }

            // Without cached inputs the key is built from the raw values plus a text marker and
            // the device key, so it can still be compared between calls.
            var key = inputs is null
                ? EmbossToolParameterResolver.InputKey(values) + "|text|" + device.Key
                : EmbossToolEvaluator.CacheKey(inputs, device);
            if (key != _emtEvalKey && _emtPanel is { } vm)
            {
                // The previous run is cancelled before its source is replaced, so only the newest
                // key can deliver a model.
                _emtEvalCancel?.Cancel();
                var cancel = _emtEvalCancel = new CancellationTokenSource();
                _emtEvalKey = key;
                // The worker gets its own copy of the entries instead of the caller's dictionary.
                var work = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _emtEvaluation = EvaluateEmbossToolInBackgroundAsync(vm, work, key, device, cancel.Token);
            }
            return (_emtLastModel, true);
        }

        private async Task EvaluateEmbossToolInBackgroundAsync(
            TemplateSettingsViewModel vm,
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            string key, EmbossToolDevice device, CancellationToken token)
        {
            // The owner is captured before any await so a project change during the run can be
            // detected.
            var owner = CadProjectOwner;
            try
            {
                var text = await EmbossToolTextAsync(values, token);
                var model = await EmbossToolEvaluator.EvaluateAsync(EmbossToolInputsFor(values, text), device, token);
                // The result is dropped if this run was cancelled, the panel was replaced, or a
                // newer key has started.
                if (token.IsCancellationRequested
                    || !ReferenceEquals(vm, _emtPanel)
                    || _emtEvalKey != key) return;
                // After a project change the model is not kept, but the key is cleared and the
                // resolution refreshed so the next pass can evaluate again.
                if (CadProjectOwner != owner)
                {
                    _emtEvalKey = null;
                    vm.RefreshResolution();
                    return;
                }
                _emtLastModel = model;
                _emtEvalKey = null;
                vm.RefreshResolution();
                RefreshEmbossToolPanel();
                RefreshViewportDimensions();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // Only a failure of the current run on the current panel is reported.
                if (!ReferenceEquals(vm, _emtPanel) || _emtEvalKey != key) return;
                // The key is dropped so the next pass may evaluate again.
                _emtEvalKey = null;
                vm.SetFailureStatus(ex, false);
            }
        }

        /// <summary>
        /// Offers nothing and does no work when no issue of the model allows a fix. A settled
        /// result for the same key is returned at once; otherwise a search is started if needed and
        /// an empty list is returned as pending.
        /// </summary>
        private (IReadOnlyList<EmbossToolFix> Fixes, bool Pending) EmbossToolFixesFor(
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            EmbossToolEvaluation model)
        {
            if (!model.Issues.Any(EmbossToolFixes.Offers))
            {
                return (System.Array.Empty<EmbossToolFix>(), false);
            }
            var device = EmbossToolCurrentDevice();
            var key = EmbossToolInputsCached(values) is { } cachedInputs
                ? EmbossToolEvaluator.CacheKey(cachedInputs, device)
                : EmbossToolParameterResolver.InputKey(values) + "|" + device.Key;
            if (_emtFixes is { } settled && settled.Key == key) return (settled.Fixes, false);
            // A null cancellation source means no search is in flight, because a completed search
            // clears it. An unchanged key with a search running does not restart it.
            if (_emtPanel is { } vm && (_emtFixCancel is null || _emtFixKey != key))
            {
                _emtFixCancel?.Cancel();
                var cancel = _emtFixCancel = new CancellationTokenSource();
                _emtFixKey = key;
                var work = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                _emtFixTask = FindEmbossToolFixesAsync(vm, work, model, key, device, cancel.Token);
            }
            return (System.Array.Empty<EmbossToolFix>(), true);
        }

        private async Task FindEmbossToolFixesAsync(
            TemplateSettingsViewModel vm,
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
            EmbossToolEvaluation model, string key, EmbossToolDevice device, CancellationToken token)
        {
            var owner = CadProjectOwner;
            try
            {
                var text = await EmbossToolTextAsync(values, token);
                var inputs = EmbossToolInputsFor(values, text);
                var fixes = await Task.Run(() =>
                {
                    var found = new List<EmbossToolFix>();
                    foreach (var issue in model.Issues.Where(EmbossToolFixes.Offers))
                    {
                        // Issues stop being read once four fixes are found, but one issue may add
                        // several, so the list can pass four. Three found plus three new ones
                        // gives six, and Take(4) keeps the first four.
                        if (found.Count >= 4) break;
                        foreach (var fix in EmbossToolFixes.For(inputs, issue, device, token))
                        {
                            // A fix whose action text matches one already found is skipped, so
                            // each action appears once.
                            if (!found.Any(x => EmbossToolFixAction(x) == EmbossToolFixAction(fix))) found.Add(fix);
                        }
                    }
                    var result = new List<EmbossToolFix>();
                    result.AddRange(found.Take(4));
                    return (IReadOnlyList<EmbossToolFix>)result;
                }, token);
                if (token.IsCancellationRequested || !ReferenceEquals(vm, _emtPanel) || _emtFixKey != key) return;
                // After a project change nothing is stored; the search state is cleared so a later
                // pass can search again.
                if (CadProjectOwner != owner)
                {
                    _emtFixCancel = null;
                    _emtFixKey = null;
                    RefreshEmbossToolPanel();
                    return;
                }
                _emtFixes = (key, fixes);
                _emtFixCancel = null;
                RefreshEmbossToolPanel();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
            {
                // A failed search is stored as an empty result for this key, so the panel stops
                // reporting a running search and no retry loop starts.
                if (!ReferenceEquals(vm, _emtPanel) || _emtFixKey != key) return;
                _emtFixes = (key, System.Array.Empty<EmbossToolFix>());
                _emtFixCancel = null;
                RefreshEmbossToolPanel();
            }
        }

        /// <summary>
        /// Uses the mesh-failed text when it resolves to a non-empty string, else the generic
        /// invalid-state text.
        /// </summary>
        private static string EmbossToolFailureKey
            => TemplateUiText.Resolve("Design.EmbossTool.Host.MeshFailed", "") is { Length: > 0 }
                ? "Design.EmbossTool.Host.MeshFailed"
                : "Error.Detail.InvalidState";

        private static void EmtStatus(
            TemplateSettingsViewModel vm, string key, params object[] arguments)
        {
            // The arguments are copied because the status text is built later by the delegate,
            // possibly more than once.
            var frozen = arguments.ToArray();
            vm.SetLocalizedStatus(() => EmtF(key, frozen));
        }

        /// <summary>
        /// Lists the retired roles, then the added ones, each joined with the localized separator,
        /// then one line per plan line. Row ids are the prefix plus "Retired", "Added" or the
        /// line's index.
        /// </summary>
        private IReadOnlyList<DeskPlateLine> EmbossToolPlanDetails(
            TorviNia.Core.Templates.EmbossToolSwitchPlan plan, string idPrefix)
        {
            string Names(IEnumerable<string> roles)
                => string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"),
                    roles.Select(EmbossToolRoleName));
            var lines = new List<DeskPlateLine>();
            if (plan.Retired.Count > 0 || plan.Added.Count > 0)
            {
                if (plan.Retired.Count > 0)
                    lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Switch.Retired"),
                        EmtF("Design.EmbossTool.Switch.RetiredValue", Names(plan.Retired)), idPrefix + "Retired"));
                if (plan.Added.Count > 0)
                    lines.Add(new DeskPlateLine(EmtT("Design.EmbossTool.Switch.Added"),
                        EmtF("Design.EmbossTool.Switch.AddedValue", Names(plan.Added)), idPrefix + "Added"));
            }
            lines.AddRange(plan.Lines.Select((line, i) => new DeskPlateLine(
                EmtT("Design.EmbossTool.Switch.Line"), EmbossToolArgumentText(line), idPrefix + i)));
            return lines;
        }

        /// <summary>
        /// Quietly ignores the request unless a panel and edit exist, the panel has an mv.proc
        /// field, the values describe a roller, and the process is install, spin or roll and
        /// differs from the one selected.
        /// </summary>
        internal void ChangeEmbossToolProcess(string process)
        {
            if (_emtPanel is not { } vm || _emtEdit is null
                || !vm.Fields.TryGetValue("mv.proc", out var field)
                || !EmbossToolParameterResolver.IsRoller(EmbossToolValues())
                || process is not ("install" or "spin" or "roll")
                || field.Parameter.SelectedOption == process)
            {
                return;
            }

            field.Parameter.SelectedOption = process;
        }

        private void EmbossToolShowChanged()
        {
            // Keeping the prior input's show values in step means a later comparison with it does
            // not count a show toggle as a change.
            if (_emtPriorInput is not null)
            {
                var current = EmbossToolValues();
                foreach (var key in EmbossToolTemplateDefinition.ShowKeys)
                    if (current.TryGetValue(key, out var value)) _emtPriorInput[key] = value;
            }
            // After the show keys change, the observation, viewport dimensions, preview and panel
            // are refreshed in that order.
            RefreshEmbossToolObservation();
            RefreshViewportDimensions();
            SchedulePreviewRefresh(true);
            RefreshEmbossToolPanel();
        }
    }
}
