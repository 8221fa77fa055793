/*
 * Evaluates a bearing housing from collected parameter values and builds one evaluation object. A
 * spec is resolved first. Compute then runs a chain of gates: rule check, structure and range
 * issues, analytic checks, per-member solids, then envelopes, contact, and the optional path and
 * tool checks. It stops early at the first gate that fails. Without hooks, the Core result is
 * shared through the geometry cache under CoreKey; with hooks it is always recomputed. Assemble
 * then adds the J03 issues, record evidence and fingerprints on every call, and builds the status
 * line last.
 */
using System.Globalization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// 把采集好的参数值评估成完整的 <see cref="BearingHousingEvaluation"/>：
/// 解算、深度闸门、各零件的实体、包络、接触、路径与刀具校核，以及 J03。
///
/// 这是一段纯计算，按值重入安全、无副作用，因而可在后台线程跑；
/// 自己不创建线程（<see cref="EvaluateAsync"/> 只是交给线程池）。
/// </summary>
public static class BearingHousingEvaluator {
    /// <summary>
    /// Intermediate result that the cache stores. Each field has an empty default, so Assemble can
    /// copy all of them whatever gate Compute stopped at. Early marks any stop before the full
    /// geometry. RuleKnown is set to false only on the unknown-rule path.
    /// </summary>
    private sealed record Core {
        public IReadOnlyList<BearingHousingIssue> Issues { get; init; } = Array.Empty<BearingHousingIssue>();
        public bool Early { get; init; }
        public bool RuleKnown { get; init; } = true;
        public IReadOnlyList<BearingHousingCheckRow> Checks { get; init; } = Array.Empty<BearingHousingCheckRow>();
        public IReadOnlyList<BearingHousingCheckRow> SizeRows { get; init; } = Array.Empty<BearingHousingCheckRow>();
        public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();
        public bool Drawable { get; init; }
        public IReadOnlyDictionary<string, BearingHousingMemberCells> Cells { get; init; } =
            new Dictionary<string, BearingHousingMemberCells>(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, BearingHousingSolidResult> Solids { get; init; } =
            new Dictionary<string, BearingHousingSolidResult>(StringComparer.Ordinal);
        public BearingHousingProductEnvelope? Product { get; init; }
        public IReadOnlyList<BearingHousingMemberEnvelope> MemberEnvelopes { get; init; } = Array.Empty<BearingHousingMemberEnvelope>();
        public IReadOnlyList<BearingHousingContactResult> Contact { get; init; } = Array.Empty<BearingHousingContactResult>();
        public IReadOnlyList<BearingHousingHardwareItem> Hardware { get; init; } = Array.Empty<BearingHousingHardwareItem>();
        public IReadOnlyList<BearingHousingPathRow> Path { get; init; } = Array.Empty<BearingHousingPathRow>();
        public IReadOnlyList<BearingHousingToolResult> Tools { get; init; } = Array.Empty<BearingHousingToolResult>();
        public bool PathChecked { get; init; }
        public string? InternalError { get; init; }
    }

    /// <summary>
    /// Evaluation order is: resolve the spec, get the Core from the cache or compute it, then
    /// assemble. Cancellation is checked before the spec is resolved and again before assembly.
    /// </summary>
    public static BearingHousingEvaluation Evaluate(
        BearingHousingInputs inputs,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(inputs);
        token.ThrowIfCancellationRequested();
        // The spec is resolved on every call, outside the cache, because Assemble needs it even
        // when the Core comes from the cache.
        BearingHousingSpec spec = BearingHousingParameterResolver.Resolve(inputs.Values, inputs.Raw);

        Core core;
        try {
            // CoreKey does not cover hooks, so a hooked run computes directly. This keeps hooked
            // results out of the shared cache entry.
            core = inputs.Hooks is null
                ? BearingHousingGeometryCache.Result(CoreKey(inputs), () => Compute(inputs, spec, token), inputs.Store)
                : Compute(inputs, spec, token);
        } catch (OperationCanceledException) {
            // Cancellation is rethrown unchanged, so it never turns into an internal-error issue
            // below.
            throw;
        } catch (Exception ex) {
            // 不吞掉：显式报一条内部错误，保留原异常文本
            BearingHousingIssue issue = BearingHousingIssueCodes.Make("error", "internal",
                BearingHousingIssueCodes.T("bhi.internal", ex.Message));
            // Marking the result Early makes Assemble skip the J03 issues and the fingerprints.
            // ToString keeps the full exception text, including the stack trace.
            core = new Core { Issues = new[] { issue }, Early = true, InternalError = ex.ToString() };
        }
        // 若已作废就不再组装
        token.ThrowIfCancellationRequested();
        // Assemble is not cached, because J03 depends on FitProfile and FitService, which CoreKey
        // does not include.
        return Assemble(inputs, spec, core);
    }

    /// <summary>用现成的取值与原始输入图直接评估（不经模型）。</summary>
    public static BearingHousingEvaluation Evaluate(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null,
        CancellationToken token = default) => Evaluate(BearingHousingInputs.Of(values, raw), token);

    /// <summary>后台求一遍整张表。</summary>
    public static Task<BearingHousingEvaluation> EvaluateAsync(
        BearingHousingInputs inputs,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(inputs);
        // Because the token is also passed to Task.Run, a token that is already cancelled ends the
        // task without Evaluate ever running.
        return Task.Run(() => Evaluate(inputs, token), token);
    }

    /// <summary>
    /// 方案栏扫描用的评估子。有上下文时沿用它，只换取值、丢弃原始输入图。
    /// </summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, BearingHousingSwitchEvaluation>
        SwitchEvaluator(BearingHousingInputs? context = null) =>
        values => {
            // The context's raw input map is dropped because the scanned values replace the
            // context's values.
            BearingHousingInputs scan = context is null
                ? BearingHousingInputs.Of(values)
                : context with { Values = values, Raw = null };
            BearingHousingEvaluation e = Evaluate(scan);
            // Size is null whenever Compute stopped early, since Product is set only on the full
            // path.
            return new BearingHousingSwitchEvaluation(e.Product?.Size, e.Errors.Count());
        };

    /// <summary>清空几何缓存与身份缓存。</summary>
    public static void ClearCaches() {
        // Both caches are cleared together.
        BearingHousingGeometryCache.Clear();
        BearingHousingGenerator.ClearIdentityCache();
    }

    /// <summary>
    /// 解算结果的缓存键：有效规则号 + 规则是否已知 + 路径口径 + 规范化后的值文本。
    /// </summary>
    internal static string CoreKey(BearingHousingInputs inputs) {
        // For example, known rule 3 with path checks on gives "e|3:k|p|" followed by the canonical
        // value text. The token and the hooks are not part of the key.
        int chosen = inputs.EffectiveRule;
        return "e|" + chosen.ToString(CultureInfo.InvariantCulture)
               + (BearingHousingGeometryRules.IsKnown(chosen) ? ":k" : ":u") + "|"
               + (inputs.NoPath ? "np" : "p") + "|"
               + BearingHousingParameterResolver.Canonical(inputs.Values, inputs.Raw);
    }

    private static Core Compute(BearingHousingInputs inputs, BearingHousingSpec spec, CancellationToken token) {
        BearingHousingEvaluationHooks? hooks = inputs.Hooks;
        // This hook makes Compute throw, and Evaluate then reports the exception as an internal
        // issue.
        if (hooks?.Throw is { } toThrow) throw new InvalidOperationException(toThrow);
        List<BearingHousingIssue> issues = [];
        // Add ignores null, so rows and path entries that produce no issue are skipped.
        void Add(BearingHousingIssue? issue) { if (issue is not null) issues.Add(issue); }

        // 深度闸门：几何解算与几何相关校核都要等它
        int rule = inputs.EffectiveRule;
        // With an unknown rule nothing else is checked. The Core carries only the geoRule issue
        // and RuleKnown set to false.
        if (!BearingHousingGeometryRules.IsKnown(rule)) {
            Add(BearingHousingIssueCodes.Make("error", "geoRule",
                BearingHousingIssueCodes.T("bhi.geoRule", rule.ToString(CultureInfo.InvariantCulture))));
            return new Core { Issues = issues, Early = true, RuleKnown = false };
        }
        foreach (BearingHousingStructureIssue si in spec.StructureIssues) {
            string code = si.Code,
                level = BearingHousingTemplateDefinition.Issue(code)?.Level is { } l && l != "check" ? l : "error";
            // Hard is copied over because the hardError gate below checks it.
            Add(BearingHousingIssueCodes.Make(level, code, si.Message) with { Hard = si.Hard });
        }
        // Only active keys with field errors are reported as range issues. Errors on inactive
        // fields still count in InvalidKeys and in geometryBroken.
        foreach (string k in spec.ActiveKeys.Where(spec.FieldErrors.ContainsKey))
            Add(BearingHousingIssueCodes.Make("error", "range",
                BearingHousingParameterResolver.FieldIssueMessage(k, spec.FieldErrors[k]), k,
                BearingHousingTemplateDefinition.DependencyLayer(BearingHousingTemplateDefinition.FieldDependency(k))));

        BearingHousingChain chain = spec.Chain;
        // Analytic checks run before the gate, so their rows are kept even when geometry is
        // skipped.
        IReadOnlyList<BearingHousingCheckRow> checks = BearingHousingChecks.Analytic(new BearingHousingCheckInput {
            Chain = chain,
            InvalidKeys = new HashSet<string>(spec.FieldErrors.Keys, StringComparer.Ordinal),
            FieldLabel = BearingHousingTemplateDefinition.FieldLabel,
            FitMode = spec.FitMode,
            Shaft = new BearingHousingShaftReference(spec.ShaftUse, spec.ShaftProduct,
                spec.Number("env.shaft.d"),
                spec.Number("env.shaft.L"),
                spec.Number("env.shaft.y0")),
            MountScope = new BearingHousingMountScope(spec.MountWithWorkpiece, spec.MountBasis),
            ToolKnown = spec.ToolKnown,
        });
        foreach (BearingHousingCheckRow c in checks) Add(BearingHousingIssueCodes.FromRow(c));
        token.ThrowIfCancellationRequested();

        // Written as !(Rb > 1e-9), degenerate is also true when Rb is NaN.
        bool geometryBroken = spec.FieldErrors.Keys.Any(k => BearingHousingTemplateDefinition.FieldDependency(k) == "geo"),
                hardError = issues.Any(i => i.IsError && i.Hard),
                degenerate = !(chain.Rb > 1e-9);
        if (geometryBroken || hardError || !chain.Bearing.Ok || degenerate) {
            // brgUnk is added only if neither brgUnk nor specUnres has already been reported, so
            // an unresolved bearing yields one issue.
            if (!chain.Bearing.Ok
                && !issues.Any(i => i.Code == "brgUnk" || i.Code == "specUnres"))
                Add(BearingHousingIssueCodes.Make("error", "brgUnk", BearingHousingIssueCodes.T("bhi.brgUnk")));
            return new Core { Issues = issues, Early = true, Checks = checks };
        }

        Dictionary<string, BearingHousingMemberCells> cells = new(StringComparer.Ordinal);
        Dictionary<string, BearingHousingSolidResult> solids = new(StringComparer.Ordinal);
        // Members are built in spec order. A member dropped by the hook never enters solids, and
        // the check below reports it as missing.
        foreach (string role in spec.Members) {
            if (hooks?.DropMembers is { } drop && drop.Contains(role)) continue;
            // Without hooks, the member geometry comes from the cache under the rule and store.
            // With hooks it is built fresh by Build.
            BearingHousingMemberGeometry g = hooks is null
                ? BearingHousingGeometryCache.Member(chain, role, rule, inputs.Store, token)
                : Build(chain, role, token);
            // For an unsupported solid, the issue lists each distinct zone whose Y segment has a
            // loft problem, and the member is left out of cells and solids.
            if (!g.Solid.Supported) {
                IEnumerable<string> zones = g.Cells.YSegments.Where(s => s.LoftProblem is not null)
                    .Select(s => s.Zone).Distinct(StringComparer.Ordinal);
                Add(BearingHousingIssueCodes.Make("error", "geomUnsupported",
                    BearingHousingIssueCodes.T("bhi.geomUnsupported",
                        BearingHousingTemplateDefinition.RoleName(role, spec.Structure), string.Join("、", zones))));
                continue;
            }
            BearingHousingSolidResult solid = g.Solid;
            // The Mesh hook replaces the mesh and runs the solid check again. An invalid recheck
            // clears Signature, which removes the member from the signatures in Assemble.
            if (hooks?.Mesh is { } remesh) {
                HandStampSolidResult check = HandStampSolid.Check(
                    remesh(role, rule, solid.Mesh), [], token);
                solid = solid with {
                    Mesh = check.Mesh, Valid = check.Valid, Components = check.Components,
                    Volume = check.Volume, Box = check.Box,
                    Signature = check.Valid ? check.Signature : string.Empty,
                    Problems = check.Problems, Faults = check.Faults,
                };
            }
            // Cells and solids are recorded even for invalid meshes, so an early result can still
            // show them.
            cells[role] = g.Cells;
            solids[role] = solid;
            // An invalid mesh reports at most two reasons, taking problems before faults. A valid
            // mesh with, say, 2 components gets an island error instead.
            if (!solid.Valid) {
                string reason = string.Join("；", (solid.Problems.Count > 0 ? solid.Problems : solid.Faults).Take(2));
                Add(BearingHousingIssueCodes.Make("error", "meshInvalid",
                    BearingHousingIssueCodes.T("bhi.meshInvalid",
                        BearingHousingTemplateDefinition.RoleName(role, spec.Structure), reason)));
            } else if (solid.Components != 1)
                Add(BearingHousingIssueCodes.Make("error", "island",
                    BearingHousingIssueCodes.T("bhi.island",
                        BearingHousingTemplateDefinition.RoleName(role, spec.Structure), solid.Components.ToString(CultureInfo.InvariantCulture))));
        }
        // Once any geomUnsupported issue exists, memberMissing is suppressed for every member, not
        // only for the unsupported one.
        foreach (string role in spec.Members) {
            if (solids.ContainsKey(role)) continue;
            if (!issues.Any(i => i.Code == "geomUnsupported")) {
                Add(BearingHousingIssueCodes.Make("error", "memberMissing",
                    BearingHousingIssueCodes.T("bhi.memberMissing",
                        BearingHousingTemplateDefinition.RoleName(role, spec.Structure))));
            }
        }
        // Members keep spec order. If any member is missing or any mesh has no vertices, the
        // result returns early without envelopes or paths.
        List<string> members = spec.Members.Where(solids.ContainsKey).ToList();

        // 缺件或有空网格时只交出已建的零件，不做包络与路径
        if (members.Count != spec.Members.Count || !members.All(r => solids[r].Mesh.Vertices.Length != 0))
            return new Core {
                Issues = issues, Early = true, Checks = checks, Members = members, Cells = cells, Solids = solids,
            };

        token.ThrowIfCancellationRequested();
        // The second argument is the inverse of MountWithWorkpiece.
        IReadOnlyList<BearingHousingHardwareItem> hardware = BearingHousingHardwareLayout.Of(chain, !spec.MountWithWorkpiece);
        // The envelope parts combine the hardware layout with the shaft envelope taken from the
        // spec.
        IReadOnlyList<BearingHousingEnvelopePart> parts = BearingHousingHardwareLayout.EnvelopeParts(chain, hardware,
            BearingHousingEnvelope.Shaft(spec));
        // The product envelope combines every member solid with those parts.
        BearingHousingProductEnvelope product = BearingHousingEnvelope.Product(spec, solids, parts);
        List<BearingHousingMemberEnvelope> memberEnvelopes = members.Select(r => BearingHousingEnvelope.Member(spec, solids[r])).ToList();
        // Size rows are kept in the result and also turned into issues.
        IReadOnlyList<BearingHousingCheckRow> sizeRows = BearingHousingEnvelope.Rows(spec, product, memberEnvelopes);
        foreach (BearingHousingCheckRow row in sizeRows) Add(BearingHousingIssueCodes.FromRow(row));
        // Contact areas are computed from the chain and each member's cells.
        IReadOnlyList<BearingHousingContactResult> contact = BearingHousingContact.Areas(chain, cells);
        IReadOnlyList<BearingHousingPathRow> path = [];
        IReadOnlyList<BearingHousingToolResult> tools = [];
        // NoPath skips the path and tool checks and leaves PathChecked false. NoPath is also in
        // CoreKey, so both variants are cached separately.
        if (!inputs.NoPath) {
            BearingHousingPathInput pathInput = new BearingHousingPathInput {
                Chain = chain, Members = cells, Hardware = hardware,
                Press = spec.FitMode == "press", Coverage = hooks?.Coverage,
            };
            path = BearingHousingPath.Run(pathInput);
            // Cancellation is checked between the path run and the tool check, since both can take
            // long.
            token.ThrowIfCancellationRequested();
            tools = BearingHousingTools.Check(pathInput);
            foreach (BearingHousingPathIssue issue in BearingHousingPath.Issues(chain, path))
                Add(BearingHousingIssueCodes.FromPath(issue));
            foreach (BearingHousingPathIssue issue in BearingHousingTools.Issues(pathInput, tools))
                Add(BearingHousingIssueCodes.FromPath(issue));
        }
        // This is the only Core that has Drawable set to true and Early left false.
        return new Core {
            Issues = issues, Checks = checks, SizeRows = sizeRows,
            Members = members,
            Drawable = true,
            Cells = cells, Solids = solids, Product = product,
            MemberEnvelopes = memberEnvelopes, Contact = contact, Hardware = hardware,
            Path = path, Tools = tools, PathChecked = !inputs.NoPath,
        };
    }

    /// <summary>
    /// This is the uncached member build used by hooked runs: cells first, then the solid built
    /// from those cells.
    /// </summary>
    private static BearingHousingMemberGeometry Build(BearingHousingChain chain, string role, CancellationToken token) {
        BearingHousingMemberCells cells = BearingHousingCells.Of(chain, role);
        return new BearingHousingMemberGeometry(cells, BearingHousingSolid.Build(cells, token));
    }

    /// <summary>
    /// Assemble runs on every evaluation, whether the Core came from the cache or was computed just
    /// now.
    /// </summary>
    private static BearingHousingEvaluation Assemble(BearingHousingInputs inputs, BearingHousingSpec spec, Core core) {
        // J03 不看上游错误：它只读现有参数、查库
        string reference = spec.J03Reference.Trim();
        // The supplied fit profile is used only if its Key equals the trimmed reference. J03State
        // still receives the untrimmed reference.
        BearingHousingFitProfile? profile = inputs.FitProfile is { } p && p.Key == reference ? inputs.FitProfile : null;
        BearingHousingJ03Result j03 = BearingHousingParameterResolver.J03State(
            spec, spec.J03Reference, profile, inputs.FitService);
        List<BearingHousingIssue> issues = [.. core.Issues];
        if (!core.Early) {
            // The J03 issue is a warning for the Unfit, Geometry, Process and Condition states and
            // info for all others. It is grouped under "J".
            issues.Add(BearingHousingIssueCodes.Make(j03.State is BearingHousingJ03State.Unfit or BearingHousingJ03State.Geometry or BearingHousingJ03State.Process or BearingHousingJ03State.Condition ? "warn" : "info",
                "j03", BearingHousingIssueCodes.T("bhi.j03",
                    BearingHousingParameterResolver.J03StateName(j03.State), j03.Why), null, "J"));
            // A note about the fit service, with its name and reason, is added only when J03
            // reports the service as unconnected.
            if (j03.ServiceUnconnected)
                issues.Add(BearingHousingIssueCodes.Make("info", "j03Svc",
                    BearingHousingIssueCodes.T("bhi.j03Svc",
                        inputs.FitService.Name, j03.ServiceWhy), null, "J"));
            // Every non-early result carries the realUnverified info issue.
            issues.Add(BearingHousingIssueCodes.Make("info", "realUnverified",
                BearingHousingIssueCodes.T("bhi.realUnverified"), null, "R"));
        }
        // noErrors is taken after the J03 issues are added. Those issues are only warn or info, so
        // the flag reflects the errors from Compute.
        bool noErrors = !issues.Any(i => i.IsError);
        // Only solids with a non-empty signature are included, which leaves out meshes that failed
        // the hook recheck.
        Dictionary<string, string> memberSignatures = core.Drawable
            ? core.Solids.Where(s => s.Value.Signature.Length > 0)
                .ToDictionary(s => s.Key, s => s.Value.Signature, StringComparer.Ordinal)
            : [];
        // A result that is not drawable gets None, so record evidence cannot depend on geometry
        // that was never built.
        BearingHousingRecordFacts facts = core.Drawable ? new(memberSignatures, noErrors) : BearingHousingRecordFacts.None;
        // One evidence entry is produced for each record kind, from the values, the facts, the raw
        // inputs and the official signatures.
        Dictionary<string, BearingHousingEvidence> records = BearingHousingTemplateDefinition.RecordKinds.ToDictionary(
            k => k, k => BearingHousingParameterResolver.RecordState(
                inputs.Values, facts, k, inputs.Raw, inputs.OfficialSignatures), StringComparer.Ordinal);
        BearingHousingEvaluation evaluation = new() {
            Inputs = inputs, Spec = spec, Rule = inputs.EffectiveRule,
            RuleKnown = core.RuleKnown, Checks = core.Checks, SizeRows = core.SizeRows, Members = core.Members,
            Drawable = core.Drawable, Cells = core.Cells, Solids = core.Solids, Product = core.Product,
            MemberEnvelopes = core.MemberEnvelopes, Contact = core.Contact, Hardware = core.Hardware,
            Path = core.Path, Tools = core.Tools, PathChecked = core.PathChecked, J03 = j03, Records = records, RecordFacts = facts, Issues = issues,
        };
        // An early result gets no fit fingerprint and an empty pose map. Otherwise there is one
        // pose fingerprint per built member.
        evaluation.FitFingerprint = core.Early ? null : BearingHousingParameterResolver.FitFingerprint(spec);
        evaluation.PoseFingerprints = core.Early
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : core.Members.ToDictionary(r => r, r => BearingHousingParameterResolver.PoseFingerprint(spec, r), StringComparer.Ordinal);
        // InternalError is carried over only from the internal-error Core. All other paths leave
        // it null.
        evaluation.InternalError = core.InternalError;
        // 状态行依赖评估结果里所有已经成型的字段，最后建
        evaluation.Status = BearingHousingStatusBuilder.Build(evaluation, inputs.Device);
        return evaluation;
    }

}
