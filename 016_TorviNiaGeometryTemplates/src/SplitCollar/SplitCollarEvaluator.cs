/*
 * Turns split-collar template parameters into one evaluation. The inputs are snapshotted and
 * resolved into a spec, and Compute then runs a staged pipeline: structure and field checks,
 * analytic checks, geometry build, mesh validation, envelope, fasteners, relations, shaft fit,
 * path and install needs. Compute can stop early and return a partial Core. Results go through the
 * geometry cache only when no hooks or rule overrides are active. Assemble then turns the
 * intermediate Core into a SplitCollarEvaluation, adding closing issues, record states, the
 * fingerprint and the status.
 */
using System.Collections.ObjectModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.SplitCollar;

public static class SplitCollarEvaluator {
  public static SplitCollarEvaluation Evaluate(SplitCollarInputs inputs, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    token.ThrowIfCancellationRequested();
    // Copies both dictionaries into new ordinal-keyed read-only dictionaries, so later caller
    // changes cannot affect this run or its cache key, and lookups such as "output.pose" are
    // case-sensitive.
    inputs = inputs with {
      Values = new ReadOnlyDictionary<string, TemplateParameterValue>(new Dictionary<string, TemplateParameterValue>(inputs.Values, StringComparer.Ordinal)),
      Raw = inputs.Raw == null ? null : new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(inputs.Raw, StringComparer.Ordinal))
    };
    var testPose = TestPoseOf(inputs);
    // When a test pose is selected, the spec is resolved as if output.pose were "flat", and the
    // test pose itself is handed to Compute to drive the envelope instead.
    var spec = testPose == null ? SplitCollarParameterResolver.Resolve(inputs.Values, inputs.Raw) : SplitCollarParameterResolver.Resolve(WithPose(inputs.Values, "flat"), inputs.Raw);
    Core core;
    try {
      // The cached branch passes a null test pose. That loses nothing: Cacheable requires Hooks to
      // be null, and TestPoseOf already returns null in that case.
      core = Cacheable(inputs) ? SplitCollarGeometryCache.Result(SplitCollarGeometryCache.ResultKey(inputs), () => Compute(inputs, spec, null, token), inputs.Store) : Compute(inputs, spec, testPose, token);
    } catch (OperationCanceledException) {
      // Cancellation is rethrown so it is not turned into an internal issue by the general handler
      // below.
      throw;
    } catch (Exception ex) {
      // Any other failure, including the test Throw hook, becomes a single internal issue.
      // Internal set here makes Assemble produce no record states, and the full exception text is
      // kept in InternalError.
      core = new Core { Issues = [SplitCollarIssueCodes.Internal(ex.Message)], Early = true, Internal = true, InternalError = ex.ToString() };
    }
    // Checked again after Compute because a cached result returns without reaching Compute's own
    // cancellation checks.
    token.ThrowIfCancellationRequested();
    return Assemble(inputs, spec, core);
  }

  public static SplitCollarEvaluation Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string>? raw = null, CancellationToken token = default) =>
    Evaluate(SplitCollarInputs.Of(values, raw), token);

  public static Task<SplitCollarEvaluation> EvaluateAsync(SplitCollarInputs inputs, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    // The token is also given to Task.Run, so a token cancelled before the task starts cancels the
    // task without running Evaluate.
    return Task.Run(() => Evaluate(inputs, token), token);
  }

  /// <summary>Resolver 用的評估閉包：每次呼叫重新評估。</summary>
  public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, SplitCollarSwitchEvaluation> SwitchEvaluator(SplitCollarInputs? context = null) => values => {
    // With a context, its hooks and other settings are kept but Values are replaced and Raw is
    // cleared; without one, plain inputs are built from the values alone.
    var inputs = context != null ? context with { Values = values, Raw = null } : SplitCollarInputs.Of(values);
    var evaluation = Evaluate(inputs);
    // Every call runs a full Evaluate, which may still be served from the geometry cache, and
    // reduces it to envelope size plus error count.
    return new SplitCollarSwitchEvaluation(evaluation.EnvelopeSize, evaluation.Errors.Count());
  };

  /// <summary>清除兩層快取。</summary>
  public static void ClearCaches() {
    SplitCollarGeometryCache.Clear();
    // Clears the geometry/result cache and the generator's identity cache together, so neither can
    // serve entries built under the other's stale state.
    SplitCollarGenerator.ClearIdentityCache();
  }

  /// <summary>關係檢查轉問題碼。</summary>
  public static IReadOnlyList<SplitCollarIssue> RelationIssues(IReadOnlyList<SplitCollarRelationRow> rows, bool install) {
    // Bearing rows yield an issue only for Pen or Unres, and Touch or Near bearing rows are
    // dropped. Non-bearing Pen messages also carry MethodText. Touch and Near issues carry no
    // Part. Classes not listed produce nothing.
    ArgumentNullException.ThrowIfNull(rows);
    var issues = new List<SplitCollarIssue>();
    foreach (var row in rows) {
      var pair = row.Pair;
      var dist = SplitCollarRelations.Distance(row);
      if (row.Bearing) {
        if (row.Class == SplitCollarRelationClass.Pen) {
          issues.Add(SplitCollarChecks.Released("relPen", string.Empty, SplitCollarGeometryText.T("sci.relPen.bear", pair, dist), row.Field, "F", install) with { Relation = pair, Part = row.Part });
        } else if (row.Class == SplitCollarRelationClass.Unres) {
          issues.Add(SplitCollarChecks.Released("relUnres", string.Empty, SplitCollarGeometryText.T("sci.relUnres", pair, dist), row.Field, "F", install) with { Relation = pair, Part = row.Part });
        }
        continue;
      }
      switch (row.Class) {
        case SplitCollarRelationClass.Pen:
          issues.Add(SplitCollarChecks.Released("relPen", string.Empty, SplitCollarGeometryText.T("sci.relPen", pair, dist, row.MethodText), row.Field, "F", install) with { Relation = pair, Part = row.Part });
          break;
        case SplitCollarRelationClass.Unres:
          issues.Add(SplitCollarChecks.Released("relUnres", string.Empty, SplitCollarGeometryText.T("sci.relUnres", pair, dist), row.Field, "F", install) with { Relation = pair, Part = row.Part });
          break;
        case SplitCollarRelationClass.Touch:
          issues.Add(SplitCollarChecks.Released("relTouch", string.Empty, SplitCollarGeometryText.T("sci.relTouch", pair), row.Field, "F", install) with { Relation = pair });
          break;
        case SplitCollarRelationClass.Near:
          // The fixed value 0.05 is formatted into the Near message text; it is not compared
          // against dist here.
          issues.Add(SplitCollarChecks.Released("relNear", string.Empty, SplitCollarGeometryText.T("sci.relNear", pair, dist, SplitCollarGeometryText.Js(0.05)), row.Field, "F", install) with { Relation = pair });
          break;
      }
    }
    return issues;
  }

  /// <summary>路徑訊號轉問題碼。</summary>
  public static IReadOnlyList<SplitCollarIssue> PathIssues(SplitCollarPathResult path, bool install) {
    // The "pathStatic" signal skips Released and becomes a gated error regardless of the install
    // flag. Every other signal goes through Released with the install flag and keeps its step key.
    ArgumentNullException.ThrowIfNull(path);
    var issues = new List<SplitCollarIssue>();
    foreach (var signal in path.Signals) {
      if (signal.Code == "pathStatic") {
        issues.Add(SplitCollarIssueCodes.Make("error", signal.Code, signal.Message, signal.Field, signal.Layer) with { Gate = true });
        continue;
      }
      issues.Add(SplitCollarChecks.Released(signal.Code, string.Empty, signal.Message, signal.Field, signal.Layer, install) with { Step = signal.StepKey });
    }
    return issues;
  }

  /// <summary>安裝必要項逐項說明。</summary>
  public static IReadOnlyList<SplitCollarInstallNeed> InstallNeeds(SplitCollarChain c, SplitCollarShaftFit? fit, SplitCollarFastenerChecks? fasteners, IReadOnlyList<SplitCollarRelationRow>? relations, SplitCollarPathResult? path, IReadOnlyList<SplitCollarIssue> issues) {
    // Returns eight needs in a fixed order: shaft, cover, fit, hole, length, bearing, relations,
    // path. A null input makes its need not Ok, with the not-evaluated reason.
    ArgumentNullException.ThrowIfNull(c);
    ArgumentNullException.ThrowIfNull(issues);
    var na = SplitCollarGeometryText.T("scn.why.notEvaluated");
    var shaftSourceOk = SplitCollarTemplateDefinition.SourceKnown(c.Shaft.Source);
    var inst = c.InstallTarget;
    // Collects holeFit and supportDomain issues that are errors, plus their warnings and unknowns
    // when the target is not install. For example, with install false a supportDomain warning
    // enters this list and fails the hole need, while a holeFit warning enters it but does not.
    var deb = issues.Where(i => (i.Code is "holeFit" or "supportDomain") && (i.IsError || (!inst && (i.IsWarning || i.Unknown)))).ToList();
    // The relation reason names at most three Pen or Unres pairs as A↔B. The path reason names
    // every row that is off or whose worst class is Pen or Unres.
    var needs = new List<SplitCollarInstallNeed>
    {
      new(SplitCollarGeometryText.T("scn.shaft"), c.Shaft.On && shaftSourceOk, c.Shaft.On ? (shaftSourceOk ? string.Empty : SplitCollarGeometryText.T("scn.why.srcUnrec")) : SplitCollarGeometryText.T("scn.why.shaftOff")),
      new(SplitCollarGeometryText.T("scn.cover"), fit != null && fit.FullWidth, fit?.CoverageText ?? na),
      new(SplitCollarGeometryText.T("scn.fit"), fit != null && fit.Overlap > 1e-6 && fit.Class is not (SplitCollarRelationClass.Pen or SplitCollarRelationClass.Unres), fit?.Why ?? na),
      new(SplitCollarGeometryText.T("scn.hole"), fasteners != null && !deb.Any(i => i.IsError || i.Code == "supportDomain") && fasteners.Hole.Class != SplitCollarRelationClass.Pen, fasteners?.Hole.Why ?? na),
      new(SplitCollarGeometryText.T("scn.len"), fasteners != null && fasteners.Length.Full, fasteners?.Length.Why ?? na),
      new(SplitCollarGeometryText.T("scn.bear"), fasteners is { BearingComplete: true }, fasteners == null ? na : BearingWhy(fasteners)),
      new(SplitCollarGeometryText.T("scn.rel"), relations != null && !relations.Any(r => r.Class is SplitCollarRelationClass.Pen or SplitCollarRelationClass.Unres), relations == null ? na : string.Join("、", relations.Where(r => r.Class is SplitCollarRelationClass.Pen or SplitCollarRelationClass.Unres).Select(r => r.A + "↔" + r.B).Take(3))),
      new(SplitCollarGeometryText.T("scn.path"), path != null && path.Rows.All(r => !r.Off && r.Worst is not (SplitCollarRelationClass.Pen or SplitCollarRelationClass.Unres)), path == null ? na : string.Join("、", path.Rows.Where(r => r.Off || r.Worst is SplitCollarRelationClass.Pen or SplitCollarRelationClass.Unres).Select(r => r.Name)))
    };
    return needs;
  }

  private static string BearingWhy(SplitCollarFastenerChecks f) {
    // For each bearing entry, the head text and then the nut text are appended only when that side
    // is not full. InFace picks the message carrying its Why, otherwise the partial message. An
    // all-full set trims to empty and reports complete.
    var text = string.Join(" ", f.Bearing.Select(b => (b.Head.Full ? string.Empty : (b.Head.InFace ? SplitCollarGeometryText.T("scn.why.headNone", b.Head.Why) : SplitCollarGeometryText.T("scn.why.headPartial"))) + (b.Nut.Full ? string.Empty : (b.Nut.InFace ? SplitCollarGeometryText.T("scn.why.nutNone", b.Nut.Why) : SplitCollarGeometryText.T("scn.why.nutPartial"))))).Trim();
    return text.Length > 0 ? text : SplitCollarGeometryText.T("scn.why.complete");
  }

  private static SplitCollarTestPose? TestPoseOf(SplitCollarInputs inputs) {
    // Yields null unless hooks list at least one test pose and output.pose holds an enum or text
    // value.
    if (inputs.Hooks?.TestPoses is not { Count: > 0 } || !inputs.Values.TryGetValue("output.pose", out var value) || (value is not TemplateEnumValue and not TemplateTextValue)) return null;
    // Matches by Id against the pose value's invariant string; no match also gives null.
    return inputs.Hooks.TestPoses.FirstOrDefault(t => t.Id == value.ToInvariantString());
  }

  // ── 測試姿態覆寫 ────────────────────
  private static Dictionary<string, TemplateParameterValue> WithPose(IReadOnlyDictionary<string, TemplateParameterValue> values, string pose) =>
    SplitCollarParameterResolver.Apply(values, new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["output.pose"] = new TemplateEnumValue(pose) });

  // ── 計算 ──────────────────────────

  private static bool Cacheable(SplitCollarInputs inputs) => inputs.Hooks == null && !SplitCollarGeometryRules.HasTestOverride;

  private static Core Compute(SplitCollarInputs inputs, SplitCollarSpec spec, SplitCollarTestPose? testPose, CancellationToken token) {
    var hooks = inputs.Hooks;
    var issues = new List<SplitCollarIssue>();
    // A foreign spec stops at once with one error built from the first field-less structBad issue,
    // falling back to any structBad. IsE03 false here later leaves Records empty.
    if (SplitCollarChecks.IsForeign(spec)) {
      var head = spec.StructureIssues.FirstOrDefault(i => i.Code == "structBad" && i.Field == null) ?? spec.StructureIssues.First(i => i.Code == "structBad");
      return new Core { Issues = [SplitCollarIssueCodes.Make("error", head.Code, head.Message, null, "G")], Early = true, IsE03 = false };
    }
    var rule = inputs.EffectiveRule;
    // An unknown rule stops before any checks; RuleKnown false is carried into the evaluation.
    if (!SplitCollarGeometryRules.IsKnown(rule)) return new Core { Issues = [SplitCollarIssueCodes.GeoRule(rule)], Early = true, RuleKnown = false };
    // The ignore-ranges hook skips field issues, treats no field as bad and, further down, forces
    // fastenersValid to true.
    var ignoreRanges = hooks?.IgnoreFieldRanges ?? false;
    issues.AddRange(SplitCollarChecks.StructureIssues(spec));
    if (!ignoreRanges) issues.AddRange(SplitCollarChecks.FieldIssues(spec));
    var chain = spec.Chain;
    var fieldBad = ignoreRanges ? new HashSet<string>(StringComparer.Ordinal) : spec.FieldErrors.Keys.ToHashSet(StringComparer.Ordinal);
    var geo = SplitCollarChecks.Analytic(chain, fieldBad);
    issues.AddRange(geo.Rows.Select(SplitCollarIssueCodes.FromRow));
    token.ThrowIfCancellationRequested();
    // && binds tighter than ||, so ignoreRanges only gates the StopsGeometry test. Failed analytic
    // geometry or any hard issue also stops here, keeping the check rows.
    if (!ignoreRanges && spec.FieldIssues.Any(e => e.StopsGeometry) || !geo.GeometryOk || issues.Any(i => i.Hard)) return new Core { Issues = issues, Early = true, Checks = geo.Rows };
    // Only cacheable runs share built geometry; hooked or overridden runs always build fresh.
    var geometry = Cacheable(inputs) ? SplitCollarGeometryCache.Geometry(chain, rule, inputs.Store, token) : SplitCollarGeometryCache.Build(chain, token);
    var invalid = false;
    // Covers solids that are unsupported or have no vertices; any such solid stops the pipeline
    // after this loop.
    foreach (var s in geometry.Solids.Where(s => !s.Supported || s.Mesh.Vertices.Length == 0)) {
      invalid = true;
      if (s.HoleBreak || s.Faults.Contains("mesh.holeBreak")) {
        var why = s.Problems.Count > 0 ? s.Problems[0] : "截面未构造：几何字段不是有限数，或 Dh、W、g 不为正、外径不大于净孔";
        issues.Add(SplitCollarIssueCodes.Make("error", "holeBreak", SplitCollarGeometryText.T("sci.holeBreak", SplitCollarTemplateDefinition.RoleName(s.Role), why), "fastener.clearanceDiameter", "G") with { Gate = true, Role = s.Role });
      } else if (!issues.Any(i => i.IsError)) issues.Add(SplitCollarIssueCodes.MeshInvalid(s.Role, s.Problems));
    }
    // Geometry is returned for inspection, but Drawable stays false.
    if (invalid) return new Core { Issues = issues, Early = true, Checks = geo.Rows, Geometry = geometry };
    var variant = SplitCollarGeometryRules.Variant(rule);
    // A mesh hook takes precedence over the rule variant. Each solid is remeshed and rechecked,
    // then the geometry is rebuilt with readback from the new meshes.
    if (hooks?.Mesh != null || variant != null) {
      var meshed = geometry.Solids.Select(s => Remesh(s, hooks?.Mesh is { } meshHook ? meshHook(s.Role, s.Mesh) : variant!(s.Mesh), token)).ToList();
      geometry = SplitCollarGeometryCache.WithReadback(chain, meshed);
    }
    foreach (var solid in geometry.Solids) {
      // For an invalid solid, topology problems are reported when topology failed, otherwise the
      // check's problems. A valid solid with other than one component is reported as an island.
      if (!solid.Valid) issues.Add(SplitCollarIssueCodes.MeshInvalid(solid.Role, solid.Check is { } mc ? (mc.Topology.Valid ? mc.Problems : mc.Topology.Problems) : solid.Problems));
      else if (solid.Components != 1) issues.Add(SplitCollarIssueCodes.Island(solid.Role, solid.Components));
    }
    SplitCollarCongruence? congruence = null;
    // Congruence is compared only for S02 chains with exactly two solids.
    if (chain.IsS02 && geometry.Solids.Count == 2) {
      congruence = SplitCollarSolid.Congruence(geometry.Solids[0].Mesh, geometry.Solids[1].Mesh);
      issues.Add(SplitCollarIssueCodes.Congruent(congruence.Congruent, congruence.Missing));
    }
    // The test Throw hook fires after the mesh stages, so its exception reaches Evaluate's handler
    // and becomes an internal issue.
    if (hooks?.Throw is { } thrown) throw new InvalidOperationException(thrown);
    if (geometry.Combined is { } readback) issues.AddRange(SplitCollarIssueCodes.Readback(readback));
    token.ThrowIfCancellationRequested();
    var fastenersValid = ignoreRanges || SplitCollarChecks.FastenersValid(spec);
    var shaftValid = SplitCollarChecks.ShaftValid(spec);
    var members = SplitCollarEnvelope.MembersOf(geometry.Solids);
    // A test pose supplies the same pose for every call, ignoring the lambda's argument.
    var envelope = testPose != null ? SplitCollarEnvelope.Evaluate(chain, members, fastenersValid, shaftValid, _ => testPose.AsPose) : SplitCollarEnvelope.Evaluate(chain, members, fastenersValid, shaftValid, spec.Pose);
    issues.AddRange(envelope.Issues);
    var install = chain.InstallTarget;
    issues.AddRange(SplitCollarChecks.SpecIssues(spec.SpecState, install));
    SplitCollarFastenerChecks? fasteners = null;
    IReadOnlyList<SplitCollarRelationRow> relations = Array.Empty<SplitCollarRelationRow>();
    // Fasteners and relations are evaluated only when fasteners are valid. The Statics hook may
    // replace the relation rows before they are turned into issues.
    if (fastenersValid) {
      fasteners = SplitCollarChecks.Fasteners(chain);
      issues.AddRange(SplitCollarChecks.FastenerIssues(chain, fasteners));
      relations = SplitCollarRelations.Evaluate(chain);
      if (hooks?.Statics is { } replaced) relations = replaced(relations);
      issues.AddRange(RelationIssues(relations, install));
    }
    token.ThrowIfCancellationRequested();
    // Fit is computed only when the shaft is on and valid, but ShaftIssues still runs and receives
    // null otherwise.
    var fit = chain.Shaft.On && shaftValid ? SplitCollarChecks.ShaftFit(chain) : null;
    issues.AddRange(SplitCollarChecks.ShaftIssues(chain, fit));
    issues.AddRange(SplitCollarChecks.ScopeIssues(chain));
    SplitCollarPathResult? path = null;
    if (fastenersValid) {
      // Obstacles from hooks are passed only when there is at least one.
      var options = hooks is { Obstacles.Count: > 0 } ? new SplitCollarPathOptions { Obstacles = hooks.Obstacles! } : null;
      path = SplitCollarPath.Run(chain, relations, options);
      issues.AddRange(PathIssues(path, install));
    }
    token.ThrowIfCancellationRequested();
    // Null relations are passed when fasteners are invalid. An empty list would make the relations
    // need report Ok instead of not evaluated.
    var needs = InstallNeeds(chain, fit, fasteners, fastenersValid ? relations : null, path, issues);
    // The install-ok issue is added only for install targets whose eight needs all pass.
    if (install && needs.All(n => n.Ok)) issues.Add(SplitCollarIssueCodes.InstallOk(spec.SpecState.Demo));
    return new Core { Issues = issues, Checks = geo.Rows, Geometry = geometry, Drawable = true, Congruence = congruence, Envelope = envelope, Fasteners = fasteners, ShaftFit = fit, Relations = relations, Path = path, InstallNeeds = needs };
  }

  private static SplitCollarSolidResult Remesh(SplitCollarSolidResult solid, CadMeshData mesh, CancellationToken token) {
    // The returned solid takes every result from the new check. The signature stays empty for an
    // invalid mesh, and Assemble skips such solids when mapping signatures.
    var check = SplitCollarSolid.Check(mesh, token: token);
    var topo = check.Topology;
    return solid with {
      Mesh = mesh, Valid = check.Valid, Components = check.Components, Volume = topo.Volume, Box = topo.Box,
      Signature = check.Valid ? PlanterGeometry.LocalFingerprint(mesh) : string.Empty,
      Problems = check.Problems, Faults = check.Faults, Check = check
    };
  }

  private static SplitCollarEvaluation Assemble(SplitCollarInputs inputs, SplitCollarSpec spec, Core core) {
    var issues = new List<SplitCollarIssue>(core.Issues);
    // The two closing issues are added only when Compute ran to the end.
    if (!core.Early) {
      issues.Add(SplitCollarIssueCodes.JNotConnected());
      issues.Add(SplitCollarIssueCodes.RealUnverified());
    }
    // This flag counts errors across all issues, closing ones included, and feeds the record
    // facts; it is distinct from core.Drawable.
    var drawable = !issues.Any(i => i.IsError);
    var solids = core.Drawable && core.Geometry is { } g
      ? g.Solids.Where(s => s.Signature.Length > 0).ToDictionary(s => s.Role, s => s.Signature, StringComparer.Ordinal)
      : null;
    var facts = core.Drawable ? new SplitCollarRecordFacts(solids!, drawable) : SplitCollarRecordFacts.None;
    // Internal failures and foreign specs give an empty record map. Otherwise every record kind is
    // resolved against the values, facts and official signatures.
    var records = core.Internal || !core.IsE03
      ? new Dictionary<string, SplitCollarEvidence>(StringComparer.Ordinal)
      : SplitCollarTemplateDefinition.RecordKinds.ToDictionary(k => k, k => SplitCollarParameterResolver.RecordState(inputs.Values, facts, k, spec.Raw, inputs.OfficialSignatures), StringComparer.Ordinal);
    var evaluation = new SplitCollarEvaluation {
      Inputs = inputs, Spec = spec, Rule = inputs.EffectiveRule, RuleKnown = core.RuleKnown, IsE03 = core.IsE03,
      Checks = core.Checks, Geometry = core.Geometry, Drawable = core.Drawable, Congruence = core.Congruence,
      Envelope = core.Envelope, Fasteners = core.Fasteners, ShaftFit = core.ShaftFit, Relations = core.Relations,
      Path = core.Path, InstallNeeds = core.InstallNeeds, Records = records, Issues = issues
    };
    // A fingerprint exists only when Compute finished the full pipeline.
    evaluation.AssemblyFingerprint = core.Drawable ? SplitCollarAssemblyCondition.Of(inputs.Values, spec.Raw).Fingerprint : null;
    evaluation.InternalError = core.InternalError;
    // Marked as a fixture when test hooks, a global rule override or a fixture spec are present.
    evaluation.Fixture = inputs.HasTestHooks || SplitCollarGeometryRules.HasTestOverride || spec.IsFixture;
    // Status is built last because it reads the evaluation assembled above.
    evaluation.Status = SplitCollarStatusBuilder.Build(evaluation, inputs.Device);
    return evaluation;
  }

  /// <summary>Compute 的中間結果。</summary>
  private sealed record Core {
    public IReadOnlyList<SplitCollarIssue> Issues { get; init; } = [];
    /// <summary>
    /// Set when Compute stopped before the end; Assemble then omits the two closing issues.
    /// </summary>
    public bool Early { get; init; }
    /// <summary>
    /// Set only by Evaluate's exception handler.
    /// </summary>
    public bool Internal { get; init; }
    public bool RuleKnown { get; init; } = true;
    /// <summary>
    /// Defaults to true and is cleared only for a foreign spec.
    /// </summary>
    public bool IsE03 { get; init; } = true;
    public IReadOnlyList<SplitCollarCheckRow> Checks { get; init; } = [];
    public SplitCollarGeometry? Geometry { get; init; }
    /// <summary>
    /// True only on Compute's final return, after every stage ran.
    /// </summary>
    public bool Drawable { get; init; }
    public SplitCollarCongruence? Congruence { get; init; }
    public SplitCollarEnvelopeResult? Envelope { get; init; }
    public SplitCollarFastenerChecks? Fasteners { get; init; }
    public SplitCollarShaftFit? ShaftFit { get; init; }
    public IReadOnlyList<SplitCollarRelationRow> Relations { get; init; } = [];
    public SplitCollarPathResult? Path { get; init; }
    public IReadOnlyList<SplitCollarInstallNeed> InstallNeeds { get; init; } = [];
    public string? InternalError { get; init; }
  }
}
