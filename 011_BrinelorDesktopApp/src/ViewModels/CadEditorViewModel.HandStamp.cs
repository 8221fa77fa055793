/*
 * Drives hand-stamp template edits from the editor panel: switching the preset, the library
 * graphic or the library outer shape, and linking, relinking or unlinking evidence records. The
 * three switch methods follow one sequence: validate the key, stop at the first pending input,
 * pass the 2D gate, build a plan on a background thread, ask for confirmation, then apply only if
 * nothing changed meanwhile. _hstEdit and _hstPanel are captured at entry and compared by
 * reference after every await, so a session or panel replaced during a wait is left untouched.
 * Every applied change sets _hstNote and reports the pre-change values to HandStampStepChanged.
 */
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel
    {
        /// <summary>
        /// Holds a text factory rather than a string, so the note is looked up from CadTexts when
        /// the delegate is invoked, not when the change is applied.
        /// </summary>
        private Func<string>? _hstNote;

        public async System.Threading.Tasks.Task ChangeHandStampPresetAsync(string presetId)
        {
            // Returns silently when no edit session or panel is attached, or when presetId is not
            // one of the defined preset ids.
            if (_hstEdit is not { } edit || _hstPanel is not { } vm ||
                !HandStampTemplateDefinition.PresetIds.Contains(presetId)) return;
            // A draft error or deferred draft blocks the switch; its key goes to HandStampLocate
            // and nothing else happens.
            var inputMin = HandStampPendingInput(edit);
            if (inputMin is not null)
            {
                HandStampLocate(inputMin);
                return;
            }
            // After the gate await the session may have been replaced, so the captured edit must
            // still be the current one.
            if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Preset"]) ||
                !ReferenceEquals(edit, _hstEdit)) return;
            // This snapshot serves three checks: the no-op test, the staleness test after the
            // dialog, and the step record.
            var before = HandStampValues();
            // The resolver may call HandStampSwitchEvaluate while planning, so the work runs on
            // the thread pool rather than the UI thread.
            var plan = await System.Threading.Tasks.Task.Run(
                () => HandStampParameterResolver.PresetSwitch(before, presetId, IsHandStampImportPending,
                    HandStamp2DIsOpen, HandStampSwitchEvaluate));
            if (!ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            // Values are compared in canonical form; equal forms mean the preset would change
            // nothing, so only a status is shown.
            if (HandStampParameterResolver.Canonical(plan.Draft) == HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Same"]);
                return;
            }
            var body = CadTexts.Format("Design.HandStamp.Preset.Body", _hstName);
            // Each plan line becomes a DeskPlateLine keyed by its index, such as
            // "Design.HandStamp.Preset.Line.0" and ".1"; any answer other than "confirm" cancels.
            if (await AskHandStampAsync(HandStampArgumentText(plan.Title), body, "confirm",
                CadTexts.Format("Design.HandStamp.Preset.Confirm", HandStampPresetName(presetId)), Array.Empty<(string, string, string)>(),
                [.. plan.Lines.Select((l, i) => new DeskPlateLine(CadTexts["Design.HandStamp.Preset.Line"], HandStampArgumentText(l), "Design.HandStamp.Preset.Line." + i))]) != "confirm" ||
                !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            // The user may have edited values while the dialog was open; applying a plan built
            // from the old snapshot would overwrite those edits, so a stale status is shown
            // instead.
            if (HandStampPendingInput(edit) is not null ||
                HandStampParameterResolver.Canonical(HandStampValues()) != HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Stale"]);
                return;
            }
            // The preset switch always invalidates the pending import before the new values are
            // written.
            InvalidateHandStampImport();
            SetHandStampValues(plan.Draft);
            vm.RefreshResolution();
            _hstNote = () => CadTexts.Format("Design.HandStamp.Host.PresetChanged", HandStampPresetName(presetId));
            HandStampStepChanged("preset", before);
        }

        public async System.Threading.Tasks.Task ChangeHandStampGraphicAsync(string graphicKey)
        {
            if (_hstEdit is not { } edit || _hstPanel is not { } vm ||
                HandStampTemplateDefinition.Graphic(graphicKey) is null) return;
            var inputArt = HandStampPendingInput(edit);
            if (inputArt is not null)
            {
                HandStampLocate(inputArt);
                return;
            }
            if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Graphic"]) ||
                !ReferenceEquals(edit, _hstEdit)) return;
            var before = HandStampValues();
            // The plan is computed as if library art were selected and enabled; an ordinal copy is
            // used so the snapshot in before stays unchanged for the later comparisons.
            var artBasis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
            {
                ["i.src"] = new TemplateEnumValue("lib"),
                ["i.on"] = new TemplateBooleanValue(true),
            };
            var adopter = HandStampGraphicAdopters.Adopter(null);
            var plan = await System.Threading.Tasks.Task.Run(
                () => HandStampParameterResolver.DimensionSwitch(artBasis, "i.lib", graphicKey, HandStampSwitchEvaluate, adopter));
            if (!ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            if (HandStampParameterResolver.Canonical(plan.Draft) == HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Graphic.Same"]);
                return;
            }
            // Implicit source and enable switches are prepended as extra dialog lines. Each uses
            // DimensionSwitch without an evaluator, only for its title. Because both insert at
            // index 0, when art is off and the source is not "lib" the order becomes: i.on title,
            // i.src title, then the plan lines.
            var lift = new List<string>(plan.Lines);
            if (HandStampParameterResolver.ArtSource(before) != "lib")
                lift.Insert(0, HandStampParameterResolver.DimensionSwitch(before, "i.src", "lib", null).Title);
            if (!HandStampParameterResolver.ArtOn(before))
                lift.Insert(0, HandStampParameterResolver.DimensionSwitch(before, "i.on", "true", null).Title);
            var body = CadTexts.Format("Design.HandStamp.Graphic.Body", _hstName);
            if (await AskHandStampAsync(HandStampArgumentText(plan.Title), body, "confirm",
                CadTexts.Format("Design.HandStamp.Graphic.Confirm", HandStampGraphicName(graphicKey)), Array.Empty<(string, string, string)>(),
                [.. lift.Select((l, i) => new DeskPlateLine(CadTexts["Design.HandStamp.Switch.Line"], HandStampArgumentText(l), "Design.HandStamp.Graphic.Line." + i))]) != "confirm" ||
                !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            // The graphic and shape switches reuse the preset's stale message key.
            if (HandStampPendingInput(edit) is not null ||
                HandStampParameterResolver.Canonical(HandStampValues()) != HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Stale"]);
                return;
            }
            // A graphic change always invalidates the import, unlike the shape switch below.
            InvalidateHandStampImport();
            SetHandStampValues(plan.Draft);
            vm.RefreshResolution();
            _hstNote = () => CadTexts.Format("Design.HandStamp.Host.GraphicChanged", HandStampGraphicName(graphicKey));
            HandStampStepChanged("graphic", before);
        }

        public async System.Threading.Tasks.Task ChangeHandStampShapeAsync(string shapeKey)
        {
            if (_hstEdit is not { } edit || _hstPanel is not { } vm ||
                HandStampTemplateDefinition.ParamShape(shapeKey) is null) return;
            var inputOuter = HandStampPendingInput(edit);
            if (inputOuter is not null)
            {
                HandStampLocate(inputOuter);
                return;
            }
            if (!await PassHandStamp2DGateAsync(CadTexts["Design.HandStamp.Target.Shape"]) ||
                !ReferenceEquals(edit, _hstEdit)) return;
            var before = HandStampValues();
            // Only the outer source is forced to "lib"; unlike the graphic switch there is no
            // enable flag, so at most one implicit line is prepended.
            var outerBasis = new Dictionary<string, TemplateParameterValue>(before, StringComparer.Ordinal)
            {
                ["o.src"] = new TemplateEnumValue("lib"),
            };
            var plan = await System.Threading.Tasks.Task.Run(
                () => HandStampParameterResolver.DimensionSwitch(outerBasis, "o.lib", shapeKey, HandStampSwitchEvaluate));
            if (!ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            if (HandStampParameterResolver.Canonical(plan.Draft) == HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Shape.Same"]);
                return;
            }
            var lift = new List<string>(plan.Lines);
            if (HandStampParameterResolver.OuterSource(before) != "lib")
                lift.Insert(0, HandStampParameterResolver.DimensionSwitch(before, "o.src", "lib", null).Title);
            var body = CadTexts.Format("Design.HandStamp.Shape.Body", _hstName);
            if (await AskHandStampAsync(HandStampArgumentText(plan.Title), body, "confirm",
                CadTexts.Format("Design.HandStamp.Shape.Confirm", HandStampShapeName(shapeKey)), Array.Empty<(string, string, string)>(),
                [.. lift.Select((l, i) => new DeskPlateLine(CadTexts["Design.HandStamp.Switch.Line"], HandStampArgumentText(l), "Design.HandStamp.Shape.Line." + i))]) != "confirm" ||
                !ReferenceEquals(edit, _hstEdit) || !ReferenceEquals(vm, _hstPanel)) return;
            if (HandStampPendingInput(edit) is not null ||
                HandStampParameterResolver.Canonical(HandStampValues()) != HandStampParameterResolver.Canonical(before))
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Preset.Stale"]);
                return;
            }
            // The import is invalidated only when the outer source was not already "lib"; moving
            // between library shapes keeps it.
            if (HandStampParameterResolver.OuterSource(before) != "lib")
                InvalidateHandStampImport();
            SetHandStampValues(plan.Draft);
            vm.RefreshResolution();
            _hstNote = () => CadTexts.Format("Design.HandStamp.Host.ShapeChanged", HandStampShapeName(shapeKey));
            HandStampStepChanged("shape", before);
        }

        /// <summary>
        /// Evaluation callback handed to the resolver, run on the background thread of the calling
        /// switch. InvalidOperationException and ArgumentException become an evaluation with a null
        /// first argument and no messages; any other exception propagates.
        /// </summary>
        private HandStampSwitchEvaluation HandStampSwitchEvaluate(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            try
            {
                return HandStampEvaluator.SwitchEvaluation(HandStampInputsSync(values), HandStampCurrentDevice());
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                return new HandStampSwitchEvaluation(null, Array.Empty<string>());
            }
        }

        /// <summary>
        /// Awaits HandStampTextAsync for both the prior values and the values with key switched,
        /// then plans on the thread pool. The new value's type follows the current one: for a
        /// boolean key only the exact string "true" gives true, so "false" or "yes" both give
        /// false. A key missing from prior makes the indexer throw.
        /// </summary>
        private async System.Threading.Tasks.Task<HandStampSwitchPlan> HandStampSwitchPlanAsync(
            Dictionary<string, TemplateParameterValue> prior, string key, string to)
        {
            await HandStampTextAsync(prior);
            var switched = HandStampParameterResolver.Apply(prior, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                { [key] = prior[key] is TemplateBooleanValue ? new TemplateBooleanValue(to == "true") : new TemplateEnumValue(to) });
            await HandStampTextAsync(switched);
            return await System.Threading.Tasks.Task.Run(() => HandStampParameterResolver.DimensionSwitch(prior, key, to, HandStampSwitchEvaluate));
        }

        /// <summary>
        /// Builds "inst=" plus the first 8 hex digits of the instance id, then for each item id in
        /// ordinal key order ";key=8 hex digits;keyfp=role fingerprint", then ";at=" and the UTC
        /// time in invariant culture. With no session the id part is empty, since null concatenates
        /// as nothing; _hstItemIds is assumed non-null.
        /// </summary>
        private string HandStampLinkInfo() =>
            "inst=" + _hstEdit?.InstanceId.ToString("N")[..8] +
            string.Concat(_hstItemIds!.OrderBy(static p => p.Key, StringComparer.Ordinal)
                .Select(p => $";{p.Key}={p.Value.ToString("N")[..8]}" +
                             $";{p.Key}fp={HandStampRoleFingerprint(p.Key)}")) +
            ";at=" + DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        private string? HandStampPendingInput(TemplateEditSession<CadPartSetTemplateInstance> edit)
        {
            // Draft errors take priority over deferred drafts; null means neither has an entry.
            // Which key is "first" follows the dictionaries' enumeration order.
            return edit.DraftErrors.Keys.FirstOrDefault() ?? _hstDeferredDrafts.Keys.FirstOrDefault();
        }

        /// <summary>
        /// Null unless a committed instance exists and needs migration; then either fingerprint is
        /// null when that output is missing.
        /// </summary>
        private (string? Body, string? Handle)? HandStampOfficialGeometry()
        {
            var committed = _hstEdit?.Committed;
            if (committed is null || !HandStampNeedsMigration(HandStampIdentityOf(committed)))
                return null;
            return (committed.Output("body")?.GeometryFingerprint, committed.Output("handle")?.GeometryFingerprint);
        }

        /// <summary>
        /// Null when inputs cannot be built from the cache; otherwise the evaluator's cached
        /// result, which may itself be null.
        /// </summary>
        private HandStampEvaluation? HandStampCurrentModel(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            var inputs = HandStampInputsCached(values);
            if (inputs is null)
                return null;
            return HandStampEvaluator.TryCached(inputs, HandStampCurrentDevice());
        }

        private static string HandStampCheckSummary(HandStampEvaluation model)
        {
            // The status line covers only the layers listed in CheckSummaryLayers.
            return model.Status.Line(HandStampParameterResolver.CheckSummaryLayers);
        }

        /// <summary>
        /// Links an evidence record of the given kind to the current model's facts. Only draft
        /// errors block it; deferred drafts are not checked here, unlike the switches. A missing
        /// model or a null result from RecordLink both produce the no-geometry status.
        /// </summary>
        public void LinkHandStampRecord(string kind)
        {
            if (_hstEdit is not { } edit || _hstPanel is not { } vm ||
                !HandStampTemplateDefinition.EvidenceKinds.Contains(kind)) return;
            if (edit.DraftErrors.Count > 0)
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Host.EvidenceDraft"]);
                return;
            }
            var before = HandStampValues();
            var official = HandStampOfficialGeometry();
            var model = HandStampCurrentModel(before);
            var linked = model is null
                ? null
                : HandStampParameterResolver.RecordLink(before, model.Facts, kind, HandStampLinkInfo(), null,
                    official?.Body, HandStampCheckSummary(model), official?.Handle);
            if (linked is null)
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Host.EvidenceNoGeometry"]);
                return;
            }
            SetHandStampValues(linked);
            vm.RefreshResolution();
            _hstNote = () => CadTexts["Design.HandStamp.Host.Linked"];
            HandStampStepChanged("evidence", before);
        }

        /// <summary>
        /// Mirrors the link path with RecordRelink; a null result means nothing could be relinked
        /// and gets its own status.
        /// </summary>
        public void RelinkHandStampRecord(string kind)
        {
            if (_hstEdit is not { } edit || _hstPanel is not { } vm ||
                !HandStampTemplateDefinition.EvidenceKinds.Contains(kind)) return;
            if (edit.DraftErrors.Count > 0)
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Host.EvidenceDraft"]);
                return;
            }
            var before = HandStampValues();
            var official = HandStampOfficialGeometry();
            var model = HandStampCurrentModel(before);
            var relinked = model is null
                ? null
                : HandStampParameterResolver.RecordRelink(before, model.Facts, kind, HandStampLinkInfo(), null,
                    official?.Body, HandStampCheckSummary(model), official?.Handle);
            if (relinked is null)
            {
                vm.SetLocalizedStatus(() => CadTexts["Design.HandStamp.Host.EvidenceRelinkNone"]);
                return;
            }
            SetHandStampValues(relinked);
            vm.RefreshResolution();
            _hstNote = () => CadTexts["Design.HandStamp.Host.Relinked"];
            HandStampStepChanged("evidence", before);
        }

        /// <summary>
        /// Clears an evidence record without any draft-error check.
        /// </summary>
        public void UnlinkHandStampRecord(string kind)
        {
            if (_hstEdit is null || _hstPanel is not { } vm ||
                !HandStampTemplateDefinition.EvidenceKinds.Contains(kind)) return;
            var before = HandStampValues();
            // The record's status is read from kind plus ".st"; when it is "none" or empty there
            // is nothing to unlink and the call returns without a status.
            if (ChoiceText(before, kind + ".st") is "none" or "") return;
            // The new values come from the kind alone; before is used only for the status check
            // above and the step record.
            SetHandStampValues(HandStampParameterResolver.RecordUnlink(kind));
            vm.RefreshResolution();
            _hstNote = () => CadTexts["Design.HandStamp.Host.Unlinked"];
            HandStampStepChanged("evidence", before);
        }
    }
}
