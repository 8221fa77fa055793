/*
 * Evaluates how a cutter, and optionally a stamp, relate to support, obstacle and each other over
 * a process, returning path rows, phases, an overall status, issues and reference relations.
 * Evaluate checks the input, fingerprints every input field with Key and returns a result from a
 * shared LRU cache, running Compute only on a miss. Compute appends Draft rows in a fixed order:
 * Cut-phase support and obstacle rows, then, if there are stamp layers, one stamp-versus-cutter
 * row, hold copies of the cut rows and stamp support and obstacle rows. It builds them into one
 * indexed array. Phases slice that array by position, so append order and the Take/Skip counts
 * must stay in step.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

public static class CookieCutterProcess
{
    /// <summary>
    /// When both ex and ey are at or below this, the stamp-versus-cutter row carries no
    /// CookieCutterRelationError.
    /// </summary>
    private const double Tol = 1e-12;
    /// <summary>
    /// One cache shared by all callers, holding up to 64 results; a hit returns the stored instance
    /// itself.
    /// </summary>
    private static readonly CookieCutterLruCache<CookieCutterProcessResult> Cache = new(64);

    /// <summary>
    /// Null input, Omega or CutterLayers, or an empty cutter layer list, throw before the cache is
    /// touched. The empty check matters because Compute takes Max and Min over the cutter layers. A
    /// cache hit skips Compute, so it also skips its cancellation checks.
    /// </summary>
    public static CookieCutterProcessResult Evaluate(
        CookieCutterRelationInput input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Omega);
        ArgumentNullException.ThrowIfNull(input.CutterLayers);
        if (input.CutterLayers.Count == 0)
            throw new ArgumentException("cutter 分层为空", nameof(input));
        var key = Key(input);
        if (Cache.TryGet(key, out var cached))
            return cached;
        var computed = Compute(input, cancellationToken);
        Cache.Set(key, computed);
        return computed;
    }

    /// <summary>
    /// Clears this cache and the fit cache behind CookieCutterFit.Evaluate together, so a later
    /// Evaluate recomputes both levels.
    /// </summary>
    public static void ClearCache()
    {
        Cache.Clear();
        CookieCutterFit.ClearCache();
    }

    private static CookieCutterProcessResult Compute(CookieCutterRelationInput input, CancellationToken ct)
    {
        // Motion and support numbers pass through CookieCutterFit.Finite before any arithmetic.
        double F(double value) => CookieCutterFit.Finite(value);

        var cutterLayers = input.CutterLayers;
        // An empty stamp list is treated like null: no stamp rows, bands or phases are produced.
        var stampLayers = input.StampLayers is { Count: > 0 } ? input.StampLayers : null;
        CookieCutterMotionSpec motion = input.Motion;
        CookieCutterMaterialSpec material = input.Material;
        CookieCutterSupportSpec support = input.Support;
        CookieCutterObstacleSpec obstacle = input.Obstacle;
        IReadOnlyList<string> referenceErrors = input.ReferenceErrors;
        // Cutter heights are relative and get shifted by zc wherever they meet support, obstacle
        // or stamp heights.
        var cutterTop = cutterLayers.Max(l => l.Z1);
        var cutterBot = cutterLayers.Min(l => l.Z0);
        var zc = F(motion.Zc);
        var lift = F(motion.Lift);
        var relief = F(input.Relief);
        var pathInput = motion.InputErrors.Count > 0;
        // Material counts only when flagged known and D is finite; otherwise materialD is NaN and
        // neither soft band is built.
        var materialKnown = material.Known && double.IsFinite(material.D);
        var materialD = materialKnown ? material.D : double.NaN;
        // displayB falls back to 5.0 when DisplayD is not finite, and diagB then falls back to
        // displayB.
        var displayB = double.IsFinite(material.DisplayD) ? material.DisplayD : 5.0;
        var diagB = double.IsFinite(material.DiagnosticB) ? material.DiagnosticB : displayB;
        var supportUse = support.Use;
        var supportKnown = support.Known;
        // With unknown support both values are 0; a negative ErrorZ is clamped to 0.
        var supportZ = supportKnown ? F(support.Z) : 0.0;
        var supportErrZ = supportKnown ? Math.Max(0.0, F(support.ErrorZ)) : 0.0;
        var supportWhy = CookieCutterReferences.UnknownWhy("sp", support.Source, true, referenceErrors);
        var box = CookieCutterObstacleBox.FromSpec(obstacle);
        var obstacleUse = obstacle.Use;
        var obstacleWhy = CookieCutterReferences.UnknownWhy("ob", obstacle.Source,
            double.IsFinite(obstacle.W) && double.IsFinite(obstacle.H) && double.IsFinite(obstacle.D),
            referenceErrors);

        var drafts = new List<Draft>();
        // Cut travel is displayB + lift - zc, never below 0. Example: displayB 5, lift 2, zc 3
        // gives 4; with zc 10 it gives 0.
        var fixedCut = Math.Max(0.0, displayB + lift - zc);

        // Holds only the Cut-phase drafts, at most one support and one obstacle row. Its Count
        // later marks where cut rows end in the row array.
        var cutExtra = new List<Draft>();
        // A known support adds a path row even when Use is false; an unknown one adds an Unknown
        // row only when Use is set.
        if (supportUse && !supportKnown)
            cutExtra.Add(Draft.Unknown(CookieCutterPhaseId.Cut, CookieCutterRelationObject.Support,
                CookieCutterMember.Cutter, supportWhy));
        else if (supportKnown)
            cutExtra.Add(Draft.Support(CookieCutterPhaseId.Cut, CookieCutterMember.Cutter,
                CookieCutterReferences.SupportPath(zc + cutterBot, fixedCut, supportZ, supportErrZ)));
        // A box built from the spec takes priority; the cutter is related to it with zero offsets
        // and errors and base zc. Without a box, an in-use obstacle gives an Unknown row.
        if (box is not null)
            cutExtra.Add(Draft.Box(CookieCutterPhaseId.Cut, CookieCutterMember.Cutter,
                CookieCutterReferences.BoxRelation(cutterLayers, 0.0, 0.0, 0.0, 0.0, zc, fixedCut, box, ct)));
        else if (obstacleUse)
            cutExtra.Add(Draft.Unknown(CookieCutterPhaseId.Cut, CookieCutterRelationObject.Obstacle,
                CookieCutterMember.Cutter, obstacleWhy));

        // The band runs from negative infinity to materialD - zc and is passed through Clip with 0
        // and fixedCut. Example: materialD 6, zc 3 gives an upper end of 3 within the 0 to 4 cut
        // travel.
        var cutBand = materialKnown
            ? new CookieCutterSoftBand(CookieCutterMember.Cutter,
                CookieCutterIntervals.Clip(
                        new[] { new CookieCutterInterval(double.NegativeInfinity, materialD - zc, false, true) }, 0.0, fixedCut)
                    .AsReadOnly())
            : null;

        // Cut drafts go first, so they take row indices 0 to cutExtra.Count - 1.
        drafts.AddRange(cutExtra);
        CookieCutterFitResult? stampFit = null;
        List<Draft>? stampRows = null;
        CookieCutterSoftBand? stampBand = null;
        // Without stamp layers these stay NaN or 0 and are still recorded in positions.
        double finalDepth = double.NaN;
        var travelStamp = 0.0;
        var positionFinish = double.NaN;
        if (stampLayers is not null)
        {
            var sx = F(motion.Sx);
            var sy = F(motion.Sy);
            var ex = Math.Max(0.0, F(motion.ErrorX));
            var ey = Math.Max(0.0, F(motion.ErrorY));
            // Example: zc 3, cutterTop 10, relief 1, lift 2 give finalDepth 16; with diagB 5 the
            // stamp travel is 11.
            finalDepth = zc + cutterTop + relief + lift;
            travelStamp = Math.Max(0.0, finalDepth - diagB);
            // Lowest Z0 among stamp layers with a non-empty region, or 0 if none qualify;
            // positionFinish is diagB plus this.
            var stampBot = stampLayers
                .Where(l => l.Region.Count > 0)
                .Select(l => l.Z0)
                .DefaultIfEmpty(0.0)
                .Min();
            positionFinish = diagB + stampBot;
            // stampFit.Layers is read by the same index as stampLayers in the loop below.
            stampFit = CookieCutterFit.Evaluate(input.Omega, cutterLayers, stampLayers, sx, sy, ex, ey, pathInput, ct);
            stampRows = new List<Draft>();
            var fixedIntervals = new List<CookieCutterInterval>();
            var possibleIntervals = new List<CookieCutterInterval>();
            var touchIntervals = new List<CookieCutterInterval>();
            for (var index = 0; index < stampLayers.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var layer = stampLayers[index];
                var fitLayer = stampFit.Layers[index];
                // Overlap of the cutter's whole height range, shifted by zc, with this stamp
                // layer's range, shifted by diagB.
                var z = CookieCutterIntervals.ZOverlap(zc + cutterBot, zc + cutterTop, diagB + layer.Z0, diagB + layer.Z1);
                // Hit goes to fixed, Possible and Unconfirmed to possible, Touch to touch as a
                // closed interval, each cut by ClipTravel to travelStamp. Any other class adds
                // nothing.
                switch (fitLayer.Class)
                {
                    case CookieCutterFitClass.Hit:
                        fixedIntervals.AddRange(CookieCutterIntervals.ClipTravel(new[] { z }, travelStamp));
                        break;
                    case CookieCutterFitClass.Possible:
                    case CookieCutterFitClass.Unconfirmed:
                        possibleIntervals.AddRange(CookieCutterIntervals.ClipTravel(new[] { z }, travelStamp));
                        break;
                    case CookieCutterFitClass.Touch:
                        touchIntervals.AddRange(CookieCutterIntervals.ClipTravel(
                            new[] { CookieCutterInterval.Closed(z.Lo, z.Hi) }, travelStamp));
                        break;
                    // The stamp region is moved by sx, sy. Every cutter layer overlapping it by
                    // more than 1e-6 in area adds its own height overlap, not the overall z.
                    case CookieCutterFitClass.OffHit:
                        var moved = CookieCutterPlanar.Translate(layer.Region, sx, sy);
                        foreach (var cutterLayer in cutterLayers)
                        {
                            if (CookieCutterPlanar.Area(CookieCutterPlanar.Intersect(moved, cutterLayer.Region)) > 1e-6)
                                fixedIntervals.AddRange(CookieCutterIntervals.ClipTravel(
                                    new[] { CookieCutterIntervals.ZOverlap(zc + cutterLayer.Z0, zc + cutterLayer.Z1,
                                        diagB + layer.Z0, diagB + layer.Z1) }, travelStamp));
                        }
                        break;
                }
            }

            // The third error component is always 0 here.
            CookieCutterRelationError? fitError = ex <= Tol && ey <= Tol ? null : new CookieCutterRelationError(ex, ey, 0.0);
            // The single stamp-versus-cutter row gets merged hit, possible and touch lists;
            // PTouch, Cover, Shrink and Used stay empty.
            stampRows.Add(new Draft(CookieCutterPhaseId.Stamp, CookieCutterRelationObject.Cutter,
                CookieCutterMember.Stamp, false, false, null,
                CookieCutterIntervals.Merge(fixedIntervals),
                CookieCutterIntervals.Merge(possibleIntervals),
                CookieCutterIntervals.Merge(touchIntervals),
                new List<CookieCutterInterval>(),
                new List<CookieCutterInterval>(),
                new List<CookieCutterInterval>(),
                new List<CookieCutterLayerRef>(),
                fitError, null, null, null));
            // Each cut row is carried through the stamp travel as a hold copy, in the same order
            // as cutExtra.
            foreach (var held in cutExtra)
                stampRows.Add(held.HoldCopy(travelStamp));
            // Same support rule as the cut phase, but the path is built with positionFinish and
            // travelStamp in place of zc + cutterBot and fixedCut.
            if (supportKnown)
                stampRows.Add(Draft.Support(CookieCutterPhaseId.Stamp, CookieCutterMember.Stamp,
                    CookieCutterReferences.SupportPath(positionFinish, travelStamp, supportZ, supportErrZ)));
            else if (supportUse)
                stampRows.Add(Draft.Unknown(CookieCutterPhaseId.Stamp, CookieCutterRelationObject.Support,
                    CookieCutterMember.Stamp, supportWhy));
            // For the stamp, the box relation uses the stamp layers with offsets sx, sy, errors
            // ex, ey and base diagB.
            if (box is not null)
                stampRows.Add(Draft.Box(CookieCutterPhaseId.Stamp, CookieCutterMember.Stamp,
                    CookieCutterReferences.BoxRelation(stampLayers, sx, sy, ex, ey, diagB, travelStamp, box, ct)));
            else if (obstacleUse)
                stampRows.Add(Draft.Unknown(CookieCutterPhaseId.Stamp, CookieCutterRelationObject.Obstacle,
                    CookieCutterMember.Stamp, obstacleWhy));
            // Built like cutBand, using materialD - positionFinish and clipped to 0 and
            // travelStamp.
            if (materialKnown)
                stampBand = new CookieCutterSoftBand(CookieCutterMember.Stamp,
                    CookieCutterIntervals.Clip(
                            new[] { new CookieCutterInterval(double.NegativeInfinity, materialD - positionFinish, false, true) }, 0.0, travelStamp)
                        .AsReadOnly());
            drafts.AddRange(stampRows);
        }

        // Built before the path-input check, so both returns carry the same positions.
        var positions = new CookieCutterPositions(zc, lift, cutterTop, relief, displayB, diagB, finalDepth, fixedCut,
            travelStamp, positionFinish, material.DemoPosition);
        var supportStatic = CookieCutterReferences.SupportStatic(zc, support, referenceErrors);
        var handUse = input.HandUse;
        // Motion input errors turn the result Unknown with no phases, rows or reference relations,
        // and one issue from the first error. stampFit is still computed and returned.
        if (pathInput)
        {
            List<CookieCutterRelationIssue> badInput =
            [
                Issue("pathInput", motion.InputErrors[0], null, null)
            ];
            return new CookieCutterProcessResult(CookieCutterProcessStatus.Unknown, stampFit, supportStatic,
                positions, Array.Empty<CookieCutterPhase>(), Array.Empty<CookieCutterPathRow>(), motion.InputErrors.ToArray(),
                Array.Empty<CookieCutterReferenceRelation>(), badInput.AsReadOnly(), handUse);
        }

        // Each row's index is its position in drafts.
        var rows = drafts.Select((r, i) => r.Build(i)).ToArray();
        // Cut rows are the first cutExtra.Count rows; stamp rows are the next stampRows.Count.
        var cutRows = rows.Take(cutExtra.Count).ToArray();
        // Phase order is Cut, Stamp, StampUp, CutUp. Each up phase reuses its down phase's rows
        // and band, differing only in the flag set to true.
        var phases = new List<CookieCutterPhase>
        {
            new(CookieCutterPhaseId.Cut, CookieCutterMember.Cutter, fixedCut, zc, false, cutRows, cutBand)
        };
        if (stampRows is not null)
        {
            var stampPart = rows.Skip(cutExtra.Count).Take(stampRows.Count).ToArray();
            phases.Add(new CookieCutterPhase(CookieCutterPhaseId.Stamp, CookieCutterMember.Stamp, travelStamp, diagB, false, stampPart, stampBand));
            phases.Add(new CookieCutterPhase(CookieCutterPhaseId.StampUp, CookieCutterMember.Stamp, travelStamp, diagB, true, stampPart, stampBand));
        }
        phases.Add(new CookieCutterPhase(CookieCutterPhaseId.CutUp, CookieCutterMember.Cutter, fixedCut, zc, true, cutRows, cutBand));

        // Any Hit row gives Hit. Otherwise a Poss row, an Unknown row or a PTouch row gives
        // PossibleTouch. Otherwise a Touch row whose target is not Support gives Touch, else Ok,
        // so support touches alone leave Ok.
        var status = !rows.Any(r => r.Hit.Count > 0) ? !rows.Any(r => r.Poss.Count > 0 && r.Hit.Count == 0) ?
            !rows.Any(r => r.Unknown) ? !rows.Any(r => r.PTouch.Count > 0) ? !rows.Any(r => r.Touch.Count > 0 &&
            r.Target != CookieCutterRelationObject.Support) ? CookieCutterProcessStatus.Ok :
            CookieCutterProcessStatus.Touch : CookieCutterProcessStatus.PossibleTouch :
            CookieCutterProcessStatus.PossibleTouch : CookieCutterProcessStatus.PossibleTouch : CookieCutterProcessStatus.Hit;
        var issues = new List<CookieCutterRelationIssue>();
        // The fit issue comes first, with field "mv.ex" for "fitPoss" or "fitUnconf" and "mv.sx"
        // for any other code.
        var fitIssue = stampFit?.IssueCode;
        if (fitIssue != null)
            issues.Add(Issue(fitIssue, fitIssue is "fitPoss" or "fitUnconf" ? "mv.ex" : "mv.sx", null, null));
        // Each known row adds at most one issue, for its strongest list in the order Hit, Poss,
        // PTouch; Touch alone adds none. Unknown rows are handled after the loop, so their
        // "refUnk" issues come last.
        foreach (var row in rows)
        {
            if (row.Unknown)
                continue;
            if (row.Hit.Count > 0)
            {
                // A hit on the cutter is not reported here when the fit status itself is Hit.
                if (row.Target != CookieCutterRelationObject.Cutter || stampFit?.Status != CookieCutterFitStatus.Hit)
                    issues.Add(Issue("pathHit", row.Target == CookieCutterRelationObject.Support ? "sp.z" :
                        row.Target == CookieCutterRelationObject.Obstacle ? "ob.z" : "mv.sx", null, row));
            }
            else if (row.Poss.Count > 0)
                issues.Add(Issue("pathPoss", row.Target == CookieCutterRelationObject.Support ? "sp.ez" :
                    row.Target == CookieCutterRelationObject.Obstacle ? "ob.ex" : "mv.ex", null, row));
            else if (row.PTouch.Count > 0)
                issues.Add(Issue("pathPTouch", null, null, row));
        }
        foreach (var row in rows.Where(r => r.Unknown))
            issues.Add(Issue("refUnk", null, row.Target == CookieCutterRelationObject.Support ? "sup" : "obs", row));

        var refs = new List<CookieCutterReferenceRelation>();
        // Hold copies and stamp-versus-cutter rows are left out, leaving the support and obstacle
        // rows of each phase, each taken at state 0.0.
        foreach (var row in rows.Where(r => !r.Hold && r.Target != CookieCutterRelationObject.Cutter))
        {
            refs.Add(new CookieCutterReferenceRelation(row.Target, row.Member, row.Unknown, row.Why, row.StateAt(0.0),
                row.Worst, row));
        }

        return new CookieCutterProcessResult(status, stampFit, supportStatic, positions, phases.AsReadOnly(),
            Array.AsReadOnly(rows), Array.Empty<string>(), refs.AsReadOnly(), issues.AsReadOnly(), handUse);
    }

    /// <summary>
    /// Level defaults to "warn"; group is the given one, else the spec's, else "proc".
    /// </summary>
    private static CookieCutterRelationIssue Issue(string code, string? field, string? group, CookieCutterPathRow? row)
    {
        var spec = CookieCutterTemplateDefinition.Issue(code);
        return new CookieCutterRelationIssue(code, spec?.Level ?? "warn", field, group ?? spec?.Group ?? "proc", row);
    }

    /// <summary>
    /// Every input that Compute or the result reads is added here. A new input read in Compute must
    /// also be added, or equal keys will return a result computed from different inputs.
    /// </summary>
    private static CookieCutterGeometryKey Key(CookieCutterRelationInput input)
    {
        var builder = new CookieCutterKeyBuilder("proc")
            .Add(input.Omega);
        // A null list adds -1 and an empty one adds 0, so the two give different keys; each layer
        // then adds Kind, Step, Z0, Z1 and Region.
        static void ListKey(IReadOnlyList<CookieCutterLayer>? list, ref CookieCutterKeyBuilder value)
        {
            if (list is null)
            {
                value.Add(-1L);
                return;
            }

            value.Add(list.Count);
            foreach (var item in list)
                value.Add((long)item.Kind).Add(item.Step).Add(item.Z0).Add(item.Z1).Add(item.Region);
        }

        ListKey(input.CutterLayers, ref builder);
        ListKey(input.StampLayers, ref builder);
        CookieCutterMotionSpec motion = input.Motion;
        builder.Add(input.Relief).Add(motion.Zc).Add(motion.Sx).Add(motion.Sy).Add(motion.ErrorX)
            .Add(motion.ErrorY).Add(motion.Lift).Add(motion.InputErrors.Count);
        // String lists are preceded by their count, so items cannot run together across fields.
        foreach (var error in motion.InputErrors)
            builder.Add(error);
        CookieCutterMaterialSpec material = input.Material;
        builder.Add(material.Use).Add(material.Source).Add(material.Known).Add(material.D).Add(material.ErrorD)
            .Add(material.AutoB).Add(material.ManualB).Add(material.DiagnosticB).Add(material.DisplayD).Add(material.DemoPosition);
        CookieCutterSupportSpec support = input.Support;
        builder.Add(support.Use).Add(support.Source).Add(support.Known).Add(support.Z).Add(support.ErrorZ);
        CookieCutterObstacleSpec obstacle = input.Obstacle;
        builder.Add(obstacle.Use).Add(obstacle.Source).Add(obstacle.Known).Add(obstacle.X).Add(obstacle.Y).Add(obstacle.Z)
            .Add(obstacle.W).Add(obstacle.H).Add(obstacle.D).Add(obstacle.ErrorX).Add(obstacle.ErrorY).Add(obstacle.ErrorZ);
        builder.Add(input.ReferenceErrors.Count);
        foreach (var error in input.ReferenceErrors)
            builder.Add(error);
        return builder.Add(input.HandUse).Add(1e-7).Build();
    }

    /// <summary>
    /// Mutable form of a path row. Factories copy the source lists with ToList, and Build wraps
    /// them read-only without copying.
    /// </summary>
    private sealed record Draft(
        CookieCutterPhaseId Phase,
        CookieCutterRelationObject Target,
        CookieCutterMember Member,
        bool Hold,
        bool IsUnknown,
        string? Why,
        List<CookieCutterInterval> Hit,
        List<CookieCutterInterval> Poss,
        List<CookieCutterInterval> Touch,
        List<CookieCutterInterval> PTouch,
        List<CookieCutterInterval> Cover,
        List<CookieCutterInterval> Shrink,
        List<CookieCutterLayerRef> Used,
        CookieCutterRelationError? Error,
        List<CookieCutterInterval>? NominalHit,
        List<CookieCutterInterval>? NominalTouch,
        double? Gap0)
    {
        /// <summary>
        /// Only Box fills Joint and JointLayers; other drafts, and hold copies, keep them empty.
        /// </summary>
        public List<CookieCutterInterval> Joint { get; init; } = new();
        public List<CookieCutterLayerRef> JointLayers { get; init; } = new();

        public static Draft Unknown(CookieCutterPhaseId ph, CookieCutterRelationObject obj, CookieCutterMember member, string why) =>
            new(ph, obj, member, false, true, why, new(), new(), new(), new(), new(), new(), new(), null, null, null, null);

        public static Draft Support(CookieCutterPhaseId ph, CookieCutterMember member, CookieCutterSupportPath p) =>
            new(ph, CookieCutterRelationObject.Support, member, false, false, null, p.Hit.ToList(), p.Poss.ToList(),
                p.Touch.ToList(), new(), new(), new(), new(), p.Error, p.NominalHit?.ToList(), p.NominalTouch?.ToList(), p.Gap0);

        public static Draft Box(CookieCutterPhaseId ph, CookieCutterMember member, CookieCutterBoxRelation r) =>
            new(ph, CookieCutterRelationObject.Obstacle, member, false, false, null, r.Hit.ToList(), r.Poss.ToList(),
                r.Touch.ToList(), r.PTouch.ToList(), r.Cover.ToList(), r.Shrink.ToList(), r.Used.ToList(), r.Error,
                null, null, null)
            {
                Joint = r.Joint.ToList(),
                JointLayers = r.JointLayers.ToList()
            };

        /// <summary>
        /// Unknown rows just move to Stamp with Hold set. Others keep only their strongest list,
        /// Hit over Poss over Touch over PTouch, as one closed interval 0 to length. Example: a row
        /// with Touch and PTouch becomes Touch [0, travelStamp]. Cover, Shrink, Used and Joint are
        /// dropped; Error and Gap0 are kept.
        /// </summary>
        public Draft HoldCopy(double length)
        {
            static bool Any(List<CookieCutterInterval> intervals) => CookieCutterIntervals.Any(intervals, 0.0);
            static List<CookieCutterInterval> Full(double length) =>
                new(1) { CookieCutterInterval.Closed(0.0, length) };

            if (IsUnknown)
                return this with { Phase = CookieCutterPhaseId.Stamp, Hold = true };
            var hit = Any(Hit);
            var poss = !hit && Any(Poss);
            var touch = !hit && !poss && Any(Touch);
            var pTouch = !hit && !poss && !touch && Any(PTouch);
            return new Draft(CookieCutterPhaseId.Stamp, Target, Member, true, false, null,
                hit ? Full(length) : new List<CookieCutterInterval>(),
                poss ? Full(length) : new List<CookieCutterInterval>(),
                touch ? Full(length) : new List<CookieCutterInterval>(),
                pTouch ? Full(length) : new List<CookieCutterInterval>(),
                new(), new(), new(), Error,
                NominalHit is null ? null : Any(NominalHit) ? Full(length) : new(),
                NominalTouch is null ? null : Any(NominalTouch) ? Full(length) : new(),
                Gap0);
        }

        /// <summary>
        /// Index is supplied by the caller from the draft's position in the combined list.
        /// </summary>
        public CookieCutterPathRow Build(int index) => new(index, Phase, Target, Member, Hold, IsUnknown, Why,
            Hit.AsReadOnly(), Poss.AsReadOnly(), Touch.AsReadOnly(), PTouch.AsReadOnly(), Cover.AsReadOnly(),
            Shrink.AsReadOnly(), Used.AsReadOnly(), Error, NominalHit?.AsReadOnly(), NominalTouch?.AsReadOnly(), Gap0)
        {
            Joint = Joint.AsReadOnly(),
            JointLayers = JointLayers.AsReadOnly()
        };
    }
}
