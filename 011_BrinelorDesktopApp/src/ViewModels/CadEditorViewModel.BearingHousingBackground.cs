/*
 * Runs the bearing housing panel's slow work off the UI path and builds its card previews.
 * BearingHousingResultFor answers at once with a cached model or the last model marked stale, and
 * starts one background evaluation per input key. When that evaluation finishes, it stores its
 * result only if the same panel, key and project owner still hold, then refreshes the panel. Fix
 * search follows the same key-and-cancel pattern but only while the model has errors, and
 * WaitBearingHousingBackgroundAsync loops until neither task is replaced. Card covers are unions
 * of member projections, kept in a cache bounded at 32 entries.
 */
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.Resources;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.CookieCutter;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cancels the running evaluation when inputs with a different key arrive; a new source is
    /// created for each started run.
    /// </summary>
    CancellationTokenSource? _brhEvalCancel;
    (string Key, IReadOnlyList<(int Param, BearingHousingFix Fix)> All)? _brhFixes;
    /// <summary>
    /// Non-null while a search for _brhFixKey is pending; set to null when results are stored, so a
    /// repeat call for that key takes the cached branch instead of restarting.
    /// </summary>
    CancellationTokenSource? _brhFixCancel;
    string? _brhFixKey;

    /// <summary>
    /// Uses the specific mesh-failure text key when resolving it gives non-empty text, otherwise
    /// the generic invalid-state key.
    /// </summary>
    static string BearingHousingFailureKey =>
        TemplateUiText.Resolve("Design.BearingHousing.Host.MeshFailed", "").Length > 0
            ? "Design.BearingHousing.Host.MeshFailed"
            : "Error.Detail.InvalidState";

    /// <summary>
    /// The status is passed as a delegate, so the text is formatted when the status needs it rather
    /// than now.
    /// </summary>
    static void BrhStatus(
        TemplateSettingsViewModel vm,
        string key,
        params object[] arguments)
    {
        // Copying the arguments stops later changes to the caller's array from altering text
        // formatted by the delegate afterwards.
        object[] frozen = [.. arguments];
        vm.SetLocalizedStatus(() => BrhF(key, frozen));
    }

    (BearingHousingEvaluation Model, bool Stale) BearingHousingResultFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var raw = BearingHousingRawInputs();
        // The cache lookup uses both the typed values and the raw inputs, so a hit means this
        // exact input set was evaluated before.
        var cached = BearingHousingCachedEvaluation(values, raw);
        if (cached is not null)
        {
            _brhLastEvaluation = cached;
            return (cached, false);
        }
        // Until the background evaluation finishes, the last model is
        // returned and marked stale.
        var key = BearingHousingParameterResolver.Canonical(values, raw) +
            "|ref=" + BearingHousingParameterResolver.T(values, "j03.ref");
        // A key equal to the running one reuses that run. Without an open panel nothing starts,
        // and the previous model is returned as stale.
        if (key != _brhEvalKey && _brhPanel is { } evaluationOwner)
        {
            _brhEvalCancel?.Cancel();
            var evaluationToken = (_brhEvalCancel = new CancellationTokenSource()).Token;
            _brhEvalKey = key;
            // The background run gets its own copy with an ordinal comparer, so edits made while
            // it runs cannot change its inputs.
            var evaluationValues = values.ToDictionary(
                p => p.Key, p => p.Value, StringComparer.Ordinal);
            _brhEvaluation = EvaluateBearingHousingInBackgroundAsync(
                evaluationOwner,
                evaluationValues,
                raw,
                key,
                evaluationToken);
        }
        return (_brhLastEvaluation!, true);
    }

    async Task EvaluateBearingHousingInBackgroundAsync(
        TemplateSettingsViewModel vm,
        Dictionary<string, TemplateParameterValue> values,
        Dictionary<string, string> raw,
        string key,
        CancellationToken token)
    {
        // The owner is captured before awaiting, so a project switch during evaluation can be
        // detected afterwards.
        var owner = CadProjectOwner;
        try
        {
            var profile = await BearingHousingProfileAsync(
                BearingHousingParameterResolver.T(values, "j03.ref"),
                token);
            var model = await BearingHousingEvaluator.EvaluateAsync(
                BearingHousingInputsFor(values, raw.Count == 0 ? null : raw, profile),
                token);
            // The result is dropped if it was cancelled, the panel was replaced, or a newer key
            // has taken over.
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _brhPanel) || _brhEvalKey != key)
                return;
            // A changed project owner also releases the key and refreshes the panel, so the same
            // inputs are evaluated again for the new owner instead of waiting on this run.
            if ((CadProjectOwner.Project, CadProjectOwner.Generation) != (owner.Project, owner.Generation))
            {
                _brhEvalKey = null;
                RefreshBearingHousingPanel();
                return;
            }
            // The cache key includes the loaded profile, so a later lookup with the same inputs
            // returns this model without re-evaluating.
            RememberBearingHousingEvaluation(BearingHousingEvalKey(values, raw.Count == 0 ? null : raw, profile), model);
            _brhLastEvaluation = model;
            // Clearing the key marks no run in flight, so the next differing input starts a fresh
            // evaluation.
            _brhEvalKey = null;
            vm.RefreshResolution();
            RefreshBearingHousingPanel();
            RefreshViewportDimensions();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            // Failures are shown only when this run is still the current one for the panel.
            if (!ReferenceEquals(vm, _brhPanel) || _brhEvalKey != key)
                return;
            _brhEvalKey = null;
            vm.SetFailureStatus(ex);
        }
    }

    // Fixes are only searched while the model has errors; the search runs in
    // the background and the flag reports whether it is still running.
    (IReadOnlyList<(int Param, BearingHousingFix Fix)> Fixes, bool Running) BearingHousingFixesFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BearingHousingEvaluation model)
    {
        // A model without errors needs no search, and the result is reported as not running.
        if (!model.Errors.Any())
            return ([], false);
        // Raw inputs are left out of the key, and a profile not yet loaded contributes null.
        var key = BearingHousingEvalKey(values, null, _brhProfiles.GetValueOrDefault(BearingHousingParameterResolver.T(values, "j03.ref")));
        if (_brhFixes is (var fixKey, var fixes) && fixKey == key)
            return (fixes, false);
        if (_brhPanel is { } vm)
        {
            // A search starts only when none is pending, or when the pending one is for a
            // different key.
            if (_brhFixCancel is null || _brhFixKey != key)
            {
                _brhFixCancel?.Cancel();
                var token = (_brhFixCancel = new CancellationTokenSource()).Token;
                _brhFixKey = key;
                _brhFixTask = FindBearingHousingFixesAsync(vm, model, key, token);
            }
        }
        // Reports running until results for this key are stored, including when no panel exists to
        // start a search.
        return ([], true);
    }

    async Task FindBearingHousingFixesAsync(
        TemplateSettingsViewModel vm,
        BearingHousingEvaluation model,
        string key,
        CancellationToken token)
    {
        var owner = CadProjectOwner;
        try
        {
            // The search runs on the thread pool. Cancellation is observed both before it starts
            // and between errors.
            var found = await Task.Run(() =>
            {
                var result = new List<(int, BearingHousingFix)>();
                // At most 3 errors are searched, in the panel's error order, with at most 3 fixes
                // each; the index is the error's position, which the panel matches fixes by.
                var ranked = model.Errors.Take(3).ToList();
                for (var i = 0; i < ranked.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var yielded = 0;
                    foreach (var fix in BearingHousingFixes.For(model.Inputs, ranked[i]))
                    {
                        if (yielded >= 3) break;
                        // A fix whose action is already offered for an earlier error is skipped.
                        if (result.Any(x => BearingHousingFixAction(x.Item2) == BearingHousingFixAction(fix))) continue;
                        result.Add((i, fix));
                        yielded++;
                    }
                }
                return (IReadOnlyList<(int, BearingHousingFix)>)result;
            }, token);
            if (token.IsCancellationRequested || !ReferenceEquals(vm, _brhPanel) || _brhFixKey != key)
                return;
            // A changed project owner drops the stale finder state and
            // refreshes the panel.
            if ((CadProjectOwner.Project, CadProjectOwner.Generation) != (owner.Project, owner.Generation))
            {
                // Clearing both the token and the key makes the next BearingHousingFixesFor call
                // start a new search for the new owner.
                _brhFixCancel = null;
                _brhFixKey = null;
                RefreshBearingHousingPanel();
                return;
            }
            // Results are keyed so BearingHousingFixesFor returns them directly while the
            // evaluation key is unchanged.
            _brhFixes = (key, found);
            _brhFixCancel = null;
            RefreshBearingHousingPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            if (!ReferenceEquals(vm, _brhPanel) || _brhFixKey != key)
                return;
            // A failed search is stored as an empty list for this key, so the panel stops showing
            // it as running and does not retry it.
            _brhFixes = (key, []);
            _brhFixCancel = null;
            RefreshBearingHousingPanel();
        }
    }

    /// <summary>
    /// Without an edit session this gives -1, so it never equals a revision taken while a session
    /// exists.
    /// </summary>
    internal long BearingHousingEditRevision => _brhEdit?.Revision ?? -1;

    internal bool BearingHousingCanOutput => _brhEdit?.CanOutput ?? false;

    internal BearingHousingEvaluation? BearingHousingLastEvaluation => _brhLastEvaluation;

    internal BearingHousingLockBlock? BearingHousingLockBlock => _brhLockBlock;

    internal IReadOnlyDictionary<string, TemplateParameterValue>? BearingHousingDraftValues =>
        _brhPanel is null ? null : BearingHousingValues();

    /// <summary>
    /// Applies a value set through the same path as a clicked fix, recorded as a correction step.
    /// </summary>
    internal void ApplyBearingHousingTestSet(
        IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        ApplyBearingHousingSet(values, "correction");

    internal async Task WaitBearingHousingBackgroundAsync()
    {
        // A settle can start fix finding after the current task set was
        // copied, so waiting is re-entered only for the newly started work.
        // The attempt cap prevents a stuck task from spinning.
        const int maximumAttempts = 8;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            var evaluation = _brhEvaluation;
            var fixes = _brhFixTask;
            // The continuation absorbs faults and cancellation, so waiting never throws because
            // background work failed.
            await Task.WhenAll(evaluation, fixes)
                .ContinueWith(static _ => { }, TaskScheduler.Default);
            // Yielding lets continuations that were queued earlier drain on
            // the UI context before comparing whether the background
            // pipeline started more work.
            await Task.Yield();
            // If both task references are unchanged after yielding, no further work was started
            // and waiting is complete.
            if (ReferenceEquals(evaluation, _brhEvaluation) &&
                ReferenceEquals(fixes, _brhFixTask))
                return;
        }
    }

    // Applies the corrected values of the parameters the set actually
    // changes, resolving their pending draft errors, and records the step.
    void ApplyBearingHousingSet(
        IReadOnlyDictionary<string, TemplateParameterValue> set,
        string step)
    {
        if (_brhPanel is not { } vm || _brhEdit is not { } edit)
            return;
        try
        {
            // The values before the change are kept both to detect real changes and to record the
            // step.
            var clickBefore = BearingHousingValues();
            var corrected = BearingHousingParameterResolver.Apply(clickBefore, set);
            // Only keys in the set whose corrected value differs count. Example: setting a
            // parameter to the value it already has leaves the list empty, and the method returns
            // without recording a step.
            var changed = set.Keys
                .Where(k => !Equals(clickBefore.GetValueOrDefault(k), corrected.GetValueOrDefault(k)))
                .ToArray();
            if (changed.Length == 0)
                return;
            // The flag stays true while drafts are resolved and is reset in the finally block,
            // even if resolving throws.
            _brhUpdating = true;
            try
            {
                // Only changed parameters that have pending draft errors are resolved, in both the
                // edit session and the panel.
                foreach (var name in changed.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(name);
                    vm.DiscardDraft(name);
                }
            }
            finally
            {
                _brhUpdating = false;
            }
            // A parameter missing from the corrected values is written as a NaN number rather than
            // being skipped.
            SetBearingHousingValues(changed.ToDictionary(
                k => k,
                k => corrected.GetValueOrDefault(k) is { } v ? v : (TemplateParameterValue)new TemplateNumberValue(double.NaN),
                StringComparer.Ordinal));
            BearingHousingStepChanged(step, clickBefore);
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or
            InvalidOperationException or ArgumentException)
        {
            vm.SetFailureStatus(ex);
        }
    }

    /// <summary>
    /// Builds the lines that describe a structure switch: members before and after, retired and
    /// added roles, one line per plan line, dropped raw fields, and a closing verify line. Each id
    /// is the prefix plus a fixed suffix or an index.
    /// </summary>
    IReadOnlyList<DeskPlateLine> BearingHousingPlanDetails(
        BearingHousingSwitchPlan plan,
        string idPrefix,
        IReadOnlyDictionary<string, TemplateParameterValue> prior)
    {
        // Role names are resolved against the given structure and joined with a localized
        // separator.
        string Names(
            IEnumerable<string> roles,
            BearingHousingStructure s,
            string separator) =>
            string.Join(
                BrhT(separator),
                roles.Select(r => BearingHousingRoleName(r, s)));
        var listed = new List<DeskPlateLine>();
        var current = BearingHousingParameterResolver.Structure(plan.Draft);
        // Names of earlier and retired members come from the structure before the switch, and
        // names of current and added members from the draft.
        var before = BearingHousingParameterResolver.Structure(prior);
        listed.Add(new DeskPlateLine(
            BrhT("Design.BearingHousing.Switch.Members"),
            BrhF("Design.BearingHousing.Switch.MembersValue",
                Names(plan.MembersBefore, before, "Design.BearingHousing.Arg.PlusSeparator"),
                Names(plan.MembersAfter, current, "Design.BearingHousing.Arg.PlusSeparator")),
            idPrefix + "Members")
        { WrapLabel = true });
        if (plan.Retired.Count > 0)
            listed.Add(new DeskPlateLine(
                BrhT("Design.BearingHousing.Switch.Retired"),
                BrhF("Design.BearingHousing.Switch.RetiredValue",
                    Names(plan.Retired, before, "Design.BearingHousing.Arg.ListSeparator")),
                idPrefix + "Retired")
            { WrapLabel = true });
        // A retired ret replaced by a cap gets its own wording.
        var cap = plan.Retired.Contains("ret") &&
                  plan.Added.Contains("cap");
        if (plan.Added.Count > 0)
        {
            listed.Add(new DeskPlateLine(
                    BrhT("Design.BearingHousing.Switch.Added"),
                    BrhF(cap
                        ? "Design.BearingHousing.Switch.AddedValueRetToCap"
                        : "Design.BearingHousing.Switch.AddedValue",
                        Names(plan.Added, current, "Design.BearingHousing.Arg.ListSeparator")),
                    idPrefix + "Added")
                { WrapLabel = true });
        }
        // Indexes are formatted with the invariant culture, so the ids stay the same in every UI
        // culture, e.g. prefix followed by 0, 1, 2.
        listed.AddRange(plan.Lines.Select((line, i) => new DeskPlateLine(
            BrhT("Design.BearingHousing.Switch.Line"),
            BearingHousingArgumentText(line),
            idPrefix + i.ToString(CultureInfo.InvariantCulture))
        { WrapLabel = true }));
        if (plan.DroppedRaw.Count > 0)
            listed.Add(new DeskPlateLine(
                    BrhT("Design.BearingHousing.Switch.Dropped"),
                    BrhF("Design.BearingHousing.Switch.DroppedValue",
                        string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
                            plan.DroppedRaw.Select(BearingHousingFieldLabel))),
                    idPrefix + "Dropped")
                { WrapLabel = true });
        // The verify line is added last in every case.
        listed.Add(new DeskPlateLine(
                BrhT("Design.BearingHousing.Switch.Verify"),
                BrhT("Design.BearingHousing.Switch.VerifyValue"),
                idPrefix + "Verify")
            { WrapLabel = true });
        return listed;
    }

    /// <summary>
    /// Target chord length used to choose how many segments make up the reference circle.
    /// </summary>
    const double BearingHousingViewportCircleSegmentLength = 0.01;

    internal static Dictionary<string, TemplateParameterValue> BearingHousingCardValues(
        string key,
        bool scene) =>
        scene
            ? BearingHousingTemplateDefinition.CreateScene(key)
            : BearingHousingTemplateDefinition.CreatePreset(key);

    internal static DoorSignCover? BearingHousingCardCover(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The canonical form of the values is the cache key, so equivalent value sets share one
        // entry.
        var key = BearingHousingParameterResolver.Canonical(values);
        if (BearingHousingCardCovers.TryGetValue(key, out var cached))
            return cached;
        // Bounding the cache caps work for unbounded callers without
        // evicting the common catalogue on every redraw.
        if (BearingHousingCardCovers.Count >= 32)
            BearingHousingCardCovers.Clear();
        var cover = BuildBearingHousingCardCover(values);
        BearingHousingCardCovers[key] = cover;
        return cover;
    }

    static DoorSignCover? BuildBearingHousingCardCover(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            var spec = BearingHousingParameterResolver.Resolve(values);
            // Returns null for unsupported or blocked structures and for a spec with no members.
            if (!spec.StructureSupported || spec.GeometryBlocked || spec.Members.Count == 0)
                return null;
            var projections = new List<Paths64>();
            var threadedProjections = new List<Paths64>();
            foreach (var name in spec.Members)
            {
                var cells = BearingHousingCells.Of(spec.Chain, name);
                // A single member with cell problems or an unusable solid abandons the whole
                // cover.
                if (cells.Problems.Count > 0) return null;
                var solid = BearingHousingSolid.Build(cells);
                if (!solid.Supported || !solid.Valid) return null;
                var projection = BearingHousingCoverGeometry.AxialProjection(cells);
                projections.Add(projection);
                // Every member except the body adds its projection to the threaded region.
                if (name != "body")
                    threadedProjections.Add(projection);
            }
            var chain = spec.Chain;
            // The reference circle needs a finite, positive D and a finite axis position,
            // otherwise no cover is built.
            if (!double.IsFinite(chain.D) ||
                chain.D <= 0 ||
                !double.IsFinite(chain.AxisX) ||
                !double.IsFinite(chain.AxisZ))
                return null;
            var radius = chain.D / 2;
            // A circle of diameter D centred on the axis, with a segment count derived from its
            // radius and the segment length, converted to float points.
            var reference = BearingHousingCurves.CircleRing(
                chain.AxisX,
                chain.AxisZ,
                radius,
                BearingHousingCurves.Segments(radius, BearingHousingViewportCircleSegmentLength))
                .Select(p => new Vector2((float)p.X, (float)p.Y))
                .ToArray();
            // The body contributes no thread region.
            var outer = BearingHousingCardRings(CookieCutterPlanar.Union(projections)).ToArray();
            // An empty union of all member projections leaves nothing to draw, so no cover is
            // returned.
            if (outer.Length == 0) return null;
            var threaded = BearingHousingCardRings(CookieCutterPlanar.Union(threadedProjections)).ToArray();
            // The bounds cover both outer and threaded rings, so neither is clipped.
            var bounds = NameplatePlanarGeometry.Bounds([.. outer, .. threaded]);
            return new DoorSignCover(outer, threaded, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height)
            {
                ReferenceLine = reference
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            ArgumentException or
            InvalidDataException)
        {
            // Geometry failures become a null cover, which the caller caches like any other
            // result.
            return null;
        }
    }

    /// <summary>
    /// Converts each ring of the region from integer path points to float vectors for drawing.
    /// </summary>
    static IEnumerable<Vector2[]> BearingHousingCardRings(Paths64 region) =>
        CookieCutterPlanar.ToRings(region).Select(r => r
            .Select(p => new Vector2((float)p.X, (float)p.Y))
            .ToArray());
}
