/*
 * Builds cached cross-section meshes for photo plaque outputs and runs the picture frame creation
 * surface, which keeps a panel of fields in step with a template edit session. Field edits flow
 * from panel events through a guard flag into an async handler that reports expected failures on
 * the panel. The `_pfrUpdating` flag stops programmatic writes into the panel from re-entering
 * that handler. Step tracking uses `_pfrPriorInput` plus the queued steps to work out what each
 * click changed. Restoring a field, or asking for confirmation, goes through the same shared edit,
 * panel and dialog state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Tasks = System.Threading.Tasks;


namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// The source is chosen in order: the diagnostic draft if it holds this output role, then
        /// the saved model, else nothing. Each source brings its own fingerprint, and that
        /// fingerprint seeds the cache key.
        /// </summary>
        private CadMeshData? PhotoPlaqueSectionMesh(
            CadPartSetTemplateInstance instance,
            CadPartSetTemplateOutput output,
            (TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueResult PhotoPlaque,
             IReadOnlyDictionary<string, CadMeshData> Outputs,
             IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
        {
            TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueResult? value;
            CadMeshData mesh;
            string fingerprint;
            if (diagnostic is { } side
                && side.Outputs.TryGetValue(output.Role, out var draftMesh))
            {
                value = side.PhotoPlaque;
                mesh = draftMesh;
                // The draft mesh is hashed on every call, and the "draft:" prefix marks keys that
                // come from draft geometry.
                fingerprint = "draft:" + CadTemplateInstance.Hash(draftMesh);
            }
            else if (PhotoPlaqueSavedModel(instance) is { } saved)
            {
                value = saved;
                mesh = output.Mesh;
                fingerprint = output.MeshFingerprint;
            }
            else
            {
                // With neither a draft nor a saved model, the plaque is warmed and no section is
                // returned for now.
                WarmPhotoPlaque(instance);
                return null;
            }
            // Undrawable plaques, or ones with no section planes, stop here, before a current
            // plane is looked up.
            if (!value.Drawable
                || TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueGenerator.SectionPlanes(value).Count == 0)
                return null;
            var plane = PhotoPlaqueCurrentPlane(value, _plqSection);
            // The "R" format and the invariant culture make the key exact and independent of
            // locale. For example, a normal of (0,0,1) with D 12.5 appends "|role|id|0,0,1|12.5"
            // to the fingerprint, so planes differing only in a last digit still get separate
            // entries.
            var key = fingerprint
                + string.Create(
                    CultureInfo.InvariantCulture,
                    $"|{output.Role}|{plane.Id}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
            // A hit returns the cached mesh object itself, without building it again.
            if (_plqSectionCache.TryGetValue(key, out var cached))
                return cached;
            try
            {
                var section = _plqGenerator.BuildSection(value, plane, mesh);
                // Keep the cache small: clearing it at the ceiling only costs
                // rebuilding sections on their next use.
                if (_plqSectionCache.Count > 8) _plqSectionCache.Clear();
                // Count is checked before inserting, so 8 entries grow to 9, and at 9 the cache is
                // cleared and this key becomes its only entry. The cache therefore never holds
                // more than 9 sections.
                _plqSectionCache[key] = section;
                return section;
            }
            catch (Exception caught) when (caught is InvalidOperationException or InvalidDataException)
            {
                // A section that fails to build is no error: there is simply no
                // section mesh.
                return null;
            }
        }

        // --- Picture frame specification editing (the creation surface) ----------

        /// <summary>Whether a picture frame creation surface is open.</summary>
        public bool IsPictureFrameOpen => _pfrEdit is not null;

        /// <summary>Stable placement identity of the opened picture frame, or null.</summary>
        public Guid? PictureFrameInstanceId => _pfrEdit?.InstanceId;

        /// <summary>Semantic item ids of the opened picture frame.</summary>
        internal IReadOnlyDictionary<string, Guid> PictureFrameItemIds => _pfrItemIds;

        /// <summary>Picture frame generated semantic focus role. Empty without one.</summary>
        public string PictureFrameFocusRole => _pfrFocusRole;

        /// <summary>Starts creating a picture frame from a preset.</summary>
        public Tasks.Task StartPictureFrameAsync(string preset, CancellationToken token = default)
        {
            // Unknown preset ids fall back to the default preset.
            var known = TorviNia.Core.Templates.PictureFrameTemplateDefinition.PresetIds.Contains(preset);
            // Null instance and role mark a new frame built from the preset rather than an edit of
            // a saved one.
            return StartPictureFrameCoreAsync(
                TorviNia.Core.Templates.PictureFrameTemplateDefinition.CreatePreset(known ? preset : "F25-A"),
                null, null, token);
        }

        /// <summary>Edits an existing saved picture frame specification.</summary>
        public Tasks.Task EditPictureFrameAsync(
            CadPartSetTemplateInstance instance,
            string? role = null,
            CancellationToken token = default)
            => StartPictureFrameCoreAsync(null, instance, role, token);

        private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> PictureFrameValues()
        {
            // Every panel field is included, keyed ordinally and converted to its contract value;
            // `_pfrPanel` must already be set.
            return _pfrPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
        }

        private Dictionary<string, string> PictureFrameRawInputs()
        {
            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            // Without an open edit and panel, the result is empty. Otherwise only fields listed in
            // the draft errors that still hold raw draft text are kept.
            if (_pfrEdit is not { } edit || _pfrPanel is not { } panel) return raw;
            foreach (var id in edit.DraftErrors.Keys)
                if (panel.Fields.TryGetValue(id, out var field) && field.RawDraftText is { } text) raw[id] = text;
            return raw;
        }

        private void SetPictureFrameValues(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            // Raising `_pfrUpdating` makes the field-change and step-change handlers ignore the
            // writes made below.
            _pfrUpdating = true;
            try
            {
                foreach (var (id, value) in values)
                {
                    // Ids with no matching panel field are skipped silently.
                    if (!_pfrPanel!.Fields.TryGetValue(id, out var viewModel)) continue;
                    var p = viewModel.Parameter;
                    switch (value)
                    {
                        // Each case writes only when the value differs, so unchanged fields raise
                        // no change of their own. Integer values also go into `NumericValue`, and
                        // value types not listed here are ignored.
                        case TorviNia.Core.Templates.TemplateNumberValue v when p.NumericValue != v.Value: p.NumericValue = v.Value; break;
                        case TorviNia.Core.Templates.TemplateIntegerValue v when p.NumericValue != v.Value: p.NumericValue = v.Value; break;
                        case TorviNia.Core.Templates.TemplateTextValue v when p.TextValue != v.Value: p.TextValue = v.Value; break;
                        case TorviNia.Core.Templates.TemplateEnumValue v when p.SelectedOption != v.Value: p.SelectedOption = v.Value; break;
                        case TorviNia.Core.Templates.TemplateBooleanValue v when p.BooleanValue != v.Value: p.BooleanValue = v.Value; break;
                    }
                }
            }
            finally { _pfrUpdating = false; }
            // This runs after the flag is cleared, and only if the loop completed without
            // throwing.
            _pfrPanel!.RefreshResolution();
        }

        private void PictureFrameFieldChanged(object? sender, string field)
        {
            if (_pfrUpdating || _pfrEdit is null || _pfrPanel is null) return;
            // The task is discarded on purpose, because the handler reports its expected failures
            // on the panel.
            _ = HandlePictureFrameFieldChangedAsync(field);
        }

        private void PictureFrameStepChanged(
            string field,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        {
            if (_pfrUpdating || _pfrEdit is null || _pfrPanel is null) return;
            // The snapshot taken before the step click is passed on, so the handler can compare
            // against it.
            _ = HandlePictureFrameFieldChangedAsync(field, before);
        }

        private async Tasks.Task HandlePictureFrameFieldChangedAsync(
            string field,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? clickBefore = null)
        {
            // A failed edit is reported on the panel instead of escaping the handler.
            try { await HandlePictureFrameFieldCoreAsync(field, clickBefore); }
            catch (Exception caught) when (caught is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            { _pfrPanel?.SetFailureStatus(caught, false); }
        }

        /// <summary>Only the style switch asks for confirmation.</summary>
        private static bool PictureFrameSwitchMayConfirm(string field) => field == "use";

        /// <summary>Fields whose change is structural rather than an ordinary
        /// numeric step.</summary>
        internal static bool IsPictureFrameStructuralField(string field) => field switch
        {
            "use" or "o.frame" or "dk.use" or "k.same" or "cg.use" or "cg.src" or "hw.use" or "hw.src" or
            "ws.use" or "ws.src" or "s.rel" or "wall.use" or "suggest" or "evidence" or "pm.use" or "pm.src" or
            "sv.use" or "sv.src" or "d.foot" or "correction" => true,
            _ => false
        };

        /// <summary>
        /// These three fields may change many values at once, so their step compares every key.
        /// </summary>
        private static bool IsPictureFrameMultiField(string field) => field switch
        {
            "correction" or "evidence" or "suggest" => true,
            _ => false
        };

        /// <summary>The values before this click: the last applied input plus the
        /// results of any queued steps.</summary>
        private Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> PictureFrameInputBeforeClick(
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            // When no input has been applied yet, the current values serve as the baseline.
            var priorInput = _pfrPriorInput ?? values;
            // With nothing queued, the baseline dictionary itself is returned, not a copy.
            if (_pfrQueuedSteps.Count == 0) return priorInput;
            // The overlay goes into a copy so that `_pfrPriorInput` is left untouched. Later steps
            // overwrite earlier ones; for example, a prior width of 20 with queued results of 25
            // and then 30 gives 30.
            var before = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(priorInput, StringComparer.Ordinal);
            // Queued steps are not applied yet: their resulting values count as
            // the baseline.
            foreach (var (_, _, _, stepAfter) in _pfrQueuedSteps)
                foreach (var (id, value) in stepAfter)
                    before[id] = value;
            return before;
        }

        /// <summary>
        /// A null step queue counts as idle; only queued steps or a running queue task make it
        /// busy.
        /// </summary>
        private bool PictureFrameQueueBusy => _pfrQueuedSteps.Count > 0 || _pfrStepQueue is { IsCompleted: false };

        private bool PictureFrameStepPending(
            TorviNia.Core.Templates.TemplateEditSession<TorviNia.Core.Templates.CadPartSetTemplateInstance> edit,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
            => PictureFrameQueueBusy || (_pfrLastStepStructural && NeedsPictureFramePriorCommit(edit, before));

        private static (
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> Before,
            Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> After)
            PictureFrameStepChanges(
                string field,
                IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before,
                IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
        {
            var oldValues = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
            var newValues = new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue>(StringComparer.Ordinal);
            // Changes are tracked on the base id, so an optional field is grouped with its set
            // companion.
            var baseId = TorviNia.Core.Templates.PictureFrameTemplateDefinition.BaseOf(field);
            // Multi fields compare every value; an optional field carries its
            // companion set field along.
            var changedIds = IsPictureFrameMultiField(field)
                ? (IEnumerable<string>)values.Keys
                : TorviNia.Core.Templates.PictureFrameTemplateDefinition.IsOptional(baseId)
                    ? new[] { baseId, TorviNia.Core.Templates.PictureFrameTemplateDefinition.SetId(baseId) }
                    : new[] { field };
            // The clicked field is always recorded, even when its value is unchanged. Other ids
            // are recorded only when their value differs, and ids missing from either dictionary
            // are skipped.
            foreach (var id in changedIds)
                if (before.TryGetValue(id, out var oldValue) && values.TryGetValue(id, out var newValue) &&
                    (id == field || !Equals(oldValue, newValue)))
                {
                    oldValues[id] = oldValue;
                    newValues[id] = newValue;
                }
            return (oldValues, newValues);
        }

        private async Tasks.Task RestorePictureFrameFieldAsync(
            string field,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        {
            // Let the panel finish its current update first.
            await Tasks.Task.Yield();
            RestorePictureFrameField(field, before);
        }

        private void RestorePictureFrameField(
            string field,
            IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> before)
        {
            // Nothing happens without an open edit, a panel, and an old value for this field.
            if (_pfrEdit is not { } edit || _pfrPanel is null || !before.TryGetValue(field, out var old)) return;
            SetPictureFrameValues(new Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> { [field] = old });
            // The draft is resolved on the base id, since drafts are tracked per base field.
            edit.ResolveDraft(TorviNia.Core.Templates.PictureFrameTemplateDefinition.BaseOf(field));
            // The restored values become the new baseline for the next click.
            _pfrPriorInput = PictureFrameValues();
            if (edit.IsApplied)
            {
                var restored = PictureFrameValues();
                // When `RestoreCommittedIfUnchanged` returns true for an applied edit, only
                // eligibility and the panel are refreshed, and no build is scheduled.
                if (RestoreCommittedIfUnchanged(edit, restored, edit.Committed?.Parameters))
                {
                    UpdatePictureFrameEligibility();
                    RefreshPictureFramePanel();
                    return;
                }
            }
            // Any other restore needs a new build from the restored values.
            SchedulePictureFrameBuild();
        }

        private async Tasks.Task<string> AskPictureFrameAsync(
            string title,
            string body,
            string confirmKey,
            string confirmText,
            IEnumerable<(string Key, string Result, string Style)> options,
            IEnumerable<DeskPlateLine>? details = null,
            bool confirmEnabled = true,
            string? cancel = null)
        {
            // Each dialog gets a new serial, which is handed to `EndPictureFrameConfirm` once the
            // dialog ends.
            var serial = ++_pfrConfirmSerial;
            _pfrConfirming = true;
            // A pending delay is cancelled while the dialog is open.
            _pfrDelay?.Cancel();
            var task = DeskPlateDialog.AskAsync(title, body, confirmKey, confirmText, options, details, cancel, confirmEnabled);
            // The dialog task is stored so that other code can see the open confirmation.
            _pfrConfirmTask = task;
            // The finally block ends the confirmation even when the dialog throws or is cancelled.
            try { return await task; }
            finally { EndPictureFrameConfirm(serial); }
        }

    }
}
