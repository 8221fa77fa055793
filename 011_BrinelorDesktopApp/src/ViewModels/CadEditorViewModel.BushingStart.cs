/*
 * Supports two editing flows: variable-radius fillets on B-rep edges, and a bushing template
 * editing session. For fillets, PopulateBrepVariableFillet rebuilds the start-face and station
 * choice lists. The create, insert and remove commands all go through
 * ChangeBrepVariableFilletAsync. It replaces the _brepInput document with the operation result,
 * keeps its revision, bumps the generation and re-applies. For bushings, the start and edit entry
 * points all reach StartBushingCoreAsync. Values move between panel fields and template
 * dictionaries; keys the definition does not know stay in _bshExtras, and fit.deltaView is kept
 * aside in _bshStoredDeltaView. The _bshUpdating flag stops programmatic writes from re-entering
 * the field-change handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using TorviNia.AiClient;
using TorviNia.Importing;
using Brinelor.Desktop.Jobs;
using SkiaSharp;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Rendering;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;
using System.Threading;
using TorviNia.HostContracts;

namespace Brinelor.Desktop.App.ViewModels;
public sealed partial class CadEditorViewModel: ObservableObject
{
        /// <summary>
        /// Insertion needs fewer than 16 stations and a selected station from the current list that
        /// is not the last one; with three stations (0, 1, 2), stations 0 and 1 qualify and 2 does
        /// not.
        /// </summary>
        private bool CanInsertBrepVariableStation => CanApplyBrep &&
                                                     HasBrepVariableFillet &&
                                                     BrepVariableStations.Count < 16 &&
                                                     SelectedBrepVariableStation is { } selected &&
                                                     selected.Value >= 0 &&
                                                     BrepVariableStations.Contains(selected) &&
                                                     selected.Value < BrepVariableStations.Count - 1;

        /// <summary>
        /// Removal excludes both endpoints, so with three stations only index 1 can be removed. The
        /// Contains check rejects a selection that no longer belongs to the rebuilt list.
        /// </summary>
        private bool CanRemoveBrepVariableStation => CanApplyBrep &&
                                                     HasBrepVariableFillet &&
                                                     SelectedBrepVariableStation is { } selected &&
                                                     selected.Value > 0 &&
                                                     BrepVariableStations.Contains(selected) &&
                                                     selected.Value < BrepVariableStations.Count - 1;

        private void PopulateBrepVariableFillet()
        {
            // The flag stays raised for the whole rebuild and is cleared in finally even if
            // reading the fillet parameters throws.
            _brepPopulatingVariable = true;
            try
            {
                // Prior values are captured before clearing, because Clear and the null assignment
                // discard them; they are matched again by value below, falling back to the first
                // entry.
                var priorStart = SelectedBrepVariableStart?.Value;
                var priorStation = SelectedBrepVariableStation?.Value;
                BrepVariableStarts.Clear();
                SelectedBrepVariableStart = null;
                // Start faces are only offered when exactly one edge is selected; with none or
                // several, the list stays empty and the selection ends up null.
                var selected = HasCurrentBrepEdges
                    ? BrepEdges.Where(x => x.IsSelected).ToArray()
                    : [];
                if (selected.Length == 1)
                {
                    foreach (var face in selected[0].Edge.VariableFilletStartFaces)
                        BrepVariableStarts.Add(new NativeChoice<DesktopCadBrepFaceReference>(face, DescribeBrepRoundFace(face)));
                }
                SelectedBrepVariableStart = BrepVariableStarts.FirstOrDefault(x => x.Value == priorStart) ?? BrepVariableStarts.FirstOrDefault();

                BrepVariableStations.Clear();
                SelectedBrepVariableStation = null;
                if (SelectedVariableFillet is { } fillet)
                {
                    // The station count equals the length of the positions array, and labels are
                    // one-based, so index 0 is formatted as station 1.
                    var positions = fillet["parameters"]!["positions"]!.AsArray();
                    for (var i = 0; i < positions.Count; i++)
                        BrepVariableStations.Add(new NativeChoice<int>(i, CadTexts.Format("Brep.Variable.Station", i + 1)));
                }
                SelectedBrepVariableStation = BrepVariableStations.FirstOrDefault(x => x.Value == priorStation) ?? BrepVariableStations.FirstOrDefault();
            }
            finally
            {
                _brepPopulatingVariable = false;
            }
            // Runs after the flag is cleared, so the dependent properties and the four commands
            // re-query against the finished lists.
            NotifyBrepVariableFillet();
        }
        private void NotifyBrepVariableFillet()
        {
            OnPropertyChanged(nameof(HasBrepVariableFillet));
            OnPropertyChanged(nameof(BrepVariableStartSummary));
            OnPropertyChanged(nameof(CanEditBrepVariableStart));
            OnPropertyChanged(nameof(CanEditBrepVariableStations));
            CreateBrepVariableFilletCommand.NotifyCanExecuteChanged();
            ApplyBrepToolCommand.NotifyCanExecuteChanged();
            InsertBrepVariableStationCommand.NotifyCanExecuteChanged();
            RemoveBrepVariableStationCommand.NotifyCanExecuteChanged();
        }
        [RelayCommand(CanExecute = nameof(CanCreateBrepVariableFillet))]
        private Task CreateBrepVariableFilletAsync() => ChangeBrepVariableFilletAsync();
        [RelayCommand(CanExecute = nameof(CanInsertBrepVariableStation))]
        private Task InsertBrepVariableStationAsync() => ChangeBrepVariableFilletAsync(insert: true);
        [RelayCommand(CanExecute = nameof(CanRemoveBrepVariableStation))]
        private Task RemoveBrepVariableStationAsync() => ChangeBrepVariableFilletAsync(insert: false);
        /// <summary>
        /// A null insert means create, true means insert and false means remove; the matching guard
        /// is re-checked so direct calls obey the same conditions as the commands.
        /// </summary>
        private async Task ChangeBrepVariableFilletAsync(bool? insert = null)
        {
            if (_brepInput is null || !(insert is null ? CanCreateBrepVariableFillet : insert.Value ? CanInsertBrepVariableStation : CanRemoveBrepVariableStation)) return;
            try
            {
                // Create appends a fillet to the current source with stations at 0, .5 and 1 and
                // the current radii. Insert and remove work on the serialized _brepInput for the
                // selected node and station index.
                var operation = insert is null
                    ? DesktopCadBrepVariableFillet.Append(
                        CurrentBrepSource.SourceJson,
                        _brepSelection,
                        BrepEdges.Single(x => x.IsSelected).Edge.Key,
                        SelectedBrepVariableStart!.Value,
                        [0, .5, 1],
                        BrepVariableRadii,
                        true)
                    : DesktopCadBrepVariableFillet.ChangeStations(_brepInput.ToJsonString(BrepOptions), SelectedBrepNode!.Value, SelectedBrepVariableStation!.Value, insert.Value);
                var next = JsonNode.Parse(operation)!.AsObject();
                // The operation result does not keep the current revision, so it is copied from
                // the previous document before that document is replaced.
                next["revision"] = _brepInput["revision"]!.DeepClone();
                _brepInput = next;
                _brepInputGeneration++;
                ClearBrepEdges();
                // After a create the old node selection no longer matches the rebuilt node list,
                // so it is dropped; station edits keep it.
                if (insert is null) SelectedBrepNode = null;
                PopulateBrepNodes();
                await ApplyBrepAsync();
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
            {
                // Single throws InvalidOperationException unless exactly one edge is selected, and
                // that case also lands here as a status message. Other exception types are not
                // caught.
                BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(exception.Message));
            }
        }
        public bool IsBushingOpen => _bshEdit is not null;
        public Guid? BushingInstanceId => _bshEdit?.InstanceId;
        internal Guid BushingItemId => _bshItemId;
        internal IHoleShaftFitProfileSource? BushingFitSource => _bshFitSource;
        internal IReadOnlyList<HoleShaftFitProfile>? BushingFitProfiles => _bshProfiles;

        public void AttachHoleShaftFitProfiles(IHoleShaftFitProfileSource source)
        {
            // Everything computed from the previous source is invalidated: the profiles, the
            // evaluation cache with its order, the fixes and the evaluation key. The stamp is also
            // advanced.
            _bshFitSource = source ?? throw new ArgumentNullException(nameof(source));
            _bshProfiles = null;
            _bshProfileStamp++;
            _bshEvalCache.Clear();
            _bshEvalOrder.Clear();
            _bshFixes = null;
            _bshEvalKey = null;
            if (_bshPanel is { } panel) { panel.RefreshResolution(); RefreshBushingPanel(); }
        }

        /// <summary>
        /// An unknown preset id falls back to "P01" instead of failing.
        /// </summary>
        public Task StartBushingAsync(string preset, CancellationToken token = default)
            => StartBushingCoreAsync(
                BushingTemplateDefinition.CreatePreset(
                    BushingTemplateDefinition.PresetIds.Contains(preset) ? preset : "P01"),
                null, token);

        public Task EditBushingAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
            => StartBushingCoreAsync(null, instance, token);

        internal Task StartBushingWithValuesAsync(
            IReadOnlyDictionary<string, TemplateParameterValue> values,
            CancellationToken token = default)
            => StartBushingCoreAsync(values.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal), null, token);

        private Dictionary<string, TemplateParameterValue> BushingPanelValues(
            IReadOnlyDictionary<string, TemplateParameterValue> source)
        {
            // The incoming values are split. Keys the definition lacks replace _bshExtras, and
            // known keys go to the panel. Any missing parameter takes the base preset value, or
            // the parameter default if the base lacks it.
            var known = BushingTemplateDefinition.Definition.Parameters.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            _bshExtras = source.Where(p => !known.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var values = source.Where(p => known.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var defaults = BushingTemplateDefinition.CreateBase();
            foreach (var parameter in BushingTemplateDefinition.Definition.Parameters)
                if (!values.ContainsKey(parameter.Id))
                    values[parameter.Id] = defaults.TryGetValue(parameter.Id, out var v) ? v : parameter.DefaultValue;
            return values;
        }

        private Dictionary<string, TemplateParameterValue> BushingFromPanel(
            IReadOnlyDictionary<string, TemplateParameterValue> panel)
        {
            // Extras overwrite panel entries with the same key. fit.deltaView is swapped for the
            // stored value only when the panel already has that key.
            var result = new Dictionary<string, TemplateParameterValue>(panel, StringComparer.Ordinal);
            foreach (var (key, value) in _bshExtras) result[key] = value;
            if (result.ContainsKey("fit.deltaView")) result["fit.deltaView"] = _bshStoredDeltaView;
            return result;
        }

        private Dictionary<string, TemplateParameterValue> BushingValues() =>
            BushingFromPanel(_bshPanel!.Fields.ToDictionary(
                p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal));

        private Dictionary<string, string> BushingRawInputs()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Returns an empty map when no session or panel is open; otherwise raw text is
            // collected only for fields with draft errors that still hold raw draft text.
            if (_bshEdit is not { } edit || _bshPanel is not { } panel) return result;
            foreach (var key in edit.DraftErrors.Keys)
                if (panel.Fields.TryGetValue(key, out var field) && field.RawDraftText is { } text)
                    result[key] = text;
            // When the diameter delta itself is the failing field the stored
            // text cannot round-trip, but the user's radial text is faithful.
            // Seed the delta raw input from that radial text doubled, so a
            // radius-mode mistake is not turned into a delta mistake.
            if (_bshRadialRaw is { } radial && edit.DraftErrors.ContainsKey("bore.diameterDelta") &&
                !result.ContainsKey("bore.diameterDelta"))
            {
                // For example, radial text "0.05" becomes a delta of 0.1 through RoundTrip; when
                // the parse is not finite, the radial text is copied unchanged.
                var d = BushingParameterResolver.ParseNumber(radial);
                result["bore.diameterDelta"] = double.IsFinite(d)
                    ? BushingParameterResolver.RoundTrip(2 * d) : radial;
            }
            return result;
        }
        private void SetBushingValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // BushingFieldChanged and BushingStepChanged both return early while this flag is set,
            // so these writes do not trigger edit handling.
            _bshUpdating = true;
            try
            {
                foreach (var (key, value) in values)
                {
                    if (key == "fit.deltaView") { _bshStoredDeltaView = value; continue; }
                    // Keys without a panel field are kept as extras so they survive the next
                    // BushingFromPanel.
                    if (!_bshPanel!.Fields.TryGetValue(key, out var field)) { _bshExtras[key] = value; continue; }
                    var parameter = field.Parameter;
                    switch (value)
                    {
                        case TemplateNumberValue n:
                            // NaN is a legitimate draft value; since NaN != NaN, the
                            // equality guard alone would assign it again on every revert.
                            if (double.IsNaN(n.Value) && double.IsNaN(parameter.NumericValue)) break;
                            // Each case writes only when the value differs, which avoids change
                            // notifications for unchanged fields.
                            if (parameter.NumericValue != n.Value) parameter.NumericValue = n.Value;
                            break;
                        case TemplateIntegerValue i: if (parameter.NumericValue != i.Value) parameter.NumericValue = i.Value; break;
                        case TemplateTextValue t: if (parameter.TextValue != t.Value) parameter.TextValue = t.Value; break;
                        case TemplateEnumValue e: if (parameter.SelectedOption != e.Value) parameter.SelectedOption = e.Value; break;
                        case TemplateBooleanValue b: if (parameter.BooleanValue != b.Value) parameter.BooleanValue = b.Value; break;
                    }
                }
            }
            finally { _bshUpdating = false; }
            // Resolution is refreshed once, after all fields are written and the flag is cleared.
            _bshPanel!.RefreshResolution();
        }

        private void SetBushingWholeValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            // Extras missing from the new set are dropped first, so a full replacement does not
            // carry stale unknown keys forward.
            foreach (var extra in _bshExtras.Keys.Where(k => !values.ContainsKey(k)).ToArray())
                _bshExtras.Remove(extra);
            SetBushingValues(values);
        }

        private void BushingFieldChanged(object? sender, string field)
        {
            if (_bshUpdating || _bshEdit is null || _bshPanel is null) return;
            if (field == "fit.deltaView") { BushingDeltaViewChanged(); return; }
            // The snapshot is taken before ReviseBushingRecordContent, which may alter other
            // fields; the diff against it becomes the linked changes. The handler task is
            // discarded, and its wrapper reports failures.
            var before = BushingValues();
            ReviseBushingRecordContent(field);
            _ = HandleBushingFieldChangedAsync(field, linked: BushingLinkedChanges(field, before));
        }

        // Collects the other fields whose values changed along with the edited
        // one, mapped to their previous values (null when newly added).
        private IReadOnlyDictionary<string, TemplateParameterValue>? BushingLinkedChanges(
            string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
        {
            var after = BushingValues();
            var linked = new Dictionary<string, TemplateParameterValue?>(StringComparer.Ordinal);
            // The union of keys covers removed entries too. A key present before but missing after
            // maps to its old value.
            foreach (var key in before.Keys.Union(after.Keys, StringComparer.Ordinal))
            {
                if (key == field) continue;
                var hadBefore = before.TryGetValue(key, out var was);
                var hasAfter = after.TryGetValue(key, out var now);
                if (hadBefore != hasAfter || (hadBefore && !Equals(was, now)))
                    linked[key] = hadBefore ? was : null;
            }
            // Returns null rather than an empty map when nothing else changed.
            return linked.Count == 0 ? null : linked!;
        }
        private void BushingStepChanged(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
        {
            if (_bshUpdating || _bshEdit is null || _bshPanel is null) return;
            // Step changes pass their own snapshot as the pre-click values, not as linked changes.
            _ = HandleBushingFieldChangedAsync(field, before);
        }
        private async Task HandleBushingFieldChangedAsync(
            string field,
            IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null,
            IReadOnlyDictionary<string, TemplateParameterValue>? linked = null)
        {
            // Only the listed exception types are reported on the panel; any other type is not
            // caught here.
            try { await HandleBushingFieldCoreAsync(field, clickBefore, linked); }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
            { _bshPanel?.SetFailureStatus(exception, false); } // failures must not vanish.
        }

        internal static IReadOnlyList<string> BushingSwitchFields { get; } = [
            "fit.j01ProfileRef", "j01.type", "umbrella.type", "flare.type",
            "process.material", "process.device", "bore.type", "process.toolCapability",
            "process.device.select", "fit.mode", "fit.variantSelection.select",
            "fit.coordinateClassId.select"];
        private static bool BushingSwitchMayConfirm(string field) => BushingSwitchFields.Contains(field);
        /// <summary>
        /// Structural fields are all switch fields plus a fixed set of other names, which the
        /// multi-field check below also draws from.
        /// </summary>
        internal static bool IsBushingStructuralField(string field) =>
            BushingSwitchFields.Contains(field) || field is
                "fit.j01ProfileRef" or "process.material" or "process.device" or "output.pose"
                or "correction" or "evidence" or "preset" or "device"
                or "scene" or "adopt" or "dimension";
        private static bool IsBushingMultiField(string field) =>
            field is "correction" or "evidence" or "preset" or "device" or "scene" or "adopt" or "dimension";
        private Dictionary<string, TemplateParameterValue> BushingInputBeforeClick(
            Dictionary<string, TemplateParameterValue> values)
        {
            // The base is the prior input if one is stored, otherwise the current values. With an
            // empty queue that instance is returned as is.
            var input = _bshPriorInput ?? values;
            if (_bshQueuedSteps.Count == 0) return input;
            var result = new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
            // Each queued step's values are overlaid in queue order, so a later step wins on a
            // shared key.
            foreach (var step in _bshQueuedSteps)
                foreach (var (key, value) in step.Item4) result[key] = value;
            return result;
        }
        private bool BushingQueueBusy =>
            _bshQueuedSteps.Count > 0 || _bshStepQueue?.IsCompleted == false;
        private bool BushingStepPending(TemplateEditSession<CadPartSetTemplateInstance> edit,
            IReadOnlyDictionary<string, TemplateParameterValue> before) =>
            BushingQueueBusy || (_bshLastStepStructural &&
                NeedsBushingPriorCommit(edit, before));
}
