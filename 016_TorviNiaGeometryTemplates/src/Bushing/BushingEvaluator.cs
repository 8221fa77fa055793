using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>
/// The one bushing evaluator. The side panel and the engine's auto-generation
/// both call <see cref="Evaluate"/> and read <see cref="BushingEvaluation.Issues"/>:
/// two key paths, one body. A structural or parameter problem is reported through
/// <see cref="BushingEvaluation.Issues"/> and the record state.
///
/// The geometry lands in this order, and <see cref="Compute"/> is that order built
/// up rather than asserted: the template entry or the first fatal rule stops the
/// evaluation before anything is produced; the analytic rows and the wall
/// minimum are checked before the mesh is built; the mesh and its topology read
/// back next; the exact signature last.
/// </summary>
public static class BushingEvaluator
{
    public static BushingEvaluation Evaluate(
        BushingInputs inputs, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        token.ThrowIfCancellationRequested();
        
        BushingSpec spec = BushingParameterResolver.Resolve(inputs.Values, inputs.Raw);
        
        // The spec rides the inputs through every key path. The result is cached
        // only when no test hook or geometry override is active.
        Core core;
        try
        {
            // Cached results are keyed only by the inputs, and the token is captured in the
            // factory. A hook or override that changes the outcome would otherwise poison the
            // cache for later calls.
            core = Cacheable(inputs)
                ? BushingGeometryCache.Result(
                    BushingGeometryCache.ResultKey(inputs), () => Compute(inputs, spec, token), inputs.Store)
                : Compute(inputs, spec, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation has to escape the guard below. Otherwise a cancelled run would be
            // turned into an Internal issue and reported in the panel as if it were a fault.
            throw;
        }
        catch (Exception ex)
        {
            // A seam behind the evaluator failing anyway. The panel reports it
            // and stays usable.
            core = new Core
            {
                Issues = [BushingIssueCodes.Internal(ex.Message)],
                Early = true,
                InternalError = ex.ToString(),
            };
        }

        // A cancellation that arrives while the geometry was being computed
        // discards the result instead of assembling it.
        token.ThrowIfCancellationRequested();
        return Assemble(inputs, spec, core);
    }

    public static BushingEvaluation Evaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        CancellationToken token = default)
            => Evaluate(BushingInputs.Of(values, raw), token);

    /// <summary>
    /// The joined evaluation off the UI thread. The geometry pass does the
    /// booleans and the remesh; running <see cref="Evaluate"/> on the dispatcher
    /// would block the thread the keyboard rides.
    /// </summary>
    public static Task<BushingEvaluation> EvaluateAsync(
        BushingInputs inputs, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return Task.Run(() => Evaluate(inputs, token), token);
    }

    /// <summary>
    /// Live switch outcome for the switch-time library query: a full evaluation
    /// of the proposed values, reduced to the envelope size and the error count.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, BushingSwitchEvaluation>
        SwitchEvaluator(BushingInputs? context = null)
        => values =>
        {
            // Raw is cleared so that stale raw text from the context cannot override the proposed
            // values during a switch preview.
            BushingInputs inputs = context is null
                ? BushingInputs.Of(values)
                : context with { Values = values, Raw = null };
            BushingEvaluation evaluation =
                Evaluate(inputs, CancellationToken.None);
            return new BushingSwitchEvaluation(
                evaluation.EnvelopeSize, evaluation.Errors.Count());
        };

    public static void ClearCaches()
    {
        BushingGeometryCache.Clear();
        // Both caches are cleared together, so a later evaluation cannot pair a fresh geometry
        // with a stale identity or the reverse.
        BushingGenerator.ClearIdentityCache();
    }

    /// <summary>
    /// Test hooks and a geometry test override bypass the cache.
    /// </summary>
    private static bool Cacheable(BushingInputs inputs)
        => inputs.Hooks is null && !BushingGeometryRules.HasTestOverride;

    /// <summary>
    /// The order is part of the contract. The template gate comes first, then the rule, then
    /// structure and field rows. After those come the test fault, the analytic rows and the stop
    /// check, then the build, remesh, topology and readback, and finally size, fit and path. Each
    /// early return skips everything after it.
    /// </summary>
    private static Core Compute(BushingInputs inputs, BushingSpec spec, CancellationToken token)
    {
        BushingEvaluationHooks? hooks = inputs.Hooks;   // a test `throw` precedes real work
        List<BushingIssue> issues = [];
        
        // A record whose `tpl` is not the shipped library body gets neither the
        // checks nor a measurement. One row is the whole comparison.
        if (inputs.Values.ContainsKey("tpl")
            && BushingParameterResolver.T(inputs.Values, "tpl") != "E02")
        {
            // The aggregate issue without a field comes first; any structural
            // issue of the same code is the fallback.
            BushingStructureIssue stop =
                spec.StructureIssues.FirstOrDefault(i => i.Code == "structBad" && i.Field is null)
                ?? spec.StructureIssues.First(i => i.Code == "structBad");
            // Only a record whose tpl is present and differs from E02 reaches this branch. Every
            // other structural check is skipped, so the single structBad issue is the whole
            // report. Early with IsE02 false keeps Assemble from adding J01 findings and the fit
            // and pose fingerprints.
            return new()
            {
                Issues = [BushingIssueCodes.Make("error", stop.Code, stop.Message)],
                Early = true,
                IsE02 = false,
            };
        }

        int rule = inputs.EffectiveRule;
        if (!BushingGeometryRules.IsKnown(rule))
        {
            return new()
            {
                Issues = [BushingIssueCodes.GeoRule(rule)],
                Early = true,
                RuleKnown = false,
            };
        }

        foreach (BushingStructureIssue issue in spec.StructureIssues)
        {
            issues.Add(BushingIssueCodes.FromStructure(issue));
        }

        foreach (BushingFieldError error in spec.FieldIssues)
        {
            issues.Add(BushingIssueCodes.FromField(error));
        }

        // Placed after the structure and field rows, so a test fault exercises the guard in
        // Evaluate only when the record got past the template and rule gates.
        if (hooks?.Throw is { } fault)
        {
            // Through the guard: a test seam failing behind the evaluator.
            throw new InvalidOperationException(fault);
        }

        BushingChain chain = spec.Chain;
        BushingGeometryChecks analytic = BushingChecks.Analytic(
            chain, new HashSet<string>(spec.FieldErrors.Keys, StringComparer.Ordinal));
        foreach (BushingCheckRow row in analytic.Rows)
        {
            issues.Add(BushingIssueCodes.FromRow(row));
        }

        token.ThrowIfCancellationRequested();

        // Stops geometry and everything behind it: an unreadable field or a panel
        // over its wall. The rows above carry the attribution already.
        if (spec.FieldIssues.Any(e => e.StopsGeometry) || !analytic.GeometryOk || issues.Any(i => i.Hard))
        {
            // Early returns leave Drawable false, so Assemble records BushingRecordFacts.None and
            // adds no J01, unverified, fit or pose findings.
            return new()
            {
                Issues = issues,
                Early = true,
                Checks = analytic.Rows,
                Wall = analytic.Wall,
            };
        }

        // The rule's variant reshapes the built mesh; the geometry itself comes
        // from the cache when the inputs allow it.
        Func<CadMeshData, CadMeshData>? variant = BushingGeometryRules.Variant(rule);
        BushingGeometry pipeline = Cacheable(inputs)
            ? BushingGeometryCache.Geometry(chain, rule, inputs.Store, token)
            : BushingGeometryCache.Build(chain, token);
        BushingSolidResult built = pipeline.Solid;
        // The role's registered body name — mesh and island issues name the
        // member, never a sub-list.
        string member = BushingTemplateDefinition.RoleBodyName(spec.Structure);
        if (!built.Supported)
        {
            // Only added when nothing upstream already failed. That keeps the unsupported-mesh
            // line from doubling an earlier error, while a record with no other error still gets
            // at least one.
            if (!issues.Any(i => i.IsError))
            {
                issues.Add(BushingIssueCodes.Make(
                    "error",
                    "meshInvalid",
                    BushingGeometryText.T("bsi.meshUnsupported", member, string.Join(BushingGeometryText.T("bss.clause.sep"), built.Problems.Take(2)))));
            }

            return new()
            {
                Issues = issues,
                Early = true,
                Checks = analytic.Rows,
                Wall = analytic.Wall,
                Solid = built,
            };
        }

        
        // A test mesh hook takes precedence over the rule's variant.
        BushingSolidResult solid = built;
        // A hook of null falls through to the variant, and a rule with no variant leaves the built
        // solid untouched.
        Func<CadMeshData, CadMeshData>? effect = hooks?.Mesh ?? variant;
        if (effect is not null)
        {
            // Remesh rebuilds the check, topology, box, signature and indexed mesh from the
            // reshaped mesh. The readback is then re-read against that mesh, so everything from
            // here on judges the body that is actually returned, not the one the cache built.
            pipeline = BushingGeometryCache.WithReadback(chain, Remesh(solid, effect(solid.Mesh)));
            solid = pipeline.Solid;
        }

        // The check rides the solid: `Remesh` constructs a fresh one, so holding it in the evaluator could never agree with
        // the mesh under it.
        BushingMeshCheck? check = solid.Check;
        // An invalid mesh skips the island count, because Components is not meaningful for a
        // broken topology. Only a valid solid with anything other than exactly one component is
        // reported as islands.
        if (!solid.Valid)
        {
            // The line keeps its concrete faults; a solid with no mesh check
            // collapses to the summary problems.
            issues.Add(check is null
                ? BushingIssueCodes.Make("error", "meshInvalid",
                    BushingGeometryText.T("bsi.meshInvalid", member, string.Join(BushingGeometryText.T("bss.clause.sep"), solid.Problems.Take(2))))
                : BushingIssueCodes.MeshInvalid(member, check));
        }
        else if (solid.Components != 1)
        {
            issues.Add(BushingIssueCodes.Island(member, solid.Components));
        }

        BushingReadbackResult? readback = pipeline.Readback;
        // Readback issues need both the result and its verdict. If either is missing, no readback
        // line is added.
        if (readback is not null && pipeline.Verdict is { } verdict)
        {
            issues.AddRange(BushingIssueCodes.Readback(verdict, readback));
        }

        token.ThrowIfCancellationRequested();
        
        List<BushingIssueCodes.Component> components = Components(spec, solid, member);

        // The product outer is one summary fact.
        HandStampBox3 productBox = components
            .Where(x => x.InProduct)
            .Select(x => x.Box)
            .Aggregate(BushingEnvelope.Union);

        // A test pose overrides the library pose.
        BushingTestPose pose = hooks?.Pose ?? ProjectPose(spec);
        IReadOnlyList<double> poseSize = BushingEnvelope.SizeOf(BushingEnvelope.Box(solid.Mesh, pose.Matrix));

        // The final axis-aligned size of the product, the solid body and the
        // posed body.
        EngineeringSizeReport sizeReport = EngineeringSizePolicy.Evaluate(
            "engineering-parts.bushing",
            productBox.Size,
            new[] { ("bushing", solid.Size) },   // the solid body only
            new[] { (pose.Id, poseSize) });

        // Checking order: structure rows, the mesh pair, size, fit, path.
        issues.AddRange(BushingIssueCodes.Size(sizeReport, components, productBox, member, chain.IsS02, pose.Id, pose.Name));
        issues.Add(BushingIssueCodes.Budget(productBox.Size));

        // Fit matrix + path/exit on fixed analytic poses.
        BushingFitResult fit = BushingChecks.EvaluateFit(chain);
        issues.AddRange(BushingIssueCodes.Fit(chain, fit));
        
        // A coverage hook of null or empty is evaluated normally. Only a non-empty hook marks the
        // path issues as coverage-driven.
        IReadOnlyList<BushingPathRow> path = BushingPath.Evaluate(chain, hooks?.Coverage);
        // The path is attached after the fit issues were emitted, so the fit findings above are
        // based on the fit matrix alone.
        fit = BushingChecks.AttachPath(fit, path);
        issues.AddRange(BushingIssueCodes.Path(chain, path, hooks?.Coverage is { Count: > 0 }));
        
        return new()
        {
            Issues = issues,
            Checks = analytic.Rows,
            Wall = analytic.Wall,
            Solid = solid,
            MeshCheck = check,
            Readback = pipeline.Readback,
            Verdict = pipeline.Verdict,
            Drawable = true,
            Components = components,
            ProductBox = productBox,
            Pose = pose,
            PoseSize = poseSize,
            SizeReport = sizeReport,
            Fit = fit,
            Path = path,
        };
    }

    /// <summary>
    /// The evidence matrix: the solid, the shaft and the mount, each one box,
    /// nothing joined.
    /// </summary>
    private static List<BushingIssueCodes.Component> Components(
        BushingSpec spec, BushingSolidResult solid, string member)
    {
        BushingChain chain = spec.Chain;
        IReadOnlyDictionary<string, string> errors = spec.FieldErrors;
        List<BushingIssueCodes.Component> components =
        [
            new("bushing", member, "Print", solid.Box, InProduct: true),
        ];

        // Each reference body is added only when it is switched on and none of its own fields
        // failed to parse. A bad field drops the box instead of sizing it from a fallback value.
        if (chain.Shaft is { On: true } shaft
            && !errors.ContainsKey("shaftRef.diameter")
            && !errors.ContainsKey("shaftRef.length")
            && !errors.ContainsKey("shaftRef.startZ"))
        {
            double rs = shaft.Rs;
            components.Add(new(
                "shaft",
                BushingGeometryText.T(shaft.InProduct ? "bsi.comp.shaftProd" : "bsi.comp.shaftRef"),
                shaft.InProduct ? "Purchased" : "Reference",
                new(-rs, rs, -rs, rs, shaft.Zs, shaft.Z1),
                shaft.InProduct));
        }

        if (chain.Mount is { On: true } mount
            && !errors.ContainsKey("mountRef.boreDiameter")
            && !errors.ContainsKey("mountRef.thickness")
            && !errors.ContainsKey("mountRef.supportOuterDiameter")
            && !errors.ContainsKey("mountRef.faceZ"))
        {
            double rs = mount.Rsup;
            components.Add(new(
                "mount",
                BushingGeometryText.T("bsi.comp.mount"),
                "Reference",
                new(-rs, rs, -rs, rs, mount.FaceZ, mount.Z1),
                InProduct: false));
        }

        return components;
    }

    /// <summary>Project transform from the library pose.</summary>
    private static BushingTestPose ProjectPose(BushingSpec spec)
    {
        BushingPose q = BushingTemplateDefinition.PoseDef(spec.Pose);
        return new BushingTestPose(q.Id, q.Name, q.Matrix);
    }

    /// <summary>
    /// Swap the mesh and refresh everything the solid's own construction derives
    /// from it. Left behind, the checks ride the proven mesh, the signature keeps
    /// its value while the body under it changes, and the envelope says
    /// <c>Drawable</c> over a solid that no longer supports that answer.
    /// </summary>
    private static BushingSolidResult Remesh(BushingSolidResult solid, CadMeshData mesh)
    {
        BushingMeshCheck check = BushingSolid.Check(mesh);
        BushingMeshTopology topology = check.Topology;
        return solid with
        {
            Mesh = mesh,
            Valid = check.Valid,
            Components = topology.Components,
            Volume = topology.Volume,
            Box = topology.Box,
            Signature = check.Valid ? PlanterGeometry.LocalFingerprint(mesh) : string.Empty,
            Problems = check.Problems,
            Faults = check.Faults,
            Check = check,
            Indexed = BushingIndexedMesh.FromMesh(mesh),
        };
    }

    private static BushingEvaluation Assemble(
        BushingInputs inputs, BushingSpec spec, Core core)
    {
        BushingJ01Result j01 = BushingParameterResolver.J01State(spec, inputs.FitProfiles, inputs.FitService);
        // The cached Core list is copied, because Core may be shared across evaluations through
        // the cache and must not be mutated.
        List<BushingIssue> issues = [.. core.Issues];
        // J01 and the real-world-unverified note are appended on every evaluation, including cache
        // hits. That is why they are kept out of the cacheable Core.
        if (!core.Early)
        {
            issues.AddRange(BushingIssueCodes.J01(j01, inputs.FitService));
            issues.Add(BushingIssueCodes.RealUnverified());
        }

        // Clean is computed after the record-wide findings are added, so a J01 error also marks
        // the record as not clean.
        bool clean = !issues.Any(i => i.IsError);
        // An empty signature, for example from a remeshed solid that failed its check, is treated
        // like no signature. That way the record facts and the pose fingerprint never key on an
        // empty string.
        string? membersFingerprint = core.Solid?.Signature is { Length: > 0 } signature ? signature : null;
        BushingRecordFacts facts = core.Drawable
            ? new BushingRecordFacts(membersFingerprint, clean)
            : BushingRecordFacts.None;
        Dictionary<string, BushingEvidence> records = BushingTemplateDefinition.RecordKinds.ToDictionary(
            k => k,
            k => BushingParameterResolver.RecordState(inputs.Values, facts, k, inputs.Raw, inputs.OfficialSignature),
            StringComparer.Ordinal);
        BushingEvaluation evaluation = new()
        {
            Inputs = inputs,
            Spec = spec,
            Rule = inputs.EffectiveRule,
            RuleKnown = core.RuleKnown,
            IsE02 = core.IsE02,
            Checks = core.Checks,
            Wall = core.Wall,
            Solid = core.Solid,
            MeshCheck = core.MeshCheck,
            Readback = core.Readback,
            ReadbackVerdict = core.Verdict,
            Drawable = core.Drawable,
            Components = core.Components,
            ProductBox = core.ProductBox,
            ProjectPose = core.Pose,
            PoseSize = core.PoseSize,
            SizeReport = core.SizeReport,
            Fit = core.Fit,
            Path = core.Path,
            J01 = j01,
            Records = records,
            Issues = issues,
        };
        // Early evaluations have no fit or pose fingerprint. An early failure never produces a
        // fingerprint that could match a complete one.
        evaluation.FitFingerprint = core.Early ? null : BushingParameterResolver.FitFingerprint(spec);
        evaluation.PoseFingerprint = core.Early
            ? null
            : BushingParameterResolver.PoseFingerprint(spec, membersFingerprint);
        evaluation.InternalError = core.InternalError;
        // Any test hook, geometry override or fixture spec marks the evaluation, even when the
        // result matches a real one.
        evaluation.Fixture = inputs.HasTestHooks
            || BushingGeometryRules.HasTestOverride || spec.IsFixture;

        // The shared status presentation model. The evaluation already holds the
        // side panel's exact issues and signature, so the statuses cannot split
        // away from the panel.
        evaluation.Status = BushingStatusBuilder.Build(evaluation, inputs.Device);
        return evaluation;
    }

    /// <summary>
    /// The cacheable geometry result: everything but the record-wide findings,
    /// which <see cref="Assemble"/> adds on each evaluation.
    /// </summary>
    private sealed record Core
    {
        public IReadOnlyList<BushingIssue> Issues { get; init; } = [];
        public bool Early { get; init; }
        /// <summary>
        /// These defaults describe a normal run. Only the template gate sets IsE02 false, and only
        /// the rule gate sets RuleKnown false.
        /// </summary>
        public bool RuleKnown { get; init; } = true;
        public bool IsE02 { get; init; } = true;
        public IReadOnlyList<BushingCheckRow> Checks { get; init; } = [];
        public BushingWallMinimum Wall { get; init; }
        public BushingSolidResult? Solid { get; init; }
        public BushingMeshCheck? MeshCheck { get; init; }
        public BushingReadbackResult? Readback { get; init; }
        public BushingReadbackVerdict? Verdict { get; init; }
        public bool Drawable { get; init; }
        public IReadOnlyList<BushingIssueCodes.Component> Components { get; init; } =
            [];
        public HandStampBox3? ProductBox { get; init; }
        public BushingTestPose Pose { get; init; }
        public IReadOnlyList<double> PoseSize { get; init; }
        public EngineeringSizeReport SizeReport { get; init; }
        public BushingFitResult Fit { get; init; }
        public IReadOnlyList<BushingPathRow> Path { get; init; } = [];
        public string? InternalError { get; init; }
    }
}
