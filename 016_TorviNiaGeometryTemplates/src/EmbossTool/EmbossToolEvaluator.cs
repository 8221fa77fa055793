/*
 * Turns emboss-tool template inputs into an EmbossToolEvaluation, and keeps up to 32 finished
 * results in a process-wide cache. The cache key is a string built from every input that can
 * change the outcome. Calls to EvaluateCached and EvaluateAsync that miss the cache are serialized
 * through one semaphore. Evaluate wraps EvaluateCore, which resolves the spec, builds the model
 * and each member solid, then adds assembly, spin and relation issues through a Collector. Finish
 * then records evidence and builds the status. Early returns leave later stages unset when the
 * rule, geometry, material, text or members are not usable, and the quote switch view reuses the
 * same cached result.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Planter;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// 压印工具模板的评估门面：解析参数、构建几何、检查装配、转动与关系，并缓存评估结果。
/// </summary>
public static class EmbossToolEvaluator {
  /// <summary>比较公差。</summary>
  public const double Eps = 1e-7;

  /// <summary>评估缓存条数上限。</summary>
  private const int CacheLimit = 32;
  /// <summary>
  /// Shared by all threads and compared ordinally. A hit hands back the same evaluation object to
  /// every caller with that key.
  /// </summary>
  private static readonly ConcurrentDictionary<string, EmbossToolEvaluation> Cache = new(StringComparer.Ordinal);
  /// <summary>
  /// Holds the insertion order used for first-in-first-out eviction; a key is enqueued only after
  /// its TryAdd succeeds.
  /// </summary>
  private static readonly ConcurrentQueue<string> CacheOrder = new();
  /// <summary>
  /// A binary semaphore, so at most one cache-missing evaluation runs inside EvaluateCached at a
  /// time.
  /// </summary>
  private static readonly SemaphoreSlim Gate = new(1, 1);
  /// <summary>
  /// AsyncLocal keeps a test delay inside the async flow that set it. Task.Run captures the
  /// execution context, so EvaluateAsync started inside a scope still sees the delay.
  /// </summary>
  private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

  /// <summary>
  /// Marks the parameter fields that only affect relation checks, so RelationKey can limit itself
  /// to them; for example "mt.D" matches while "y.gr" does not.
  /// </summary>
  internal static bool IsRelationKey(string key) =>
    key.StartsWith("hw.", StringComparison.Ordinal) || key.StartsWith("mt.", StringComparison.Ordinal) || key.StartsWith("sp.", StringComparison.Ordinal)
    || key.StartsWith("ob.", StringComparison.Ordinal) || key.StartsWith("mv.", StringComparison.Ordinal);

  /// <summary>
  /// Captures the previous delay and returns a handle that puts it back on Dispose, so nested
  /// scopes unwind to the outer value. The delay only applies on a cache miss inside
  /// EvaluateCached, after the gate is taken.
  /// </summary>
  public static IDisposable SlowEvaluationForTests(TimeSpan delay) {
    var before = SlowEvaluation.Value;
    SlowEvaluation.Value = delay;
    return new Scoped(() => SlowEvaluation.Value = before);
  }

  /// <summary>
  /// Restore is never cleared, so disposing twice runs the restore action twice.
  /// </summary>
  private sealed class Scoped : IDisposable {
    private Action? Restore;
    public Scoped(Action restore) => Restore = restore;
    public void Dispose() => Restore?.Invoke();
  }

  /// <summary>把评估缓存与几何缓存清空。</summary>
  public static void ClearCaches() {
    // Does not take the gate, so an evaluation already running can add its result right after the
    // clear.
    Cache.Clear();
    while (CacheOrder.TryDequeue(out _)) { }
    // Also drops cached member solids, roller bodies and relation results, so the next evaluation
    // rebuilds them from the model.
    EmbossToolGeometryCache.ClearAll();
  }

  /// <summary>带缓存评估。带关联夹具（<c>Fixture</c>）的输入不读也不写缓存；载入中（<c>Pending</c>）的结果不入缓存；超出上限时按先进先出淘汰。</summary>
  public static EmbossToolEvaluation EvaluateCached(EmbossToolInputs inputs, EmbossToolDevice? device = null, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    var key = CacheKey(inputs, device);
    // Inputs carrying a relation fixture are computed fresh on every call and never stored.
    var bypass = inputs.Fixture is not null;
    // Lock-free fast path; a hit returns without waiting on the gate.
    if (!bypass && Cache.TryGetValue(key, out var cached)) return cached;
    // Waiting can be cancelled through the token; that throws before the try, so the semaphore is
    // not released for a slot it never took.
    Gate.Wait(token);
    try {
      // Second lookup after acquiring the gate: a caller with the same key may have finished while
      // this one waited, so the work is not repeated.
      if (!bypass && Cache.TryGetValue(key, out cached)) return cached;
      // The test delay runs while the gate is held, so concurrent callers queue behind it. A
      // cancelled token makes the delay throw, and the finally releases the gate.
      if (SlowEvaluation.Value is { } slow) Task.Delay(slow, token).GetAwaiter().GetResult();
      // Evaluate converts non-cancellation exceptions into a result with an "internal" error. Such
      // a result is not pending, so it is cached like any other.
      var fresh = Evaluate(inputs, device, token);
      // Pending results, where text is still loading, are skipped so a later call recomputes once
      // the text is ready. TryAdd fails only when another entry already holds the key.
      if (!fresh.Pending && !bypass && Cache.TryAdd(key, fresh)) {
        CacheOrder.Enqueue(key);
        while (Cache.Count > CacheLimit && CacheOrder.TryDequeue(out var old)) Cache.TryRemove(old, out _);
      }
      return fresh;
    } finally {
      Gate.Release();
    }
  }

  /// <summary>在线程池里跑一次带缓存的评估。</summary>
  public static Task<EmbossToolEvaluation> EvaluateAsync(EmbossToolInputs inputs, EmbossToolDevice? device = null, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    // If the token is already cancelled, Task.Run never starts the delegate and the task ends
    // cancelled. Otherwise the same token also governs the gate wait and the evaluation.
    return Task.Run(() => EvaluateCached(inputs, device, token), token);
  }

  /// <summary>只读缓存、不触发计算；未命中返回 null。</summary>
  public static EmbossToolEvaluation? TryCached(EmbossToolInputs inputs, EmbossToolDevice? device = null) {
    ArgumentNullException.ThrowIfNull(inputs);
    // Never waits on the gate, so a result that is still being computed reads as a miss.
    return Cache.TryGetValue(CacheKey(inputs, device), out var hit) ? hit : null;
  }

  /// <summary>评估缓存键——尺寸键 + raw 字典（按 key 排序）+ 两行文字 key（null 占位）+ 设备键 + 几何规则与纪元 + 检查规则版本 + 夹具。</summary>
  public static string CacheKey(EmbossToolInputs inputs, EmbossToolDevice? device) {
    ArgumentNullException.ThrowIfNull(inputs);
    // Starts from the resolver's key for the parameter values, then appends tagged segments
    // separated by '|'.
    var sb = new StringBuilder(EmbossToolParameterResolver.InputKey(inputs.Values));
    // Raw entries are sorted ordinally so dictionary order cannot change the key. For example
    // {b=2, a=1} appends "|raw:a=1|raw:b=2", and a null or empty raw dictionary appends nothing.
    if (inputs.Raw is { Count: > 0 } raw)
      foreach (var (k, v) in raw.OrderBy(p => p.Key, StringComparer.Ordinal))
        sb.Append("|raw:").Append(k).Append('=').Append(v);
    // A missing text or text line is written as "-", so it cannot collide with a line whose key is
    // non-empty.
    sb.Append("|t1:").Append(inputs.Text?.Line1?.Key ?? "-").Append("|t2:").Append(inputs.Text?.Line2?.Key ?? "-");
    // A null device and the default device produce the same key.
    sb.Append("|dev:").Append((device ?? EmbossToolDevice.Default).Key);
    // A null rule is written as "-" even though EvaluateCore evaluates it with the current rule,
    // so the two keys differ. The geometry epoch is appended so changing it invalidates every key.
    sb.Append("|rule:").Append(inputs.Rule?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(':').Append(EmbossToolGeometryRules.Epoch);
    sb.Append("|ck:").Append(EmbossToolCheckRules.Current);
    // The fixture segment keeps fixture evaluations apart from plain ones in both this key and the
    // one stored on the result.
    sb.Append("|fx:").Append(inputs.Fixture?.ToString() ?? "-");
    return sb.ToString();
  }

  /// <summary>求值。除取消外的异常都变成一条 internal 报错。</summary>
  public static EmbossToolEvaluation Evaluate(EmbossToolInputs inputs, EmbossToolDevice? device = null, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    try {
      // OperationCanceledException is deliberately not caught, so cancellation reaches the caller
      // as an exception.
      return EvaluateCore(inputs, device, token);
    } catch (Exception ex) when (ex is not OperationCanceledException) {
      // The fallback result carries only values, raw, a freshly resolved spec, device and key.
      // Rule, model, parts and evidence stay unset.
      var r = new EmbossToolEvaluation { Values = inputs.Values, Raw = inputs.Raw, Spec = EmbossToolParameterResolver.Resolve(inputs.Values, inputs.Raw), Device = device ?? EmbossToolDevice.Default, InputKey = CacheKey(inputs, device) };
      // The message wraps the exception text in the "internal" phrase.
      r.Issues.Add(new EmbossToolIssue("internal", "error", EmbossToolParameterResolver.Phrase("internal", ex.Message)));
      // Builds status directly, without Finish, so no evidence states are recorded on this path.
      EmbossToolStatusBuilder.Build(r);
      return r;
    }
  }

  // ---------------- 报价与视图 ----------------

  /// <summary>报价开关视图：可绘制时给包络尺寸，各条错误的标题作为阻断项。评估带缓存，与预览共享同一份结果。</summary>
  public static EmbossToolSwitchEvaluation SwitchEvaluation(EmbossToolInputs inputs, EmbossToolDevice? device = null, CancellationToken token = default) {
    ArgumentNullException.ThrowIfNull(inputs);
    // Shares the cache with preview, so a quote and a preview with the same key cost one
    // evaluation.
    var result = EvaluateCached(inputs, device, token);
    // Size is null unless every member was built; evaluations that stopped early report no
    // envelope.
    IReadOnlyList<double>? size = result.Drawable ? result.EnvelopeSize : null;
    List<string> blockers = [];
    // Blockers list the headline of each error in issue order; warnings and info are ignored.
    blockers.AddRange(result.Errors.Select(i => i.Head));
    // ClippedArea falls back to 0 when no model was built.
    return new EmbossToolSwitchEvaluation(size, blockers) { ClippedArea = result.Model?.ClippedArea ?? 0 };
  }

  /// <summary>按参数值生成开关视图的求值器；未给输入工厂时只用参数值。</summary>
  public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolSwitchEvaluation> SwitchEvaluator(
    Func<IReadOnlyDictionary<string, TemplateParameterValue>, EmbossToolInputs>? inputs = null, EmbossToolDevice? device = null)
    => values => SwitchEvaluation(inputs?.Invoke(values) ?? new EmbossToolInputs(values, null, null), device);

  /// <summary>关系评估缓存键——几何键 + 关系相关字段（hw./mt./sp./ob./mv.）的规范串 + 检查规则版本 + 夹具。</summary>
  public static string RelationKey(EmbossToolSpec spec, EmbossToolModel model, EmbossToolRelationFixture? fixture) {
    ArgumentNullException.ThrowIfNull(spec); ArgumentNullException.ThrowIfNull(model);
    // Only relation-prefixed fields from both the values and the raw entries enter the key. A
    // change to any other field that leaves GeometryKey unchanged reuses the cached relation
    // result.
    var values = spec.Values.Where(p => IsRelationKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    var raw = spec.Raw.Where(p => IsRelationKey(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    return $"rel|{model.GeometryKey}|{EmbossToolParameterResolver.Canonical(values, raw)}|ck:{EmbossToolCheckRules.Current}|fx:{fixture?.ToString() ?? "-"}";
  }

  // ---------------- 求值主体 ----------------

  private static EmbossToolEvaluation EvaluateCore(EmbossToolInputs inputs, EmbossToolDevice? device, CancellationToken token) {
    // A fixture can force a throw so tests reach the internal-error path in Evaluate.
    if (inputs.Fixture?.Throw == true) throw new InvalidOperationException("EmbossToolRelationFixture");
    var values = inputs.Values;
    var spec = EmbossToolParameterResolver.Resolve(values, inputs.Raw);
    // A null rule means the current geometry rule.
    var rule = inputs.Rule ?? EmbossToolGeometryRules.Current;
    var result = new EmbossToolEvaluation { Values = values, Raw = inputs.Raw, Spec = spec, Rule = rule, Device = device ?? EmbossToolDevice.Default, InputKey = CacheKey(inputs, device) };
    var builder = new Collector(result);

    // An unknown rule yields a single geoRule error and returns before spec issues are copied or
    // anything is built.
    if (!EmbossToolGeometryRules.IsKnown(rule)) {
      builder.Add("error", "geoRule", EmbossToolParameterResolver.Phrase("geoRule", rule.ToString(CultureInfo.InvariantCulture)));
      Finish(result, inputs);
      return result;
    }

    // Spec issues go straight into the list with their own tab and group placement, bypassing the
    // Collector's default placement.
    foreach (var issue in spec.Issues) result.Issues.Add(new(issue.Code, issue.Level, issue.Message, issue.Field) { PlaceOverride = (issue.Tab, issue.Group) });
    if (!spec.GeometryReady) {
      // 几何未就绪但传动链可用时，仍做装配检查。
      if (spec.ChainReady) {
        // The chain is built from the spec alone, so assembly fit diagnostics are still produced
        // for specs whose geometry cannot be built yet.
        var chain0 = spec.Chain(true);
        result.Assembly = EmbossToolAssembly.Evaluate(spec, chain0, inputs.Fixture?.EndRadius);
        AssemblyIssues(builder, result.Assembly, chain0);
      }
      Finish(result, inputs);
      return result;
    }

    // Checked before the model build, which is the first expensive step.
    token.ThrowIfCancellationRequested();
    var model = EmbossToolModel.Build(spec, inputs.Text, token);
    result.Model = model;
    result.Edges = model.EdgeCount;
    // Pending text makes the result pending, which stops evaluation below and keeps it out of the
    // cache.
    result.Pending = model.TextPending;
    // Pitch and seam issues are held back until all members are built, so they never appear on an
    // early-return path.
    foreach (var issue in model.Issues.Where(i => i.Code is not ("pitchTarget" or "seamBreak"))) builder.Add(issue);   // 节距/断缝在下面走自己的门

    // For example a model with 60001 edges gets an edgeBudget error. That code is not diagnostic,
    // so the check below then stops evaluation.
    if (result.Edges > 60000) builder.Add("error", "edgeBudget", EmbossToolParameterResolver.Phrase("edgeBudget", result.Edges, 60000));

    // 内容越界或阵列越界的错误只标为诊断：几何照造。其它错误压过它。
    var diagOnly = result.Issues.Any(i => i.IsError && i.Code != "range" && DiagnosticCodes.Contains(i.Code));
    // Stops when there is an error other than "range" or a diagnostic code, when the model has no
    // material, or when text is pending. The flag just above records whether only diagnostic-code
    // errors are present.
    if (result.Issues.Any(i => i.IsError && i.Code != "range" && !DiagnosticCodes.Contains(i.Code)) || !model.HasMaterial || result.Pending) {
      // meshInvalid is added only when nothing else explains the stop: not pending and no error of
      // any kind. That leaves the empty-material case, named after the first member's role.
      if (!result.Pending && !result.Issues.Any(i => i.IsError)) builder.Add("error", "meshInvalid", EmbossToolParameterResolver.Phrase("meshInvalid", EmbossToolTemplateDefinition.RoleName(spec.Members[0]), EmbossToolParameterResolver.Phrase("meshInvalid.empty")));
      Finish(result, inputs);
      return result;
    }

    token.ThrowIfCancellationRequested();
    // Set only on the path that goes on to build members.
    result.DiagnosticOnly = diagOnly;
    Dictionary<string, EmbossToolMember> parts = [];
    foreach (var role in spec.Members) {
      token.ThrowIfCancellationRequested();
      // A role with no member key returns null and is reported later as missing rather than
      // throwing.
      var member = Member(model, role, token);
      if (member is not null) parts[role] = member;
    }
    foreach (var issue in MemberIssues(spec.Members, parts)) builder.Add(issue);
    result.Parts = parts;
    // Keeps the spec's member order, dropping roles that were not built.
    result.Members = [.. spec.Members.Where(parts.ContainsKey)];
    // Built members with invalid meshes still count, so a result can be drawable while carrying
    // meshInvalid or island errors.
    result.Drawable = result.Members.Count == spec.Members.Count;
    if (!result.Drawable) {
      Finish(result, inputs);
      return result;
    }

    // 包络尺寸——测得包络，只显示。
    var env = parts.Values.Select(p => p.Box).Aggregate((EmbossToolBounds a, EmbossToolBounds b) => new(Math.Min(a.X0, b.X0), Math.Max(a.X1, b.X1), Math.Min(a.Y0, b.Y0), Math.Max(a.Y1, b.Y1), Math.Min(a.Z0, b.Z0), Math.Max(a.Z1, b.Z1)));
    // The envelope is the union of all member boxes, taking the minimum of lower bounds and the
    // maximum of upper bounds on each axis.
    result.EnvelopeBox = env;
    result.EnvelopeSize = [env.X1 - env.X0, env.Y1 - env.Y0, env.Z1 - env.Z0];
    // For example a size of [95, 40, 30] exceeds 90 + 1e-9 on one side and adds the def90 info,
    // worded for a kit when there is more than one member.
    result.Default90 = result.EnvelopeSize.Any(s => s > 90 + 1e-9);
    if (result.Default90) builder.Add("info", "def90", EmbossToolParameterResolver.Phrase("def90", EmbossToolParameterResolver.Phrase(result.Members.Count > 1 ? "def90.kit" : "def90.part"), EmbossToolParameterResolver.Size(result.EnvelopeSize)));
    result.Dims = Dims(result, model);
    foreach (var issue in model.Issues.Where(i => i.Code is "pitchTarget" or "seamBreak")) builder.Add(issue);

    // Only rollers get a body, and with it assembly and spin checks. Plates go on straight to
    // relation checks.
    var body = spec.IsRoller ? Body(model) : null;
    if (body is not null) {
      // Uses the chain from the built model, not the spec-only chain used when geometry was not
      // ready.
      result.Assembly = EmbossToolAssembly.Evaluate(spec, model.Chain, inputs.Fixture?.EndRadius);
      AssemblyIssues(builder, result.Assembly, model.Chain);
      result.Spin = EmbossToolSpin.Blocks(body);
      SpinIssues(builder, result.Spin);
    }
    token.ThrowIfCancellationRequested();
    // Exactly one of the roller body or the plate body is passed, chosen by whether a roller body
    // exists.
    var input = new EmbossToolRelationInput(spec, body, body is null ? EmbossToolPlateBody.From(model) : null, inputs.Fixture);
    // Passes the relation key and a factory to the geometry cache; the factory uses this call's
    // token.
    result.Relations = EmbossToolGeometryCache.Relation(RelationKey(spec, model, inputs.Fixture), () => EmbossToolRelations.Evaluate(input, token));
    RelationIssues(builder, result.Relations);
    // Added at the end of every evaluation that gets through relation checks.
    builder.Add("info", "realUnverified", EmbossToolParameterResolver.Phrase("realUnverified"));
    Finish(result, inputs);
    return result;
  }

  private static void Finish(EmbossToolEvaluation r, EmbossToolInputs inputs) {
    var facts = r.Facts;
    // Records evidence state for each evidence kind from the values, the result's facts and raw
    // inputs before the status is built.
    foreach (var kind in EmbossToolTemplateDefinition.EvidenceKinds)
      r.Evidence[kind] = EmbossToolParameterResolver.RecordState(r.Values, facts, kind, inputs.Raw);
    EmbossToolStatusBuilder.Build(r);
  }

  /// <summary>
  /// Keyed by geometry key, so the call here and the one in Dims ask the cache for the same entry.
  /// </summary>
  private static EmbossToolRollerBody? Body(EmbossToolModel model) => EmbossToolGeometryCache.Member($"body|{model.GeometryKey}", () => EmbossToolRollerBody.From(model));

  private static EmbossToolMember? Member(EmbossToolModel model, string role, CancellationToken token) {
    // A null key means the model has no input for this role.
    var key = model.MemberKey(role);
    if (key is null) return null;
    // Any role other than "roller" or "yoke" is built as a plate; the matching model input is
    // asserted non-null.
    return EmbossToolGeometryCache.Member($"member|{key}", () => role switch {
      "roller" => FromRoller(EmbossToolRollerSolid.Build(model.RollerInput!, token)),
      "yoke" => FromPlanter(role, EmbossToolYokeSolid.Build(model.YokeInput!, token)),
      _ => FromPlanter(role, EmbossToolPlateSolid.Build(model.PlateInput!, token))
    });
  }

  /// <summary>
  /// The "mesh.components" problem is dropped for rollers, so multiple roller components are
  /// reported through the Components count as an island rather than as a mesh fault.
  /// </summary>
  private static EmbossToolMember FromRoller(EmbossToolRollerSolid s) => new() {
    Role = "roller", Mesh = s.Mesh, Signature = PlanterGeometry.LocalFingerprint(s.Mesh),
    Box = BoxOf(s.Bounds), Volume = s.Volume, Components = s.Components,
    Problems = [.. s.Problems.Where(p => p != "mesh.components")], OpenEdges = s.OpenEdges, DuplicateEdges = s.DuplicateEdges
  };

  private static EmbossToolMember FromPlanter(string role, PlanterSolid s) => new() {
    Role = role, Mesh = s.Mesh, Signature = PlanterGeometry.LocalFingerprint(s.Mesh),
    Box = BoxOf(s.Bounds), Volume = s.Volume, Components = s.Components,
    Problems = s.Problems, OpenEdges = s.OpenEdges, DuplicateEdges = s.DuplicateEdges
  };

  /// <summary>
  /// Reorders the min/max corner pair into the X0, X1, Y0, Y1, Z0, Z1 order used by
  /// EmbossToolBounds.
  /// </summary>
  private static EmbossToolBounds BoxOf((CadVector3 Min, CadVector3 Max) b) => new(b.Min.X, b.Max.X, b.Min.Y, b.Max.Y, b.Min.Z, b.Max.Z);

  /// <summary>每个装配零件的网格诊断：无效网格、多连通；缺件在最后逐个报出。</summary>
  public static IReadOnlyList<EmbossToolIssue> MemberIssues(IReadOnlyList<string> members, IReadOnlyDictionary<string, EmbossToolMember> parts) {
    ArgumentNullException.ThrowIfNull(members); ArgumentNullException.ThrowIfNull(parts);
    List<EmbossToolIssue> issues = [];
    // An invalid mesh reports meshInvalid and suppresses the island check for that part; a valid
    // part with any component count other than 1 reports island.
    foreach (var role in members)
      if (parts.TryGetValue(role, out var part)) {
        if (!part.Valid) issues.Add(new("meshInvalid", "error", EmbossToolParameterResolver.Phrase("meshInvalid", EmbossToolTemplateDefinition.RoleName(role), MeshFaults(part))));
        else if (part.Components != 1) issues.Add(new("island", "error", EmbossToolParameterResolver.Phrase("island", EmbossToolTemplateDefinition.RoleName(role), part.Components)));
      }
    // Missing roles are reported after all built parts, in member order.
    foreach (var role in members.Where(m => !parts.ContainsKey(m)))
      issues.Add(new("memberMissing", "error", EmbossToolParameterResolver.Phrase("memberMissing", EmbossToolTemplateDefinition.RoleName(role))));
    return issues;
  }

  /// <summary>网格问题的一句话描述——开放边 / 体积 <c>≤ 0</c> / 其它网格问题；去重，超过三条时截断并附总数。</summary>
  public static string MeshFaults(EmbossToolMember member) {
    ArgumentNullException.ThrowIfNull(member);
    List<string> items = [];
    // The count of open edges is reported here, which is why the "mesh.open" problem is skipped
    // below.
    if (member.OpenEdges > 0) items.Add(EmbossToolParameterResolver.Phrase("meshInvalid.open", member.OpenEdges));
    if (member.Volume <= 0) items.Add(EmbossToolParameterResolver.Phrase("meshInvalid.volume"));
    // Unrecognized problem codes map to the generic export phrase.
    items.AddRange(member.Problems.Where(p => p != "mesh.open").Select(p => EmbossToolParameterResolver.Phrase(p switch {
      "mesh.touch" => "meshInvalid.touch", "mesh.self" => "meshInvalid.self", "mesh.cross" => "meshInvalid.cross",
      "mesh.triangulate" => "meshInvalid.triangulate", "mesh.components" => "meshInvalid.components", _ => "meshInvalid.export"
    })));
    // Duplicate edges are reported as touching unless "mesh.touch" is already present; Distinct
    // also removes repeats from different sources.
    if (member.DuplicateEdges > 0 && !member.Problems.Contains("mesh.touch")) items.Add(EmbossToolParameterResolver.Phrase("meshInvalid.touch"));
    items = items.Distinct(StringComparer.Ordinal).ToList();
    // Guarantees a non-empty description even when no specific fault was found.
    if (items.Count == 0) items.Add(EmbossToolParameterResolver.Phrase("meshInvalid.export"));
    // For example 4 open edges, a volume of -1, "mesh.self" and "mesh.cross" give four items; the
    // first three are joined with the rest of the "more" phrase carrying the count 4.
    return items.Count <= 3 ? string.Join("；", items) : EmbossToolParameterResolver.Phrase("meshInvalid.more", string.Join("；", items.Take(3)), items.Count);
  }

  private static EmbossToolDims Dims(EmbossToolEvaluation r, EmbossToolModel m) {
    var spec = r.Spec;
    var dims = new EmbossToolDims(r.EnvelopeSize, r.Volume, m.TextureArea);
    // Plates report tool T and A, the residual, and the outer plate width and height, or [0, 0]
    // when outer bounds are absent.
    if (!spec.IsRoller) return dims with { T = spec.Tool.T, A = spec.Tool.A, Residual = m.Residual, Plate = m.OuterBounds is { } outer ? [outer.Width, outer.Height] : [0, 0] };
    var chain = m.Chain;
    var rk = EmbossToolMechanics.MotionRadius(spec.Motion, chain);
    // Circumference at the motion radius; for example rk = 10 gives ck ≈ 62.83, and 12 cycle steps
    // give a step of about 5.236.
    var ck = 2 * Math.PI * rk;
    // Pitch and step are NaN when cycling is off.
    var pitch = spec.Cycle.On ? EmbossToolMechanics.CircumferentialPitch(chain, spec.Cycle.NTheta) : double.NaN;
    return dims with {
      C0 = chain.C0, Pitch = pitch, Rmax = Body(m)!.Rt, Rmin = chain.Neg && m.AreaTexture > 0 ? chain.R0 - chain.A : chain.R0,
      G = chain.G, S = chain.S, Yb = chain.Yb, Yk = chain.Yk, Yh = chain.Yh,
      Rk = rk, Ck = ck, Step = spec.Cycle.On ? ck / spec.Cycle.NTheta : double.NaN, Wall = m.Wall, AnalyticVolume = EmbossToolRollerSolid.AnalyticVolumeOf(m.RollerInput!)
    };
  }

  // ---------- 装配诊断 ----------

  private static void AssemblyIssues(Collector x, EmbossToolAssemblyResult a, EmbossToolChain c) {
    var spec = x.Result.Spec;

    // Each fit row maps its class to a level: penetration is an error, unconfirmed a warning,
    // possible or actual touch info. End fits use the "ax" code prefix and other fits "fit"; other
    // classes add nothing.
    foreach (var fit in a.Rows) {
      var text = $"{fit.Name} {fit.Label} {EmbossToolParameterResolver.GI(fit.Lo, fit.Hi)} mm";
      var end = fit.Kind == EmbossToolFitKind.End;
      var key = end ? "ax" : "fit";
      switch (fit.Class) {
        case EmbossToolRelationClass.Pen: x.Add("error", key + "Hit", EmbossToolParameterResolver.Phrase(key + "Hit", text), fit.Field, fit.Name); break;
        case EmbossToolRelationClass.Unconf: x.Add("warn", key + "Poss", EmbossToolParameterResolver.Phrase(key + "Poss", text), fit.Field, fit.Name); break;
        case EmbossToolRelationClass.PossTouch: x.Add("info", key + "PTouch", EmbossToolParameterResolver.Phrase(key + "PTouch", text), fit.Field, fit.Name); break;
        case EmbossToolRelationClass.Touch: x.Add("info", key + "Touch", end ? EmbossToolParameterResolver.Phrase("axTouch", text, EmbossToolParameterResolver.R(fit.Face?.Area ?? double.NaN, 2)) : EmbossToolParameterResolver.Phrase("fitTouch", text), fit.Field, fit.Name); break;
      }
      if (fit.Note is { } note) x.Add("info", "axFace", EmbossToolParameterResolver.Phrase("axFace", fit.Name, note), fit.Field, fit.Name);
    }

    // With hardware off, only an info issue is added and no hardware checks run.
    if (!a.Use) {
      x.Add("info", "hwOff", EmbossToolParameterResolver.Phrase("hwOff"));
      return;
    }
    // Unknown hardware gives one warning with the reason and stops.
    if (!a.Known) { x.Add("warn", "hwUnk", EmbossToolParameterResolver.Phrase("hwUnk", a.Why), "hw.ds"); return; }

    // Chain and seat are asserted non-null once hardware is in use and known.
    var hw = spec.Hardware; var hc = a.Chain!;
    var seat = a.Seat!;
    if (hw.Source == "demo") x.Add("info", "demoHw", EmbossToolParameterResolver.Phrase("demoHw"), "hw.ds");
    // A smooth length below -Eps means the smooth shank is short. NaN fails the pattern test and
    // adds nothing.
    if (a.Smooth is < -Eps) x.Add("warn", "smoothShort", EmbossToolParameterResolver.Phrase("smoothShort", EmbossToolParameterResolver.G(hc.Xs), EmbossToolParameterResolver.G(c.B / 2 + Math.Abs(a.Ax))), "hw.Ls");
    // The shaft is short when its end stops before the nut's lower bound or engagement is not
    // above Eps; the negated form also treats NaN as short. Only otherwise are thread engagement
    // and the remaining length checked.
    if (hc.Xe < hc.Nut.Lo - Eps || !(hc.Eng > Eps)) x.Add("error", "shaftShort", EmbossToolParameterResolver.Phrase("shaftShort", EmbossToolParameterResolver.G(hc.Xe), EmbossToolParameterResolver.G(hc.Xs), EmbossToolParameterResolver.G(hc.Xe), EmbossToolParameterResolver.G(hc.Nut.Lo), EmbossToolParameterResolver.G(hc.Nut.Hi)), "hw.L");
    else if (hc.Eng < hw.Nt - Eps || hc.Rest < -Eps) x.Add("warn", "threadShort", EmbossToolParameterResolver.Phrase("threadShort", EmbossToolParameterResolver.G(hc.Eng), EmbossToolParameterResolver.G(hw.Nt), EmbossToolParameterResolver.G(hc.Rest)), "hw.L");

    // Any left seat kind other than a full face warns, worded for an edge contact or for
    // clearance.
    if (seat.Left.Kind != EmbossToolFaceKind.Face)
      x.Add("warn", "seatNone", EmbossToolParameterResolver.Phrase("seatNone", EmbossToolParameterResolver.G(hw.Wd), EmbossToolParameterResolver.G(hw.Wi), EmbossToolParameterResolver.Phrase(seat.Left.Kind == EmbossToolFaceKind.Edge ? "seatNone.edge" : "seatNone.clear")), "hw.wd");

    var big = EmbossToolParameterResolver.G(hw.Wi);
    var pit = EmbossToolParameterResolver.G(c.Df);
    var headField = Tx("rel.part.head");
    var nutField = Tx("rel.part.nut");
    var nutPart = EmbossToolParameterResolver.Phrase("seat.nut", EmbossToolParameterResolver.G(hw.Nf), EmbossToolParameterResolver.G(2 * seat.Nut.ROut));
    var headPart = EmbossToolParameterResolver.Phrase("seat.head", EmbossToolParameterResolver.G(hw.Dh));
    // A head with no seat passes through the washer; a gap is an error attached to the washer
    // field.
    if (seat.Head.State == EmbossToolSeatState.None)
      x.Add("error", "headThrough", EmbossToolParameterResolver.Phrase("headThrough", EmbossToolParameterResolver.G(hw.Dh), big, pit), "hw.dh", headField);
    else if (seat.Head.State == EmbossToolSeatState.Gap)
      x.Add("error", "headGap", EmbossToolParameterResolver.Phrase("headGap", EmbossToolSeat.Text(seat.Head, headPart)), "hw.wi", headField);

    // Nut handling mirrors the head, with an extra corner case that only warns.
    if (seat.Nut.State == EmbossToolSeatState.None)
      x.Add("error", "nutThrough", EmbossToolParameterResolver.Phrase("nutThrough", nutPart, seat.Nut.WasherKind == EmbossToolProjectionKind.Edge ? EmbossToolParameterResolver.Phrase("nutThrough.edge", big) : EmbossToolParameterResolver.Phrase("nutThrough.clear", big, pit)), "hw.nf", nutField);
    else if (seat.Nut.State == EmbossToolSeatState.Corner)
      x.Add("warn", "nutCorner", EmbossToolParameterResolver.Phrase("nutCorner", EmbossToolSeat.Text(seat.Nut, nutPart), big), "hw.nf", nutField);
    else if (seat.Nut.State == EmbossToolSeatState.Gap)
      x.Add("error", "nutGap", EmbossToolParameterResolver.Phrase("nutGap", EmbossToolSeat.Text(seat.Nut, nutPart)), "hw.wi", nutField);

    // Head-hole checks apply only when the head goes in first.
    if (!a.HeadFirst) return;
    // Penetration is an error and touch is info; other classes add nothing.
    foreach (var hh in a.HeadHoles!) {
      if (hh.Class == EmbossToolRelationClass.Pen)
        x.Add("error", "headBlock", EmbossToolParameterResolver.Phrase("headBlock", EmbossToolParameterResolver.G(hw.Dh), hh.HoleName, EmbossToolParameterResolver.G(hh.Diameter), EmbossToolParameterResolver.G(hh.Margin), ""), "hw.dir", hh.Name);
      else if (hh.Class == EmbossToolRelationClass.Touch) x.Add("info", "headTouch", EmbossToolParameterResolver.Phrase("headTouch", EmbossToolParameterResolver.G(hw.Dh), hh.HoleName, EmbossToolParameterResolver.G(hh.Diameter)), "hw.dir", hh.Name);
    }
  }

  private static string Tx(string key) => EmbossToolRelationText.T(key);

  // ---------- 等速连续转动 ----------

  private static void SpinIssues(Collector x, EmbossToolSpinBlocks sb) {
    // A block over the whole turn is reported on its own, without angle ranges.
    if (sb.All) x.Add("error", "spinBlock", EmbossToolParameterResolver.Phrase("spinBlock.all", EmbossToolParameterResolver.R(sb.Rc, 3), EmbossToolParameterResolver.R(sb.Yb, 3)), "y.gr");
    else if (sb.Hit.Count > 0) {
      // Sums blocked spans in radians and converts to degrees; for example spans [0, π/6] and [π,
      // π + π/12] give 30 + 15 = 45 degrees.
      var deg = sb.Hit.Sum(i => i.T1 - i.T0) / (Math.PI / 180);
      // Lists at most three ranges, with a count suffix when there are more.
      var text = string.Join("、", sb.Hit.Take(3).Select(i => EmbossToolParameterResolver.Phrase("spinBlock.range", EmbossToolParameterResolver.R(i.T0 / (Math.PI / 180), 1), EmbossToolParameterResolver.R(i.T1 / (Math.PI / 180), 1)))) + (sb.Hit.Count > 3 ? EmbossToolParameterResolver.Phrase("spinBlock.more", sb.Hit.Count) : "");
      x.Add("error", "spinBlock", EmbossToolParameterResolver.Phrase("spinBlock", text, EmbossToolParameterResolver.R(deg, 1), EmbossToolParameterResolver.R(sb.Yb, 3), EmbossToolParameterResolver.R(sb.Rt, 3)), "y.gr");
    }
    else if (sb.Touch.Count > 0) x.Add("info", "spinTouch", EmbossToolParameterResolver.Phrase("spinTouch"), "y.gr");
  }

  /// <summary>进度区间文本（百分比），最多列三段，多出的附总数。</summary>
  public static string RunsText(IReadOnlyList<EmbossToolRun> runs) {
    ArgumentNullException.ThrowIfNull(runs);
    // Run values are fractions shown as percentages. For example T0 = T1 = 0.25 gives a point at
    // 25, while 0.1 to 0.4 gives a span from 10 to 40; a NaN difference also counts as a point.
    static string One(EmbossToolRun q) => !(Math.Abs(q.T1 - q.T0) > 1e-9)
      ? EmbossToolParameterResolver.Phrase("progress.point", EmbossToolParameterResolver.G(q.T0 * 100))
      : EmbossToolParameterResolver.Phrase("progress.span", EmbossToolParameterResolver.G(q.T0 * 100), EmbossToolParameterResolver.G(q.T1 * 100));
    // An empty list yields an empty string.
    return string.Join("、", runs.Take(3).Select(One)) + (runs.Count > 3 ? EmbossToolParameterResolver.Phrase("progress.more", runs.Count) : "");
  }

  // ---------- 关系评估出口 ----------

  private static void RelationIssues(Collector x, EmbossToolRelationResult rel) {
    var spec = x.Result.Spec;

    // The warning is attached to the first bad field and lists all bad fields by label.
    if (rel.InputBad.Count > 0) x.Add("warn", "procInput", EmbossToolParameterResolver.Phrase("procInput", string.Join("、", rel.InputBad.Select(EmbossToolTemplateDefinition.FieldLabel))), rel.InputBad[0]);

    var p = spec.Motion.P;
    var act = spec.Tool.A;
    var isNeg = spec.Neg;
    // A non-finite target depth leaves the target text empty, and the phrases below choose their
    // no-target wording.
    var pText = double.IsFinite(p) ? EmbossToolParameterResolver.Phrase("mat.target", EmbossToolParameterResolver.R(p, 3)) : "";
    if (rel.MaterialScope == EmbossToolScope.Off) x.Add("info", "matOff", EmbossToolParameterResolver.Phrase("matOff", pText.Length > 0 ? EmbossToolParameterResolver.Phrase("matOff.target", pText) : ""));
    else if (rel.MaterialScope == EmbossToolScope.Unknown)
      x.Add("warn", "matUnk", EmbossToolParameterResolver.Phrase("matUnk", pText.Length > 0 ? pText : EmbossToolParameterResolver.Phrase("mat.noTarget")), "mt.D");
    else if (rel.InputBad.Count == 0) {
      if (spec.Material.Source == "demo") x.Add("info", "demoMat", EmbossToolParameterResolver.Phrase("demoMat"), "mt.D");
      var matRow = rel.Row("mat");
      var outside = matRow?.RunsOf(EmbossToolRelationClass.Out) ?? [];
      // Press counts as outside whenever coverage is not full; roll counts any Out run or a row
      // explicitly not inside; other processes never count.
      var outHit = rel.Process == "press" ? rel.MaterialCoverage != EmbossToolCoverage.Full : rel.Process == "roll" && (outside.Count > 0 || matRow?.Inside is false);
      if (outHit) x.Add("warn", "matOut", rel.Process == "press" ? EmbossToolParameterResolver.Phrase("matOut.press") : EmbossToolParameterResolver.Phrase("matOut", RunsText(outside)), "mt.d", null, outside);
      if (rel.Process is "press" or "roll") {
        // The depth limit is the tool A for press, and the gap between motion radius and contact
        // radius for roll.
        var pMax = rel.Process == "press" ? act : rel.Position!.Rk - rel.Position.Rc;
        // Only positive embossing checks the limit; for example p = 0.5 against a limit of 0.4
        // adds pBg, and equality within Eps adds pFlush.
        if (!isNeg) {
          if (p > pMax + Eps) x.Add("warn", "pBg", EmbossToolParameterResolver.Phrase("pBg", EmbossToolParameterResolver.R(p, 3), EmbossToolParameterResolver.R(pMax, 3)), "mv.p");
          else if (Math.Abs(p - pMax) <= Eps) x.Add("info", "pFlush", EmbossToolParameterResolver.Phrase("pFlush", EmbossToolParameterResolver.R(p, 3)), "mv.p");
        }
        // Applies to both positive and negative embossing.
        if (p > spec.Material.Thickness + Eps) x.Add("warn", "pThrough", EmbossToolParameterResolver.Phrase("pThrough", EmbossToolParameterResolver.R(p, 3), EmbossToolParameterResolver.R(spec.Material.Thickness, 3)), "mv.p");
      }
    }

    foreach (var row in rel.Rows) {
      // Appends the penetrating runs to the headBlock issue from the assembly checks with the same
      // subject. If there is no such issue, Append does nothing.
      if (row.Kind == EmbossToolRowKind.Hole && row.Worst == EmbossToolRelationClass.Pen) x.Append("headBlock", row.Name, EmbossToolParameterResolver.Phrase("headBlock.runs", RunsText(row.RunsOf(EmbossToolRelationClass.Pen))));
      var isSup = row.Kind == EmbossToolRowKind.Support;
      var isObs = row.Kind == EmbossToolRowKind.Obstacle;
      // Only support and obstacle rows go through the checks below.
      if (!isSup && !isObs) continue;
      if (row.Unknown) x.Add("warn", isSup ? "supUnk" : "refUnk", EmbossToolParameterResolver.Phrase(isSup ? "supUnk" : "refUnk", row.Name, row.Why), isSup ? "sp.z" : "ob.x", row.Name);
      else {
        var ioT = isSup ? "sup" : "ob";
        var runsI = row.RunsOf(EmbossToolRelationClass.Pen);
        var intErr = row.NoInterval;
        var jointText = row.Box?.Joint.Count > 0 ? "（" + string.Join("、", row.Box.Joint) + "）" : "";
        var evText = row.Box?.Evidence is { Count: > 0 } ev ? EmbossToolParameterResolver.Phrase("hit.joint", EmbossToolPlateRelations.JointText(row.Box)) : "";
        // A missing interval is an error without a run list. Otherwise the worst class decides one
        // issue, from penetration down to touch.
        if (intErr) x.Add("error", ioT + "Hit", EmbossToolParameterResolver.Phrase(ioT + "Hit.noIv", row.Name, row.Basis), isSup ? "sp.z" : "ob.x", row.Name, runsI);
        else if (row.Worst == EmbossToolRelationClass.Pen) { var who = row.Who.Count > 0 ? "（" + string.Join("、", row.Who) + "）" : ""; x.Add("error", ioT + "Hit", EmbossToolParameterResolver.Phrase(ioT + "Hit", row.Name, who, jointText, RunsText(runsI), evText, row.Basis), isSup ? "sp.z" : "ob.z", row.Name, runsI); }
        else if (row.Worst == EmbossToolRelationClass.Unconf) x.Add("warn", ioT + "Poss", EmbossToolParameterResolver.Phrase(ioT + "Poss", row.Name, RunsText(row.RunsOf(EmbossToolRelationClass.Unconf)), row.Basis), isSup ? "sp.ez" : "ob.ez", row.Name, runsI);
        else if (row.Worst == EmbossToolRelationClass.PossTouch) x.Add("info", ioT + "PTouch", EmbossToolParameterResolver.Phrase(ioT + "PTouch", row.Name, RunsText(row.RunsOf(EmbossToolRelationClass.PossTouch))), isSup ? "sp.ez" : "ob.ez", row.Name, runsI);
        else if (row.Worst == EmbossToolRelationClass.Touch) x.Add("info", isSup ? "supTouch" : "obTouch", EmbossToolParameterResolver.Phrase(isSup ? "supTouch" : "obTouch", row.Name, RunsText(row.RunsOf(EmbossToolRelationClass.Touch))), isSup ? "sp.z" : "ob.z", row.Name, runsI);
        // Out runs and outside runs are reported separately, both under the code "supOut".
        if (isSup) { var outRuns = row.RunsOf(EmbossToolRelationClass.Out); if (outRuns is { Count: > 0 }) x.Add("info", "supOut", EmbossToolParameterResolver.Phrase("supOut", row.Name, RunsText(outRuns)), "sp.w", row.Name, runsI); }
        if (isSup && row.OutsideRuns.Count > 0) x.Add("info", "supOut", EmbossToolParameterResolver.Phrase("supOut.ext", row.Name, RunsText(row.OutsideRuns)), "sp.w", row.Name, runsI);
      }
    }
  }

  /// <summary>只标为诊断、不压过几何的错误代码。</summary>
  public static IReadOnlySet<string> DiagnosticCodes { get; } = new HashSet<string>(StringComparer.Ordinal) { "contentOut", "arrayOut" };

  /// <summary>问题收集器——未指定位置的问题按 <c>EmbossToolTemplateDefinition.IssuePlace</c> 归位。</summary>
  private sealed class Collector {
    public EmbossToolEvaluation Result { get; }
    public Collector(EmbossToolEvaluation result) => Result = result;
    /// <summary>
    /// A preset placement is kept; otherwise placement comes from the issue's code, field and
    /// whether the spec is a roller.
    /// </summary>
    public void Add(EmbossToolIssue issue) => Result.Issues.Add(issue with { PlaceOverride = issue.PlaceOverride ?? EmbossToolTemplateDefinition.IssuePlace(issue.Code, issue.Field, Result.Spec.IsRoller) });
    /// <summary>
    /// A null run list becomes an empty list, so issues never carry null runs.
    /// </summary>
    public void Add(string level, string code, string message, string? field = null, string? subject = null, IReadOnlyList<EmbossToolRun>? runs = null) => Add(new(code, level, message, field) { Subject = subject, Runs = runs ?? [] });
    public void Append(string code, string subject, string tail) {
      // Only the first issue with this code and subject is extended; the record is replaced with a
      // copy whose message has the tail appended.
      var i = Result.Issues.FindIndex(q => q.Code == code && q.Subject == subject);
      if (i >= 0) Result.Issues[i] = Result.Issues[i] with { Message = Result.Issues[i].Message + tail };
    }
  }
}
