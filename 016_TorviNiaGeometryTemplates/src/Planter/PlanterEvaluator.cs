/*
 * Turns one set of planter parameter values into a filled PlanterModel. It first checks the values
 * against the template, then runs staged checks: pot profile, tray, built solids and meshes,
 * seating, insertion path, drain connectivity, water level, tray-only reference fit, capacity and
 * evidence records. Each check reports through a Collector, which adds errors to Issues with a
 * matching Contexts entry and adds warnings or info to Notes. Flags set early, such as potFine and
 * Drawable, decide which later stages run. Status runs last and builds its verdicts only from the
 * collected codes. EvaluateCached puts a lock-guarded least-recently-used cache around Evaluate.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

using System.Globalization;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// 花盆評估（§B.5 的完整演算法）。輸入〈含值與來源的參數〉；
/// 輸出〈PlanterModel〉——約束〈Issues〉、警告〈Notes〉、體、水盤、座姿、容量、路徑、參考、實機、狀態一次算好。
/// </summary>
public static class PlanterEvaluator
{
    /// <summary>
    /// Eps is the tolerance for clearance-style margins such as feet, holes, fit, seating and
    /// water. A value within ±Eps of zero counts as touching, not as inside or outside. E9 is the
    /// tighter tolerance for comparing radii and sizes.
    /// </summary>
    private const double Eps = 1e-7;
    private const double E9 = 1e-9;

    /// <summary>分析快取容量（§I.4 要 16–32）。</summary>
    public const int CacheCapacity = 24;

    /// <summary>
    /// CacheGate guards both CacheOrder and CacheIndex, which must always change together.
    /// CacheOrder keeps the most recently used entry at the front and evicts from the back.
    /// CacheIndex maps each key to its list node, so a hit can be found and moved without scanning
    /// the list.
    /// </summary>
    private static readonly object CacheGate = new();
    private static readonly LinkedList<(string Key, PlanterModel Model)> CacheOrder = new();
    private static readonly Dictionary<string, LinkedListNode<(string Key, PlanterModel Model)>> CacheIndex =
        new(StringComparer.Ordinal);

    /// <summary>測試延遲（§I.4 要顯示進行中）。生產上恆為空。</summary>
    private static readonly AsyncLocal<TimeSpan?> SlowEvaluation = new();

    /// <summary>
    /// Sets the async-local delay that EvaluateCached waits before evaluating. It returns a scope
    /// whose Dispose restores the value seen before the call, so nested scopes unwind correctly
    /// only when disposed in reverse order. The value flows with the current async context and does
    /// not reach unrelated threads.
    /// </summary>
    public static IDisposable SlowEvaluationForTests(TimeSpan delay)
    {
        var before = SlowEvaluation.Value;
        SlowEvaluation.Value = delay;
        return new Scope(() => SlowEvaluation.Value = before);
    }

    /// <summary>
    /// 夾具（§J.2）——僅測試經由此設定。
    /// </summary>
    private static readonly AsyncLocal<PlanterTestFixture?> FixtureOverride = new();

    /// <summary>
    /// Installs a fixture for the current async context and returns a scope that puts the previous
    /// fixture back on Dispose. The fixture reaches evaluation through CurrentFixture, which also
    /// feeds the cache key, so a fixture run never reuses a result cached without that fixture.
    /// </summary>
    public static IDisposable UseFixtureForTests(PlanterTestFixture fixture)
    {
        var before = FixtureOverride.Value;
        FixtureOverride.Value = fixture;
        return new Scope(() => FixtureOverride.Value = before);
    }

    /// <summary>夾具（§J.2）。真實路徑上恆為無夾具。</summary>
    public static PlanterTestFixture? CurrentFixture
    {
        get
        {
            // A fixture whose Any is false is treated exactly like no fixture. It then yields the
            // "-" cache key part, a zero seat offset, no fixture note, and no obstacle for path
            // planning.
            var fixture = FixtureOverride.Value;
            return fixture is null || !fixture.Any ? null : fixture;
        }
    }

    private static string CacheKey(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterDevice device)
    {
        // The key joins every input that changes the result, separated by a control character: the
        // resolved input key, the fixture key or "-", the device key, and the current segment
        // count. The segment count is included because the pot profile is built with it, so
        // changing it must not return a model built at the old count.
        return PlanterParameterResolver.InputKey(values)
            + "\u001E" + (CurrentFixture?.Key ?? "-")
            + "\u001E" + device.Key
            // 段數進快取鍵
            + "\u001E" + PlanterGeometryRules.Current.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>§B.4 快取命中。</summary>
    public static PlanterModel? TryCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterDevice? device = null)
    {
        // On a hit, the node is moved to the front of CacheOrder so it is evicted last. A miss
        // returns null and computes nothing. A missing device falls back to PlanterDevice.Default,
        // the same fallback EvaluateCached uses, so both build identical keys.
        string key = CacheKey(values, device ?? PlanterDevice.Default);
        lock (CacheGate)
        {
            if (!CacheIndex.TryGetValue(key, out var node))
            {
                return null;
            }

            CacheOrder.Remove(node);
            CacheOrder.AddFirst(node);
            return node.Value.Model;
        }
    }

    /// <summary>§I.4 兩級快取載入鍵。</summary>
    public static PlanterModel EvaluateCached(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterDevice? device = null, CancellationToken token = default)
    {
        // Evaluation happens outside the lock, so two callers with the same key can both compute.
        // The second lookup inside the lock keeps whichever model was stored first and returns it,
        // so every caller for a key sees one shared instance.
        device ??= PlanterDevice.Default;
        if (TryCached(values, device) is { } hit)
        {
            return hit;
        }

        if (SlowEvaluation.Value is { } delay)
        {
            // WaitOne on the token's wait handle returns early when the token is cancelled, so a
            // test delay does not hold up cancellation. The delay is applied only on a cache miss.
            token.WaitHandle.WaitOne(delay);
        }

        var model = Evaluate(values, device, token);
        // Checking cancellation after Evaluate keeps a model from a cancelled run out of the
        // cache. The caller gets OperationCanceledException instead.
        token.ThrowIfCancellationRequested();
        string key = CacheKey(values, device);
        lock (CacheGate)
        {
            if (CacheIndex.TryGetValue(key, out var existing))
            {
                return existing.Value.Model;
            }

            CacheIndex[key] = CacheOrder.AddFirst((key, model));
            // After insertion the list can exceed CacheCapacity by one. Entries are dropped from
            // the tail, the least recently used end, and each is also removed from CacheIndex by
            // its stored key, so the dictionary never points at a detached node.
            while (CacheOrder.Count > CacheCapacity)
            {
                var last = CacheOrder.Last!;
                CacheOrder.RemoveLast();
                CacheIndex.Remove(last.Value.Key);
            }
        }

        return model;
    }

    public static PlanterModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values,
        PlanterDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        device ??= PlanterDevice.Default;

        // The presence of "r.src" is used as the sign that sources are already filled. Otherwise a
        // copy is made with ordinal keys and its missing sources are filled, so the caller's
        // dictionary is never changed.
        if (!values.ContainsKey("r.src"))
        {
            var withSources = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            PlanterTemplateDefinition.FillMissingSources(withSources);
            values = withSources;
        }

        // 類型/允許清單錯誤：直接回傳帶警告的模型（不繪製）
        var typing = TemplateParameterValidator.Validate(PlanterTemplateDefinition.Definition, values).Issues;
        // Any error coded "unknown" collects into typeErrors. missing is the first template
        // parameter absent from values. invalid is the first allowlist failure, any type error
        // except a TemplateNumberValue on an integer parameter, or any finiteness failure outside
        // NumberKeys. Type and finiteness failures that are left out here do not count as template
        // errors.
        var typeErrors = typing.Where(i => i.Code == "unknown").ToArray();
        var missing = PlanterTemplateDefinition.Definition.Parameters.FirstOrDefault(p => !values.ContainsKey(p.Id));
        var invalid = typing.FirstOrDefault(i =>
            i.Code == "allowlist"
            || (i.Code == "type"
                && (!PlanterTemplateDefinition.IsInteger(i.ParameterId) || values[i.ParameterId] is not TemplateNumberValue))
            || (i.Code == "finite" && !PlanterTemplateDefinition.NumberKeys.Contains(i.ParameterId)));

        if (typeErrors.Length > 0 || missing is not null || invalid is not null)
        {
            // This early model has one issue and default flags, so Drawable stays false and
            // nothing is built. The style falls back to "S01" unless the given style is an allowed
            // enum value. The context added at the end keeps Contexts the same length as Issues,
            // which Status relies on when it pairs them by index.
            var issue = new PlanterModel
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue sv && PlanterTemplateDefinition.Styles.Contains(sv.Value)
                    ? sv.Value : "S01",
            };
            if (typeErrors.Length > 0)
            {
                // Unknown parameters take precedence. The message carries their count and the
                // first id. Otherwise a missing parameter is reported ahead of an invalid one,
                // under the same family code with the ".2" variant message.
                issue.Issues.Add(new TemplateValidationIssue(typeErrors[0].ParameterId, "C-PLN-TEMPLATE",
                    PlanterParameterResolver.Phrase("C-PLN-TEMPLATE", typeErrors.Length, typeErrors[0].ParameterId)));
            }
            else
            {
                issue.Issues.Add(new TemplateValidationIssue(missing?.Id ?? invalid!.ParameterId, "C-PLN-TEMPLATE",
                    PlanterParameterResolver.Phrase("C-PLN-TEMPLATE.2")));
            }
            issue.Contexts.Add(new PlanterIssueContext(null, null, "shape", "main", ""));
            return issue;
        }

        string style = PlanterParameterResolver.Style(values);
        // Style "S04" evaluates only the tray. The pot stage, seating, path and drain are skipped,
        // and the reference stage runs instead.
        bool trayOnly = style == "S04";
        var model = new PlanterModel { Style = style, Device = device, Fixture = CurrentFixture };
        var f = new Collector(model);
        int segments = PlanterGeometryRules.Current;

        // Every field range error becomes a C-PLN-RANGE issue carrying its dependency group.
        // Status counts a range error as a geometry failure only when that group is "pot" or
        // "tray".
        var fe = PlanterParameterResolver.FieldErrors(values);
        foreach (var (id, message) in fe)
        {
            var (tab, group) = PlanterParameterResolver.PlaceOf(id);
            f.Error("C-PLN-RANGE", PlanterParameterResolver.Phrase("C-PLN-RANGE", PlanterParameterResolver.Label(id), message),
                id, tab, group, dep: PlanterTemplateDefinition.FieldDependency(id));
        }

        // 睡眠欄位（§A.7）不算約束
        var dormant = PlanterParameterResolver.DormantErrors(values);
        // All dormant fields are merged into one info note, filed under the place of the first
        // dormant field. Notes never affect status verdicts except the "warn" codes Status lists.
        if (dormant.Count > 0)
        {
            var (tab, group) = PlanterParameterResolver.PlaceOf(dormant[0]);
            f.Note("info", "N-PLN-DORMANT",
                PlanterParameterResolver.Phrase("N-PLN-DORMANT", string.Join("、", dormant.Select(PlanterParameterResolver.Label))),
                dormant[0], tab, group);
        }

        // Each flag is true when any field error belongs to that dependency group. A flagged group
        // skips its stage: the pot or tray is not built, water is marked bad, or the reference
        // size becomes unknown. refHzOn being true makes the r.hz value ignored.
        bool potUsed = NS("pot");
        bool trayUsed = NS("tray");
        bool waterUsed = NS("water");
        bool refUsed = NS("ref");
        bool refHzOn = NS("refH");

        // §J.2 夾具（生產上恆為空）——見 PlanterEvaluator.CurrentFixture。
        var fixture = CurrentFixture;
        // The seat offset comes only from a fixture and is 0 without one. It is added wherever the
        // pot's height over the tray matters: the pot shift, outlet height, water relation, path
        // plan and capacity.
        double seatOffset = fixture?.SeatOffset ?? 0;
        if (fixture is not null)
        {
            f.Note("info", "N-PLN-FIXTURE", PlanterParameterResolver.Phrase("N-PLN-FIXTURE", fixture!.Text()),
                "t.g", "check", "status");
        }

        // ---------------- 杯體 ----------------
        PlanterPotProfile? pot = null;
        bool potFine = false;
        // The pot stage runs only for non-tray styles whose pot fields have no range errors.
        // potBad only ever goes from false to true. potFine is set at the end of this block and so
        // stays false when the block is skipped, which also blocks the tray stage.
        if (!trayOnly && !potUsed)
        {
            pot = PlanterProfiles.Pot(values, segments, fixture);
            model.Pot = pot;
            bool potBad = false;

            if (pot.Cone)
            {
                var c = pot.Chain;
                // An inner mouth narrower than the inner floor by more than E9 is an inverse cone
                // error. If the two are within E9 of each other the cone is really a straight
                // wall, which is only an info note. For example, 40 against 40.0000000005 gives
                // the note.
                if (c.MouthInner < c.FloorInner - E9)
                {
                    f.Error("C-PLN-CONE-INVERSE", PlanterParameterResolver.Phrase("C-PLN-CONE-INVERSE",
                        PlanterParameterResolver.R(c.MouthInner), PlanterParameterResolver.R(c.FloorInner)),
                        "p.Dt", "shape", "main", ["p.Db"], dep: "pot");
                    potBad = true;
                }
                else if (Math.Abs(c.MouthInner - c.FloorInner) <= E9)
                {
                    f.Note("info", "N-PLN-CONE-FLAT", PlanterParameterResolver.Phrase("N-PLN-CONE-FLAT"), "p.Dt", "shape", "main");
                }
            }

            // A square pot's corner radius may not exceed half its shorter side. For example, L 80
            // and W 60 give a limit of 30, so R 30.5 fails and R 30 passes.
            if (pot.Square && pot.R > Math.Min(pot.L, pot.W) / 2 + E9)
            {
                f.Error("C-PLN-INNER-RADIUS", PlanterParameterResolver.Phrase("C-PLN-INNER-RADIUS",
                    PlanterParameterResolver.R(pot.R), PlanterParameterResolver.R(Math.Min(pot.L, pot.W) / 2)), "p.R", "shape", "main", dep: "pot");
                potBad = true;
            }

            // The negated comparisons also catch NaN, since NaN > E9 is false. So a round pot
            // whose outer bottom or floor radius is zero, negative or undefined is rejected.
            if (pot.Round && (!(pot.OuterBottomRadius > E9) || !(pot.FloorRadius > E9)))
            {
                f.Error("C-PLN-BOTTOM-RADIUS", PlanterParameterResolver.Phrase("C-PLN-BOTTOM-RADIUS",
                    PlanterParameterResolver.R(pot.OuterBottomRadius, 3), PlanterParameterResolver.R(pot.FloorRadius, 3)),
                    "p.Db", "shape", "main", dep: "pot");
                potBad = true;
            }

            // Walls and bottoms thinner than 1.2 only warn. They do not set potBad, so drawing
            // still goes ahead.
            if (pot.Wall < 1.2)
            {
                f.Note("warn", "N-PLN-WALL-THIN", PlanterParameterResolver.Phrase("N-PLN-WALL-THIN", PlanterParameterResolver.R(pot.Wall), PlanterParameterResolver.R(1.2)),
                    "p.t", "shape", "main");
            }

            if (pot.Bottom < 1.2)
            {
                f.Note("warn", "N-PLN-BOT-THIN", PlanterParameterResolver.Phrase("N-PLN-BOT-THIN", PlanterParameterResolver.R(pot.Bottom), PlanterParameterResolver.R(1.2)),
                    "p.tb", "shape", "main");
            }

            // outer0, the outer outline at height 0, is computed only while potBad is still false.
            // The foot-containment check below also requires !potBad, and potBad never turns back
            // to false, so outer0 is always non-null when that check uses it.
            var outer0 = potBad ? null : pot.OuterAt(0);

            if (pot.FootOn && !potBad)
            {
                // The chamfer is checked first against half the smaller foot side, then against
                // pot.E. A chamfer exactly equal to half within E9 is allowed but reported: Fa =
                // Fb = 4 with c = 2 gives a point-topped foot, and Fa = 4, Fb = 6, c = 2 gives a
                // line. The 1e-12 guard stops a zero chamfer on zero-size feet from being
                // reported.
                double c = pot.Fc;
                double half = Math.Min(pot.Fa, pot.Fb) / 2;
                if (c > half + E9)
                {
                    f.Error("C-PLN-CHAMFER-BIG", PlanterParameterResolver.Phrase("C-PLN-CHAMFER-BIG", PlanterParameterResolver.R(c), PlanterParameterResolver.R(half)), "f.c", "shape", "foot", dep: "pot");
                    potBad = true;
                }
                else if (c > pot.E + E9)
                {
                    f.Error("C-PLN-CHAMFER-HIGH", PlanterParameterResolver.Phrase("C-PLN-CHAMFER-HIGH", PlanterParameterResolver.R(c), PlanterParameterResolver.R(pot.E)), "f.c", "shape", "foot", dep: "pot");
                    potBad = true;
                }
                else if (c > 1e-12 && Math.Abs(c - half) <= E9)
                {
                    bool point = Math.Abs(pot.Fa - pot.Fb) <= E9;
                    f.Note("info", point ? "N-PLN-FOOT-POINT" : "N-PLN-FOOT-LINE",
                        PlanterParameterResolver.Phrase(point ? "N-PLN-FOOT-POINT" : "N-PLN-FOOT-LINE", PlanterParameterResolver.R(c)), "f.c", "shape", "foot");
                }

                if (Math.Min(pot.Fa, pot.Fb) < 2)
                {
                    f.Note("warn", "N-PLN-FOOT-SMALL", PlanterParameterResolver.Phrase("N-PLN-FOOT-SMALL",
                        PlanterParameterResolver.R(pot.Fa), PlanterParameterResolver.R(pot.Fb), PlanterParameterResolver.R(2)), "f.a", "shape", "foot");
                }

                // A ring foot is valid only when 0 < Inner < Outer. Without a ring, the discrete
                // feet need a positive centre radius for round pots, or positive centre X and Y
                // for square ones. The round detail message shows the outer bottom radius, the
                // inset and the resulting centre radius.
                var ringF = pot.Ring;
                if (ringF is not null)
                {
                    if (!(ringF.Inner > 0) || !(ringF.Outer > ringF.Inner))
                    {
                        f.Error("C-PLN-FOOT-CENTER", PlanterParameterResolver.Phrase("C-PLN-FOOT-CENTER.2"), "f.in",
                            "shape", "foot", dep: "pot");
                        potBad = true;
                    }
                }
                else if (pot.Round ? !(pot.FootCenterRadius > E9)
                    : !(pot.FootCenterX > E9) || !(pot.FootCenterY > E9))
                {
                    string detail = pot.Round
                        ? PlanterParameterResolver.Phrase("foot.centerRound", PlanterParameterResolver.R(pot.OuterBottomRadius, 3),
                            PlanterParameterResolver.R(pot.Fin), PlanterParameterResolver.R(pot.FootCenterRadius, 3))
                        : PlanterParameterResolver.Phrase("foot.centerSquare", PlanterParameterResolver.R(pot.FootCenterX, 3),
                            PlanterParameterResolver.R(pot.FootCenterY, 3));
                    f.Error("C-PLN-FOOT-CENTER", PlanterParameterResolver.Phrase("C-PLN-FOOT-CENTER", detail), "f.in", "shape", "foot", dep: "pot");
                    potBad = true;
                }

                // 包含裕量：判定讀裕量
                if (!potBad && pot.Ring is null)
                {
                    var outside = new List<string>();
                    var touching = new List<string>();
                    foreach (var q in pot.Feet)
                    {
                        double margin = q.Top.Min(vertex => PlanterPlanar.SignedConvex(vertex, outer0!));
                        q.Margin = margin;
                        if (margin < -Eps)
                        {
                            outside.Add(PlanterParameterResolver.Phrase("foot.out", q.Name, PlanterParameterResolver.R(-margin, 3)));
                        }
                        else if (margin <= Eps)
                        {
                            touching.Add(q.Name);
                        }
                    }

                    if (outside.Count > 0)
                    {
                        f.Error("C-PLN-FOOT-OUT", PlanterParameterResolver.Phrase("C-PLN-FOOT-OUT", string.Join("、", outside)), "f.in", "shape", "foot", dep: "pot");
                        potBad = true;
                    }
                    else if (touching.Count > 0)
                    {
                        f.Error("C-PLN-FOOT-EDGE", PlanterParameterResolver.Phrase("C-PLN-FOOT-EDGE", string.Join("、", touching)), "f.in", "shape", "foot", dep: "pot");
                        potBad = true;
                    }

                    // Every pair of feet is tested once. A separation at or below Eps fails,
                    // worded as an overlap when below -Eps and as touching otherwise. All failing
                    // pairs are merged into one error.
                    var overlapping = new List<string>();
                    for (int i = 0; i < pot.Feet.Count; i++)
                    {
                        for (int j = i + 1; j < pot.Feet.Count; j++)
                        {
                            double sep = PlanterPlanar.ConvexSeparation(pot.Feet[i].Top, pot.Feet[j].Top);
                            if (sep <= Eps)
                            {
                                overlapping.Add(PlanterParameterResolver.Phrase(sep < -Eps ? "foot.overlap" : "foot.touch",
                                    pot.Feet[i].Name, pot.Feet[j].Name));
                            }
                        }
                    }

                    if (overlapping.Count > 0)
                    {
                        f.Error("C-PLN-FOOT-OVERLAP", PlanterParameterResolver.Phrase("C-PLN-FOOT-OVERLAP", string.Join("、", overlapping)),
                            "f.n", "shape", "foot", dep: "pot");
                        potBad = true;
                    }
                }
            }

            // holeBad is kept apart from potBad. Hole overlap, touching and hole-over-foot errors
            // set only holeBad, which goes to model.HoleDiagnostic, so the tray and solids are
            // still built. Edge violations set potBad and stop the later stages.
            bool holeBad = false;
            if (pot.DrainOn && !potBad)
            {
                var holes = pot.Holes;
                double r = pot.HoleRadius;
                var names = pot.HoleKey;
                // A hole diameter below 2 only warns. For example, HoleRadius 0.8 gives diameter
                // 1.6.
                if (2 * r < 2)
                {
                    f.Note("warn", "N-PLN-HOLE-SMALL", PlanterParameterResolver.Phrase("N-PLN-HOLE-SMALL", PlanterParameterResolver.R(2 * r), PlanterParameterResolver.R(2)), "d.dh", "drain", "hole");
                }

                var overlaps = new List<string>();
                var touches = new List<string>();
                var webs = new List<string>();
                for (int i = 0; i < holes.Count; i++)
                {
                    for (int j = i + 1; j < holes.Count; j++)
                    {
                        // The gap is the distance between centres minus both radii. Centres 6
                        // apart with radii 2.5 give a gap of 1, which is clear. Radii 2.6 give
                        // 0.8, a thin-web warning. Gaps within ±Eps are touching and anything
                        // below -Eps is an overlap.
                        double gap = Math.Sqrt(Math.Pow(holes[i].Center.X - holes[j].Center.X, 2) + Math.Pow(holes[i].Center.Y - holes[j].Center.Y, 2)) - holes[i].Radius - holes[j].Radius;
                        if (gap < -Eps)
                        {
                            overlaps.Add(PlanterParameterResolver.Phrase("hole.overlap", holes[i].Name, holes[j].Name, PlanterParameterResolver.R(-gap, 4)));
                        }
                        else if (gap <= Eps)
                        {
                            touches.Add(PlanterParameterResolver.Phrase("hole.touch", holes[i].Name, holes[j].Name));
                        }
                        else if (gap < 1)
                        {
                            webs.Add(PlanterParameterResolver.Phrase("hole.web", holes[i].Name, holes[j].Name, PlanterParameterResolver.R(gap, 3)));
                        }
                    }
                }

                // HoleKey is used as the field for every hole message, so they all point at one
                // place in the form. Overlap and touching each add their own error, and both can
                // appear together.
                if (overlaps.Count > 0) { f.Error("C-PLN-HOLE-OVERLAP", PlanterParameterResolver.Phrase("C-PLN-HOLE-OVERLAP", PlanterParameterResolver.ListFour(overlaps)), names, "drain", "hole", dep: "pot"); holeBad = true; }
                if (touches.Count > 0) { f.Error("C-PLN-HOLE-TOUCH", PlanterParameterResolver.Phrase("C-PLN-HOLE-TOUCH", PlanterParameterResolver.ListFour(touches)), names, "drain", "hole", dep: "pot"); holeBad = true; }
                if (webs.Count > 0) { f.Note("warn", "N-PLN-HOLE-WEB", PlanterParameterResolver.Phrase("N-PLN-HOLE-WEB", PlanterParameterResolver.R(1), PlanterParameterResolver.ListFour(webs)), names, "drain", "hole"); }

                var innerFloor = pot.InnerAt(pot.Bottom);
                var edgeBad = new List<string>();
                var edgeThin = new List<string>();
                foreach (var h in holes)
                {
                    // The edge clearance is measured against the exact shape: for round pots the
                    // smaller of floor and outer bottom radius minus the centre distance and hole
                    // radius, for square pots the signed rounded-rectangle distance minus the
                    // radius. The polygon margin then checks the faceted hole against the faceted
                    // inner floor.
                    double edge = pot.Round
                        ? Math.Min(pot.FloorRadius, pot.OuterBottomRadius) - Math.Sqrt(h.Center.X * h.Center.X + h.Center.Y * h.Center.Y) - h.Radius
                        : PlanterPlanar.SignedRoundRect(h.Center.X, h.Center.Y, pot.L / 2, pot.W / 2, pot.R) - h.Radius;
                    double poly = h.Polygon.Min(v => PlanterPlanar.SignedConvex(v, innerFloor));
                    h.EdgeMargin = edge;
                    h.PolygonMargin = poly;
                    // Failures are ordered: outside, touching, faceted-only failure when the exact
                    // edge is positive but the polygon reaches the floor outline, and finally a
                    // thin edge under 1. For example, a round floor of 30, an outer bottom of 32,
                    // a centre at 25 and radius 3 give an edge of 2, which passes unless the
                    // polygon check fails.
                    if (edge < -Eps)
                    {
                        edgeBad.Add(PlanterParameterResolver.Phrase(pot.Square ? "hole.edgeSquare" : "hole.edgeRound", h.Name, PlanterParameterResolver.R(-edge, 3)));
                    }
                    else if (edge <= Eps)
                    {
                        edgeBad.Add(PlanterParameterResolver.Phrase("hole.edgeTouch", h.Name));
                    }
                    else if (poly <= Eps)
                    {
                        edgeBad.Add(PlanterParameterResolver.Phrase("hole.edgeDiscrete", h.Name, PlanterParameterResolver.R(edge, 4)));
                    }
                    else if (edge < 1)
                    {
                        edgeThin.Add(PlanterParameterResolver.Phrase("hole.edgeThin", h.Name, PlanterParameterResolver.R(edge, 3)));
                    }
                }

                if (edgeBad.Count > 0) { f.Error("C-PLN-HOLE-EDGE", PlanterParameterResolver.Phrase("C-PLN-HOLE-EDGE", PlanterParameterResolver.ListFour(edgeBad)), names, "drain", "hole", dep: "pot"); potBad = true; }
                if (edgeThin.Count > 0) { f.Note("warn", "N-PLN-HOLE-EDGE-THIN", PlanterParameterResolver.Phrase("N-PLN-HOLE-EDGE-THIN", PlanterParameterResolver.R(1), PlanterParameterResolver.ListFour(edgeThin)), names, "drain", "hole"); }

                // Holes are tested against feet only when no edge error exists. For a ring, the
                // margin is max(Inner − dist, dist − Outer) − r, which is positive when the hole
                // sits fully inside the ring's opening or fully outside it. For example, Inner 10,
                // Outer 14, dist 5, r 2 gives max(5, −9) − 2 = 3, which is clear.
                if (pot.FootOn && edgeBad.Count == 0)
                {
                    var footBad = new List<string>();
                    var footThin = new List<string>();
                    foreach (var h in holes)
                    {
                        if (pot.Ring is { } ring)
                        {
                            double dist = Math.Sqrt(h.Center.X * h.Center.X + h.Center.Y * h.Center.Y);
                            double fm = Math.Max(ring.Inner - dist, dist - ring.Outer) - h.Radius;
                            if (fm <= Eps) { footBad.Add(PlanterParameterResolver.Phrase(fm < -Eps ? "hole.footIn" : "hole.footOn", h.Name, PlanterParameterResolver.Phrase("foot.ring"))); }
                            else if (fm < 1) { footThin.Add(PlanterParameterResolver.Phrase("hole.footThin", h.Name, PlanterParameterResolver.Phrase("foot.ring"), PlanterParameterResolver.R(fm, 3))); }
                        }
                        else
                        {
                            foreach (var q in pot.Feet)
                            {
                                // For discrete feet, the margin is the distance from the hole
                                // centre to the outside of each foot's top minus the hole radius.
                                // Each foot is tested separately, so one hole can add several
                                // messages.
                                double fm = PlanterPlanar.ConvexOutside(h.Center, q.Top) - h.Radius;
                                if (fm <= Eps) { footBad.Add(PlanterParameterResolver.Phrase(fm < -Eps ? "hole.footIn" : "hole.footOn", h.Name, q.Name)); }
                                else if (fm < 1) { footThin.Add(PlanterParameterResolver.Phrase("hole.footThin", h.Name, q.Name, PlanterParameterResolver.R(fm, 3))); }
                            }
                        }
                    }

                    if (footBad.Count > 0) { f.Error("C-PLN-HOLE-FOOT", PlanterParameterResolver.Phrase("C-PLN-HOLE-FOOT", PlanterParameterResolver.ListFour(footBad)), names, "drain", "hole", ["f.in"], dep: "pot"); holeBad = true; }
                    if (footThin.Count > 0) { f.Note("warn", "N-PLN-HOLE-FOOT-THIN", PlanterParameterResolver.Phrase("N-PLN-HOLE-FOOT-THIN", PlanterParameterResolver.R(1), PlanterParameterResolver.ListFour(footThin)), names, "drain", "hole"); }
                }
            }
            else if (!pot.DrainOn)
            {
                // The no-drain note appears only when drainage is off. A pot that is already bad
                // with drainage on gets no drain note and skips the hole checks.
                f.Note("info", "N-PLN-NO-DRAIN", PlanterParameterResolver.Phrase("N-PLN-NO-DRAIN"), "d.on", "drain", "hole");
            }

            potFine = !potBad;
            model.HoleDiagnostic = holeBad;
        }
        // Checks for cancellation between stages, so a cancelled call stops before building the
        // tray or the solids.
        token.ThrowIfCancellationRequested();

        // ---------------- 水盤 ----------------
        PlanterTrayProfile? tray = null;
        // The tray is built for tray-only styles, or after a sound pot, and only when tray fields
        // have no errors. It is sized from the pot unless the style is tray-only. The
        // corner-radius check applies only to tray-only styles. A null inner outline means no
        // usable interior and is an error in every case.
        if ((trayOnly || potFine) && !trayUsed)
        {
            tray = PlanterProfiles.Tray(values, trayOnly ? null : pot);
            model.Tray = tray;
            if (trayOnly && tray.Shape == "rrect" && tray.R > Math.Min(tray.L, tray.W) / 2 + E9)
            {
                f.Error("C-PLN-TRAY-RADIUS", PlanterParameterResolver.Phrase("C-PLN-TRAY-RADIUS",
                    PlanterParameterResolver.R(tray.R), PlanterParameterResolver.R(Math.Min(tray.L, tray.W) / 2)), "t.R", "drain", "tray", dep: "tray");
            }

            if (tray.Inner is null)
            {
                f.Error("C-PLN-TRAY-NONE", PlanterParameterResolver.Phrase("C-PLN-TRAY-NONE", PlanterParameterResolver.R(tray.G, 3)), "t.g",
                    "drain", "tray", dep: "tray");
            }

            if (tray.Wall < 1.2)
            {
                f.Note("warn", "N-PLN-TRAY-WALL-THIN", PlanterParameterResolver.Phrase("N-PLN-TRAY-WALL-THIN", PlanterParameterResolver.R(tray.Wall), PlanterParameterResolver.R(1.2)),
                    "t.w", "drain", "tray");
            }

            if (tray.Bottom < 1.2)
            {
                f.Note("warn", "N-PLN-TRAY-BOT-THIN", PlanterParameterResolver.Phrase("N-PLN-TRAY-BOT-THIN", PlanterParameterResolver.R(tray.Bottom), PlanterParameterResolver.R(1.2)),
                    "t.tt", "drain", "tray");
            }

            if (!trayOnly)
            {
                // tray.G is the pot-to-tray clearance. Below -Eps it is an interference error and
                // sets FitBad. Within ±Eps it is a zero-fit warning, up to 0.01 a near warning,
                // and under 0.5 a tight warning. For example, 0.005 gives near, 0.3 gives tight
                // and 0.6 gives nothing.
                double fit = tray.G;
                model.FitBad = fit < -Eps;
                if (fit < -Eps)
                {
                    f.Error("C-PLN-FIT-NEG", PlanterParameterResolver.Phrase("C-PLN-FIT-NEG", PlanterParameterResolver.R(fit, 4), PlanterParameterResolver.R(-fit, 4)), "t.g",
                        "drain", "tray", dep: "tray");
                }
                else if (Math.Abs(fit) <= Eps)
                {
                    f.Note("warn", "N-PLN-FIT-ZERO", PlanterParameterResolver.Phrase("N-PLN-FIT-ZERO"), "t.g", "drain", "tray");
                }
                else if (fit <= 0.01)
                {
                    f.Note("warn", "N-PLN-FIT-NEAR", PlanterParameterResolver.Phrase("N-PLN-FIT-NEAR", PlanterParameterResolver.R(fit, 4)), "t.g", "drain", "tray");
                }
                else if (fit < 0.5)
                {
                    f.Note("warn", "N-PLN-FIT-TIGHT", PlanterParameterResolver.Phrase("N-PLN-FIT-TIGHT", PlanterParameterResolver.R(fit, 3), PlanterParameterResolver.R(0.5)), "t.g", "drain", "tray");
                }

                // tray.Below only adds an info note comparing pot.E with tray.Ht and does not
                // block anything.
                if (tray.Below)
                {
                    f.Note("info", "N-PLN-POT-ABOVE", PlanterParameterResolver.Phrase("N-PLN-POT-ABOVE", PlanterParameterResolver.R(pot!.E), PlanterParameterResolver.R(tray.Ht)),
                        "f.e", "shape", "foot");
                }
            }
        }
        else if (!trayOnly && !potFine)
        {
            // When the pot failed, the tray is not built and this note explains why. No note is
            // added when the tray is skipped because of its own field errors.
            f.Note("info", "N-PLN-TRAY-WAIT", PlanterParameterResolver.Phrase("N-PLN-TRAY-WAIT"), "p.H", "shape", "main");
        }

        // Drawable needs a usable tray interior with no tray-radius error, plus a sound pot unless
        // the style is tray-only. f.Has compares family codes, so ".N" message variants also
        // count.
        bool trayFine = tray is not null && tray.Inner is not null && !f.Has("C-PLN-TRAY-RADIUS");
        model.Drawable = (trayOnly || potFine) && trayFine;

        // ---------------- 件 ----------------
        PlanterSolid? potSolid = null;
        PlanterSolid? traySolid = null;
        if (model.Drawable)
        {
            token.ThrowIfCancellationRequested();
            if (pot is not null)
            {
                // Solids and members are built only for drawable models. The pot member exists
                // only when a pot profile exists. Each member's pose comes from the "o.pp" or
                // "o.pt" value.
                potSolid = PlanterSolid.Build(PlanterLayers.Pot(pot), token);
                model.PotMember = Member("pot", style, potSolid, PlanterParameterResolver.E(values, "o.pp"));
            }

            traySolid = PlanterSolid.Build(PlanterLayers.Tray(tray!), token);
            model.TrayMember = Member("tray", style, traySolid, PlanterParameterResolver.E(values, "o.pt"));

            foreach (var member in new[] { model.PotMember, model.TrayMember })
            {
                if (member is null)
                {
                    continue;
                }

                var solid = member.Solid;
                // An open mesh is reported instead of the validity problems, since those are only
                // listed for closed meshes. More than one connected component is reported
                // separately, so a closed mesh can still fail for being disconnected.
                if (!solid.Closed)
                {
                    f.Error("C-PLN-MESH-OPEN", PlanterParameterResolver.Phrase("C-PLN-MESH-OPEN", member.Name, solid.OpenEdges), "p.H", "shape", "main", dep: "pot");
                }
                else if (!solid.Valid)
                {
                    f.Error("C-PLN-MESH-INVALID", PlanterParameterResolver.Phrase("C-PLN-MESH-INVALID", member.Name, MeshProblems(solid)), "p.H", "shape", "main", dep: "pot");
                }

                if (solid.Components > 1)
                {
                    f.Error("C-PLN-DISCONNECTED", PlanterParameterResolver.Phrase("C-PLN-DISCONNECTED", member.Name, solid.Components), "f.e", "shape", "foot", dep: "pot");
                }
            }

            if (pot is not null && pot.DrainOn && potSolid is not null)
            {
                // The ray check runs only on a built pot solid with drainage on. RayChecked
                // records how many holes were checked and appears in the geometry status text.
                // Only the blind list is used.
                var (blind, _) = PlanterLayers.RayCheck(potSolid, pot);
                model.RayChecked = pot.Holes.Count;
                if (blind.Count > 0)
                {
                    f.Error("C-PLN-HOLE-BLIND", PlanterParameterResolver.Phrase("C-PLN-HOLE-BLIND", string.Join("、", blind)), "d.dh", "drain", "hole", dep: "pot");
                }
            }

            // 放置姿態（§A.6）
            model.PotShift = tray!.Bottom + (pot?.E ?? 0) + seatOffset;
            // The pot's bounds are shifted up by PotShift, the sum of tray bottom thickness, pot.E
            // and seat offset, before they are merged with the tray's bounds. The result is the
            // assembled envelope. A tray-only model uses the tray bounds alone.
            var tb = traySolid.Bounds;
            if (potSolid is not null)
            {
                var pb = potSolid.Bounds;
                model.Envelope = (new CadVector3(Math.Min(pb.Min.X, tb.Min.X), Math.Min(pb.Min.Y, tb.Min.Y), Math.Min(pb.Min.Z + model.PotShift, tb.Min.Z)),
                                  new CadVector3(Math.Max(pb.Max.X, tb.Max.X), Math.Max(pb.Max.Y, tb.Max.Y), Math.Max(pb.Max.Z + model.PotShift, tb.Max.Z)));
            }
            else
            {
                model.Envelope = tb;
            }

            // §C.6 預設姿態以 90 mm 為界：逐件檢查，組合時另查包覆。
            var realMembers = new[] { model.PotMember, model.TrayMember }.Where(x => x is not null).Select(x => x!).ToList();
            // A member counts as over when any bounding dimension exceeds 90; the extra 1e-9 keeps
            // exactly 90 from failing on rounding noise. The envelope is tested only when there is
            // a pot as well. For example, a pot of 85 by 85 by 92 is over.
            var over = realMembers.Where(x => x.Size.Any(v => v > 90.000000001)).ToList();
            bool envelopeOver = !trayOnly && model.EnvelopeSize.Any(v => v > 90.000000001);
            model.Default90 = over.Count == 0 && !envelopeOver;

            // 切片板（§A.6：看列印方向）：依部件，不依包覆
            if (!model.Default90)
            {
                // The note lists each oversized member with its size, then the assembled envelope
                // if it is oversized too. It is filed under t.D for tray-only styles and p.H
                // otherwise.
                var lines = over.Select(x => PlanterParameterResolver.Phrase("def.member", x.Name, PlanterParameterResolver.Size(x.Size))).ToList();
                if (envelopeOver)
                {
                    lines.Add(PlanterParameterResolver.Phrase("def.asm", PlanterParameterResolver.Size(model.EnvelopeSize)));
                }

                f.Note("info", "N-PLN-DEF90", PlanterParameterResolver.Phrase("N-PLN-DEF90", string.Join("；", lines)), trayOnly ? "t.D" : "p.H", "check", "out");
            }

            // Each member's print size is tested against the device on its own. One member fits
            // the plate exactly when it fits the device. Two members must fit side by side along X
            // or stacked along Y with a 5 gap. For example, [100,100,80] and [120,120,20] on a 256
            // cube give sumX 225, so they fit as a row.
            var sizes = realMembers.Select(x => x.PrintSize).ToList();
            var fits = sizes.Select(device.Fits).ToList();
            if (realMembers.Count < 2)
            {
                model.Plate = new PlanterPlateFit(fits, fits[0], "", sizes);
            }
            else
            {
                double sumX = sizes.Sum(s => s[0]) + 5 * (sizes.Count - 1);
                double maxY = sizes.Max(s => s[1]);
                double maxZ = sizes.Max(s => s[2]);
                double maxXa = sizes.Max(s => s[0]);
                double sumYa = sizes.Sum(s => s[1]) + 5 * (sizes.Count - 1);
                bool row = sumX <= device.X + E9 && maxY <= device.Y + E9 && maxZ <= device.Z + E9;
                bool col = maxXa <= device.X + E9 && sumYa <= device.Y + E9 && maxZ <= device.Z + E9;
                model.Plate = new PlanterPlateFit(fits, row || col,
                    row ? PlanterParameterResolver.Phrase("plate.row", PlanterParameterResolver.R(5)) : col ? PlanterParameterResolver.Phrase("plate.col", PlanterParameterResolver.R(5)) : PlanterParameterResolver.Phrase("plate.none"),
                    sizes);
            }
        }

        // ---------------- 座姿 ----------------
        if (model.Drawable && !trayOnly)
        {
            // The pot solid is lifted by PotShift and its lowest vertex is compared with the tray
            // bottom. A gap below -Eps means penetration, an error. A gap above Eps means the pot
            // floats, a warning, called near when it is at most 0.01. Only a gap within ±Eps leads
            // to contact analysis.
            var wholePieces = potSolid!.Shift(model.PotShift);
            double lowest = wholePieces.Mesh.Vertices.Min(v => v.Position.Z);
            double gap = lowest - tray!.Bottom;
            string seatKind = pot!.FootOn ? PlanterParameterResolver.Phrase("seat.footShort") : PlanterParameterResolver.Phrase("seat.body");
            if (gap < -Eps)
            {
                model.Seat = new PlanterSeat("pen", gap, 0, 0, false, [], 0);
                f.Error("C-PLN-NOT-SEATED", PlanterParameterResolver.Phrase("C-PLN-NOT-SEATED",
                    PlanterParameterResolver.R(-gap, 4), PlanterParameterResolver.Phrase(pot.FootOn ? "seat.footBottom" : "seat.body"),
                    PlanterParameterResolver.R(lowest, 4), PlanterParameterResolver.R(tray.Bottom, 4)), "t.g", "check", "status", dep: "");
            }
            else if (gap > Eps)
            {
                bool near = gap <= 0.01;
                model.Seat = new PlanterSeat(near ? "near" : "gap", gap, 0, 0, false, [], 0);
                f.Note("warn", near ? "N-PLN-SEAT-NEAR" : "N-PLN-SEAT-GAP",
                    PlanterParameterResolver.Phrase(near ? "N-PLN-SEAT-NEAR" : "N-PLN-SEAT-GAP", PlanterParameterResolver.R(gap, 4), seatKind), "t.g", "check", "status");
            }
            else
            {
                var contact = PlanterContact.Between(wholePieces, traySolid!);
                double area = PlanterContact.SeatArea(contact);
                double side = PlanterContact.SideArea(contact);
                // Contact with positive seat area is a face seat. Otherwise the lowest-point count
                // decides: with discrete feet, at most one point per foot gives a point seat, and
                // more gives a line. For example, 4 feet and 4 lowest points give point, and 8
                // give line. With a ring foot the limit is 0.
                if (area > E9)
                {
                    model.Seat = new PlanterSeat("face", gap, area, side, true, contact, wholePieces.LowestPointCount());
                }
                else
                {
                    int n = wholePieces.LowestPointCount();
                    bool point = n <= (pot.Ring is null ? pot.Feet.Count : 0);
                    model.Seat = new PlanterSeat(point ? "point" : "line", gap, 0, side, true, contact, n);
                    f.Note("warn", "N-PLN-SEAT-EDGE", PlanterParameterResolver.Phrase("N-PLN-SEAT-EDGE", PlanterParameterResolver.Phrase(point ? "kind.point" : "kind.line"), n), "f.c", "shape", "foot");
                }

                // Side contact is noted only for a face seat, because the other seat kinds already
                // carry a warning.
                if (model.Seat.Kind == "face" && Math.Abs(side) > E9)
                {
                    f.Note("info", "N-PLN-SIDE-CONTACT", PlanterParameterResolver.Phrase("N-PLN-SIDE-CONTACT", PlanterParameterResolver.R(side, 3)), "t.g", "drain", "tray");
                }
            }
        }

        // ---------------- 路徑 ----------------
        if (model.Drawable && !trayOnly)
        {
            // The fixture obstacle is passed to the planner only when the fixture has one and
            // marks it used. If the path is blocked, the error is filed under the foot field when
            // the first hit is external and under the tray fit otherwise. A missing progress value
            // is shown as 0.
            var plan = PlanterPaths.Plan(pot!, tray!, seatOffset, fixture?.Obstacle is { } o && fixture.ObstacleUsed ? o : null);
            model.Path = plan;
            if (plan.Blocked)
            {
                var hit = plan.First.Count > 0 ? plan.First[0] : null;
                string detail = string.Join("、", plan.First.Select(x => PlanterParameterResolver.Phrase("pair", x.Part, x.With)).Distinct());
                bool ext = hit is not null && hit.External;
                f.Error("C-PLN-PATH-HIT", PlanterParameterResolver.Phrase("C-PLN-PATH-HIT", PlanterParameterResolver.R(plan.Progress.GetValueOrDefault(), 2),
                    PlanterParameterResolver.R(plan.Top, 3), detail,
                    PlanterParameterResolver.Phrase(plan.AtTarget.Count > 0 ? "path.block.target" : "path.block.mid")),
                    ext ? "f.e" : "t.g", ext ? "check" : "drain", ext ? "status" : "tray", path: "insert");
            }
        }

        // ---------------- 排水 ----------------
        if (!trayOnly && pot is not null)
        {
            // Every non-tray model with a pot gets a basic drain record, even one that is not
            // drawable. Its outlet height is pot.E plus seat offset. The block below replaces it
            // when drainage is analysed.
            model.Drain = new PlanterDrain(pot.DrainOn, pot.E + seatOffset, (0, 0), 0, [], false, null);
        }

        if (model.Drawable && !trayOnly && pot!.DrainOn)
        {
            var potZ = pot.E + seatOffset;
            // held pairs the exact total hole area with the faceted polygon area. For example, 4
            // holes of radius 3 give 4·π·9 ≈ 113.1 exactly. Without feet the outlet is sealed by
            // definition. A penetrating seat leaves connectivity unknown, with its reason stored
            // in the record.
            var held = (pot.Holes.Count * Math.PI * pot.HoleRadius * pot.HoleRadius, pot.Holes.Count * PlanterPlanar.RegularPolygonArea(pot.HoleSegments, pot.HoleRadius));
            if (!pot.FootOn)
            {
                model.Drain = new PlanterDrain(true, potZ, held, 0, [], true, null);
                f.Error("C-PLN-OUTLET-SEALED", PlanterParameterResolver.Phrase("C-PLN-OUTLET-SEALED"), "f.e", "shape", "foot");
            }
            else if (model.Seat is not null && model.Seat.Kind == "pen")
            {
                model.Drain = new PlanterDrain(true, potZ, held, 0, [], false, PlanterParameterResolver.Phrase("drain.unk.pen"));
            }
            else
            {
                // The tray floor is split into regions by the ring or by the feet tops, and the
                // largest region counts as the open one. On equal areas the first such region
                // wins, because the comparison is strict. Holes that land in any other region are
                // listed as closed and marked on the hole itself.
                var floor = pot.Ring is not null
                    ? RingRegions(tray!.Inner!, pot.Ring)
                    : PlanterPlanar.Regions(tray!.Inner!, pot.Feet.Select(q => q.Top));
                int best = -1;
                double bestArea = -1;
                for (int i = 0; i < floor.Count; i++)
                {
                    if (floor[i].Area > bestArea) { bestArea = floor[i].Area; best = i; }
                }

                var closed = new List<string>();
                foreach (var h in pot.Holes)
                {
                    int at = PlanterPlanar.RegionOf(floor, h.Center);
                    h.Connected = at == best;
                    if (at != best) { closed.Add(h.Name); }
                }

                model.Drain = new PlanterDrain(true, potZ, held, floor.Count, closed, false, null);
                if (closed.Count > 0)
                {
                    f.Error("C-PLN-DRAIN-CLOSED", PlanterParameterResolver.Phrase("C-PLN-DRAIN-CLOSED", string.Join("、", closed), PlanterParameterResolver.R(potZ, 3)), "f.in", "shape", "foot");
                }
            }
        }

        // ---------------- 水位 ----------------
        bool waterOn = PlanterParameterResolver.WaterUsed(values);
        // Water is on but its fields have errors, so it is recorded as used and bad without a
        // height. Status then reports it as unknown, and capacity gets no water height.
        if (waterOn && waterUsed)
        {
            model.Water = new PlanterWater(true, null, true, false, null, null);
        }
        else if (waterOn)
        {
            double water = Number("w.h");
            // The rim height comes from the built tray, or else from the raw t.Ht value if that
            // field has no error, and is null otherwise. A null rim skips the rim and outlet
            // checks and marks the record so Status reports the rim as unknown.
            double? rim = tray is not null ? tray.Ht : !HasFieldError("t.Ht") ? Number("t.Ht") : null;
            string? relation = null;
            double? pz = null;
            if (rim is { } rz)
            {
                // Water above the rim by more than Eps is an error, and level with it within Eps
                // is a warning. The water-to-outlet relation is worked out only for a drawable
                // footed pot with drainage whose seat is not penetrating. Below the outlet is dry
                // (info); within ±Eps is level, and above is submerged, both warnings.
                if (water > rz + Eps)
                {
                    f.Error("C-PLN-WATER-OVER", PlanterParameterResolver.Phrase("C-PLN-WATER-OVER", PlanterParameterResolver.R(water, 3), PlanterParameterResolver.R(rz, 3), PlanterParameterResolver.R(water - rz, 3)), "w.h", "drain", "water", dep: "water");
                }
                else if (Math.Abs(water - rz) <= Eps)
                {
                    f.Note("warn", "N-PLN-WATER-RIM", PlanterParameterResolver.Phrase("N-PLN-WATER-RIM"), "w.h", "drain", "water");
                }

                if (model.Drawable && !trayOnly && pot!.DrainOn && pot.FootOn && model.Seat is { } ps && ps.Kind != "pen")
                {
                    double potZ = pot.E + seatOffset;
                    pz = potZ;
                    if (water < potZ - Eps)
                    {
                        relation = "dry";
                        f.Note("info", "N-PLN-OUTLET-DRY", PlanterParameterResolver.Phrase("N-PLN-OUTLET-DRY", PlanterParameterResolver.R(water, 3), PlanterParameterResolver.R(potZ, 3), PlanterParameterResolver.R(potZ - water, 3)), "w.h", "drain", "water");
                    }
                    else if (water <= potZ + Eps)
                    {
                        relation = "level";
                        f.Note("warn", "N-PLN-OUTLET-LEVEL", PlanterParameterResolver.Phrase("N-PLN-OUTLET-LEVEL", PlanterParameterResolver.R(potZ, 3)), "w.h", "drain", "water");
                    }
                    else
                    {
                        relation = "sub";
                        f.Note("warn", "N-PLN-OUTLET-SUBMERGED", PlanterParameterResolver.Phrase("N-PLN-OUTLET-SUBMERGED", PlanterParameterResolver.R(water, 3), PlanterParameterResolver.R(potZ, 3), PlanterParameterResolver.R(water - potZ, 3)), "w.h", "drain", "water");
                    }
                }
            }

            model.Water = new PlanterWater(true, water, false, rim is null, pz, relation);
        }
        else
        {
            model.Water = new PlanterWater(false, null, false, false, null, null);
            f.Note("info", "N-PLN-WATER-OFF", PlanterParameterResolver.Phrase("N-PLN-WATER-OFF"), "w.use", "drain", "water");
        }

        PlanterReferenceForCapacity? referenceForCapacity = null;
        // The reference-object check runs only for tray-only styles with the reference switched
        // on. The tray's half-extents and corner radius come from the built interior when
        // available, else from the raw size fields if they have no errors. A round tray uses D/2
        // for all three, so t.D 120 gives (60, 60, 60).
        if (trayOnly && PlanterParameterResolver.B(values, "r.use"))
        {
            string refShape = PlanterParameterResolver.ReferenceRoundedRect(values) ? "rrect" : "round";
            string source = PlanterParameterResolver.E(values, "r.src");
            bool orthogonal = PlanterParameterResolver.TrayRoundedRect(values);
            string[] orthCodes = orthogonal ? ["t.L", "t.W", "t.R"] : ["t.D"];
            (double Hx, double Hy, double Radius)? traysBase = tray?.Inner is not null
                ? (tray.Hx, tray.Hy, tray.CornerRadius)
                : orthCodes.Any(HasFieldError)
                    ? null
                    : orthogonal
                        ? (Number("t.L") / 2, Number("t.W") / 2, Number("t.R"))
                        : (Number("t.D") / 2, Number("t.D") / 2, Number("t.D") / 2);
            double? rim = tray is not null ? tray.Ht : !HasFieldError("t.Ht") ? Number("t.Ht") : null;
            string? unknown = null;
            double? refWidth = null, refLength = null, refRadius = null;
            (double, double)? refPoly = null;
            List<(double, double)>? refBoundary = null;

            // If reference fields have errors, the size is unknown and the message names those
            // fields. A round reference uses D/2 for its half-sizes and radius and keeps an exact
            // area alongside a 96-sided polygon area. A rounded-rectangle reference whose radius
            // exceeds its smaller half-size is an error and its size also becomes unknown.
            if (refUsed)
            {
                unknown = PlanterParameterResolver.Phrase("ref.unk.size",
                    string.Join("、", fe.Where(e => PlanterTemplateDefinition.FieldDependency(e.Item1) == "ref").Select(e => PlanterParameterResolver.Label(e.Item1))));
            }
            else if (refShape == "round")
            {
                double rr = Number("r.D") / 2;
                refWidth = rr; refLength = rr; refRadius = rr;
                refPoly = (Math.PI * rr * rr, PlanterPlanar.RegularPolygonArea(96, rr));
                refBoundary = PlanterPlanar.Circle(0, 0, rr, 96);
            }
            else
            {
                refWidth = Number("r.L") / 2; refLength = Number("r.W") / 2; refRadius = Number("r.R");
                if (refRadius.Value > Math.Min(refWidth.Value, refLength.Value) + E9)
                {
                    f.Error("C-PLN-REF-RADIUS", PlanterParameterResolver.Phrase("C-PLN-REF-RADIUS", PlanterParameterResolver.R(refRadius.Value)), "r.R", "drain", "ref", dep: "ref");
                    unknown = PlanterParameterResolver.Phrase("ref.unk.radius");
                }
                else
                {
                    refPoly = (PlanterPlanar.RoundRectArea(refWidth.Value, refLength.Value, refRadius.Value),
                        Math.Abs(PlanterPlanar.Area(PlanterPlanar.RoundRect(refWidth.Value, refLength.Value, refRadius.Value, 0, 0))));
                    refBoundary = PlanterPlanar.RoundRect(refWidth.Value, refLength.Value, refRadius.Value, 0, 0);
                }
            }

            // Even a valid reference stays unknown when the tray's base cannot be derived. That
            // case takes the tray-specific reason, unless a reference reason was already set.
            if (unknown is null && traysBase is null)
            {
                unknown = PlanterParameterResolver.Phrase("ref.unk.tray");
            }

            double? len = !refHzOn ? PlanterParameterResolver.Optional(values, "r.hz") : null;
            // Coverage: "unk" without a rim height, "none" when there is no usable r.hz, "part"
            // when r.hz is more than Eps below the rim, "full" otherwise. For example, r.hz 20
            // under rim 25 gives part. The r.hz value is ignored when its own group has errors.
            string limit = rim is null ? "unk" : len is null ? "none" : len.Value < rim.Value - Eps ? "part" : "full";
            bool? refFits = null;
            double? over = null;
            string? where = null;
            (double X, double Y)? meetAt = null;
            // Over is how far the reference pokes past the tray outline. Above Eps it is an error;
            // the message adds the contact point when known and a corner-only hint when the
            // reference's overall size fits within the tray's. Within about zero it is an edge
            // warning, and down to -0.01 a near warning. For example, -0.005 gives near.
            if (unknown is null && traysBase is { } trayBase)
            {
                var refFit = PlanterPlanar.RoundRectFit(refWidth!.Value, refLength!.Value, refRadius!.Value, trayBase.Hx, trayBase.Hy, trayBase.Radius);
                over = refFit.Over;
                where = PlanterParameterResolver.Phrase(refFit.Where);
                meetAt = refFit.At;
                refFits = refFit.Over <= Eps;
                bool corners = refWidth.Value * 2 <= trayBase.Hx * 2 + Eps && refLength.Value * 2 <= trayBase.Hy * 2 + Eps;
                if (refFit.Over > Eps)
                {
                    f.Error("C-PLN-REF-FIT", PlanterParameterResolver.Phrase("C-PLN-REF-FIT", where, PlanterParameterResolver.R(refFit.Over, 4),
                        meetAt is { } at ? PlanterParameterResolver.Phrase("ref.at", PlanterParameterResolver.R(at.X, 3), PlanterParameterResolver.R(at.Y, 3)) : "",
                        corners && refFit.Where == "where.corner" ? PlanterParameterResolver.Phrase("ref.cornerOnly", PlanterParameterResolver.R(refWidth.Value * 2, 2), PlanterParameterResolver.R(refLength.Value * 2, 2), PlanterParameterResolver.R(trayBase.Hx * 2, 2), PlanterParameterResolver.R(trayBase.Hy * 2, 2)) : ""),
                        refShape == "round" ? "r.D" : "r.R", "drain", "ref", dep: "ref");
                }
                else if (refFit.Over > -1e-7)
                {
                    f.Note("warn", "N-PLN-REF-EDGE", PlanterParameterResolver.Phrase("N-PLN-REF-EDGE", where), "r.D", "drain", "ref");
                }
                else if (refFit.Over > -0.01)
                {
                    f.Note("warn", "N-PLN-REF-NEAR", PlanterParameterResolver.Phrase("N-PLN-REF-NEAR", PlanterParameterResolver.R(-refFit.Over, 4)), "r.D", "drain", "ref");
                }
            }

            // The coverage text and the list of limits feed both the reference record and Status.
            // Any coverage short of full adds a limit, and any source other than "meas" adds a
            // source limit, so an otherwise fitting reference can still be partial.
            string occ = limit switch
            {
                "none" => PlanterParameterResolver.Phrase(refHzOn ? "cov.noneBad" : "cov.none"),
                "part" => PlanterParameterResolver.Phrase("cov.part", PlanterParameterResolver.R(len!.Value, 2), PlanterParameterResolver.R(rim!.Value, 2)),
                "unk" => PlanterParameterResolver.Phrase("cov.unk"),
                _ => ""
            };

            var limits = new List<string>();
            if (limit != "full")
            {
                limits.Add(PlanterParameterResolver.Phrase("lim.cover", occ));
            }

            if (source != "meas")
            {
                limits.Add(PlanterParameterResolver.Phrase("lim.src", PlanterParameterResolver.Phrase("src." + source)));
            }

            string lim = string.Join("；", limits);
            // Missing or partial coverage also adds an info note. Both cases share one family code
            // and differ only in the ".2" message variant, so Status treats them as one.
            if (limit == "none")
            {
                f.Note("info", "N-PLN-REF-PARTIAL", PlanterParameterResolver.Phrase("N-PLN-REF-PARTIAL", PlanterParameterResolver.Phrase(refHzOn ? "ref.hzBad" : "ref.hzNone")), "r.hz", "drain", "ref");
            }
            else if (limit == "part")
            {
                f.Note("info", "N-PLN-REF-PARTIAL", PlanterParameterResolver.Phrase("N-PLN-REF-PARTIAL.2", PlanterParameterResolver.R(len!.Value, 2), PlanterParameterResolver.R(rim!.Value, 2)), "r.hz", "drain", "ref");
            }

            model.Reference = new PlanterReference(true, refShape, source, refWidth, refLength, refRadius, refPoly, refBoundary, len, refHzOn, limit, rim, unknown, refFits, over, where, meetAt, lim, occ);
            referenceForCapacity = new PlanterReferenceForCapacity(true, refFits, unknown, len, refHzOn, refPoly);
        }
        else if (trayOnly)
        {
            // With the reference off on a tray-only style, a record with Used false is still
            // stored. Status reads m.Reference on tray-only styles without a null check.
            model.Reference = new PlanterReference(false, PlanterParameterResolver.ReferenceRoundedRect(values) ? "rrect" : "round", PlanterParameterResolver.E(values, "r.src"), null, null, null, null, null, null, false, "none", tray?.Ht, null, null, null, null, null, "", "");
            referenceForCapacity = new PlanterReferenceForCapacity(false, null, null, null, false, null);
            f.Note("info", "N-PLN-REF-OFF", PlanterParameterResolver.Phrase("N-PLN-REF-OFF"), "r.use", "drain", "ref");
        }

        if (model.Drawable)
        {
            // Capacity is computed only for drawable models. It gets the water height only when
            // water is used and valid, and a missing seat counts as seated.
            model.Capacity = PlanterCapacity.Compute(pot, tray!, model.Water.Used && !model.Water.Bad ? model.Water.H : null,
                model.Water.Used && model.Water.Bad, model.Seat?.Ok ?? true, model.FitBad, seatOffset, referenceForCapacity);
        }

        if (pot is not null && tray is not null)
        {
            // The fit signature is set whenever both profiles exist, even when the model is not
            // drawable.
            model.FitSignature = FitSignature(pot, tray);
        }

        // ---------------- 實機 ----------------
        var facts = model.Facts;
        var recs = new Dictionary<string, PlanterEvidence>(StringComparer.Ordinal);
        foreach (var kind in PlanterTemplateDefinition.EvidenceKinds)
        {
            // One record is built for every evidence kind in the template. The fixed list below
            // indexes recs directly, so each kind it names must be among EvidenceKinds, or the
            // lookup throws.
            recs[kind] = PlanterParameterResolver.RecordState(values, facts, kind, null, null);
        }

        model.Records = recs;

        // 實機紀錄的過期與不完整提示
        foreach (var (kind, level) in new[] { ("ck", "info"), ("pr", "info"), ("as", "warn"), ("ev", "warn") })
        {
            // Stale and incomplete records produce notes whose code is built from the upper-cased
            // kind. For example, kind "as" gives N-PLN-AS-STALE. Those for "as" and "ev" are
            // warnings and count in Status, while those for "ck" and "pr" are info only.
            var r = recs[kind];
            string pz = kind.ToUpperInvariant();
            if (r.State == "stale")
            {
                f.Note(level, "N-PLN-" + pz + "-STALE", PlanterParameterResolver.Phrase("N-PLN-" + pz + "-STALE", PlanterParameterResolver.RecordWhy(r)), kind + ".st", "check", kind);
            }
            else if (r.State == "incomplete")
            {
                f.Note(level, "N-PLN-" + pz + "-INCOMPLETE", PlanterParameterResolver.Phrase("N-PLN-" + pz + "-INCOMPLETE", PlanterParameterResolver.RecordWhy(r)), kind + ".st", "check", kind);
            }

            // The "is" pattern groups the three states together before the && tests. A check
            // record in any of those states with a rule other than 1, including a missing rule,
            // gets an info note.
            if (kind == "ck" && r.State is "record" or "stale" or "incomplete" && r.CheckRule != 1)
            {
                f.Note("info", "N-PLN-CK-RULE", PlanterParameterResolver.Phrase("N-PLN-CK-RULE", r.CheckRule is { } v ? " " + v.ToString(CultureInfo.InvariantCulture) : PlanterParameterResolver.Phrase("ev.ckRuleMissing"), (1).ToString(CultureInfo.InvariantCulture)), "ck.st", "check", "ck");
            }
        }

        // This note is added on every evaluation, whatever records are present.
        f.Note("info", "N-PLN-REAL-UNVERIFIED", PlanterParameterResolver.Phrase("N-PLN-REAL-UNVERIFIED"), "ev.st", "check", "ev");

        // Status must come last because it reads every issue, note and model field set above.
        model.Status = Status(model, trayOnly, fe, pot, tray);
        return model;

        // These local helpers close over fe and values. NS and HasFieldError only read the
        // field-error list built at the start, so errors found later do not affect them.
        bool NS(string dependency) => fe.Any(e => PlanterTemplateDefinition.FieldDependency(e.Item1) == dependency);
        bool HasFieldError(string key) => fe.Any(e => e.Item1 == key);
        double Number(string key) => PlanterParameterResolver.N(values, key);
    }

    /// <summary>
    /// Lists duplicate edges, non-positive volume and each reported problem code. Codes other than
    /// the listed ones are described as crossings. With more than three entries, only the first
    /// three are shown along with the total count.
    /// </summary>
    private static string MeshProblems(PlanterSolid solid)
    {
        var list = new List<string>();
        if (solid.DuplicateEdges > 0) { list.Add(PlanterParameterResolver.Phrase("mesh.dup", solid.DuplicateEdges)); }
        if (solid.Volume <= 0) { list.Add(PlanterParameterResolver.Phrase("mesh.neg")); }
        foreach (var code in solid.Problems)
        {
            switch (code)
            {
                case "mesh.touch":
                case "mesh.self":
                    list.Add(PlanterParameterResolver.Phrase("mesh.hole"));
                    break;
                case "mesh.cross":
                    list.Add(PlanterParameterResolver.Phrase("mesh.cross"));
                    break;
                case "mesh.triangulate":
                    list.Add(PlanterParameterResolver.Phrase("mesh.triangulate"));
                    break;
                default:
                    list.Add(PlanterParameterResolver.Phrase("mesh.cross"));
                    break;
            }
        }

        return list.Count <= 3 ? string.Join("；", list) : PlanterParameterResolver.Phrase("mesh.more", string.Join("；", list.Take(3)), list.Count);
    }

    private static PlanterMember Member(string role, string style, PlanterSolid solid, string pose)
    {
        // Size is the axis-aligned extent in model coordinates. PrintSize is the extent after
        // rotating the mesh into the pose frame, and that is what the plate check measures.
        var bounds = solid.Bounds;
        return new PlanterMember
        {
            Role = role,
            Name = PlanterTemplateDefinition.RoleName(role, style),
            Solid = solid,
            Fingerprint = PlanterGeometry.LocalFingerprint(solid.Mesh),
            Size = [bounds.Max.X - bounds.Min.X, bounds.Max.Y - bounds.Min.Y, bounds.Max.Z - bounds.Min.Z],
            Pose = pose,
            PrintSize = PlanterGeometry.RotatedSize(solid.Mesh, PlanterTemplateDefinition.PoseFrame(pose)),
        };
    }

    private static List<PlanterRegion> RingRegions(IReadOnlyList<(double X, double Y)> inner, PlanterRingFoot ring)
    {
        // Splits the tray interior into the part outside the ring's outer circle and adds the
        // ring's inner disc as its own region, both using 96-sided circles. A hole inside the ring
        // opening lands in that disc, so it drains only if the disc is the largest region.
        var outerBoundary = PlanterPlanar.Circle(0, 0, ring.Outer, 96);
        var holeBoundary = PlanterPlanar.Circle(0, 0, ring.Inner, 96);
        // 環腳外的區域另加環內孔為一區。
        var outside = PlanterPlanar.Regions(outerBoundary, [holeBoundary]);
        var all = PlanterPlanar.Regions(inner, [outerBoundary]);
        var hole = new PlanterRegion(holeBoundary, [], Math.Abs(PlanterPlanar.Area(holeBoundary)));
        return [.. all, hole];
    }

    /// <summary>接合幾何指紋：只含決定面積與體積的幾何量（§I.5）。</summary>
    public static string FitSignature(PlanterPotProfile pot, PlanterTrayProfile tray)
    {
        ArgumentNullException.ThrowIfNull(pot);
        ArgumentNullException.ThrowIfNull(tray);
        // The rim height is clamped to between 0 and the pot top before the outline is sampled
        // there. The parts are joined in a fixed order with five-decimal invariant formatting, so
        // identical geometry hashes identically on any locale.
        double zr = Math.Max(0, Math.Min(tray.ZRim, pot.Top));
        var parts = new List<string>
        {
            "o0:" + FixedPoints(pot.OuterAt(0)),
            "oz:" + Fixed5(zr) + ":" + FixedPoints(pot.OuterAt(zr)),
            "e:" + Fixed5(pot.E) + ":c:" + Fixed5(pot.Fc),
        };

        parts.AddRange(pot.Feet.Select(f => "f:" + FixedPoints(f.Top)));
        if (pot.Ring is PlanterRingFoot ring)
        {
            parts.Add("ring:" + Fixed5(ring.Inner) + "," + Fixed5(ring.Outer));
        }

        return PlanterGeometry.ShortHash(string.Join("|", parts));
    }

    /// <summary>
    /// Formats with five decimals and invariant culture. For example, 1.234567 becomes "1.23457".
    /// </summary>
    internal static string Fixed5(double v) => v.ToString("F5", CultureInfo.InvariantCulture);

    internal static string FixedPoints(IEnumerable<(double X, double Y)> p)
        => string.Join(";", p.Select(q => Fixed5(q.X) + "," + Fixed5(q.Y)));

    /// <summary>
    /// Keeps the text before the first full-width colon of each message and removes duplicates. For
    /// example, "A：x", "A：y" and "B" give "A、B".
    /// </summary>
    internal static string MessageHeads(IEnumerable<string> messages)
        => string.Join("、", messages.Select(x => x.Split('：')[0]).Distinct());

    /// <summary>
    /// Collects results into one model. Error always adds an issue and its context together,
    /// keeping the two lists aligned for Status. Has compares family codes, where a trailing "."
    /// plus digit such as ".2" is removed.
    /// </summary>
    private sealed class Collector
    {
        private readonly PlanterModel model;
        public Collector(PlanterModel model)
        {
            this.model = model;
        }

        public void Error(string code, string message, string field, string tab, string group,
            IReadOnlyList<string>? also = null, string? path = null, string dep = "")
        {
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            model.Contexts.Add(new PlanterIssueContext(also, path, tab, group, dep));
        }

        public void Note(string level, string code, string message, string field, string tab, string group)
        {
            model.Notes.Add(new PlanterNote(field, code, message, level, tab, group));
        }

        public bool Has(string code) => model.Issues.Any(i => Code(i.Code) == code);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action action;
        /// <summary>
        /// Runs its restore action on Dispose. Nothing stops a second Dispose, which would run the
        /// action again.
        /// </summary>
        public Scope(Action action)
        {
            this.action = action;
        }

        public void Dispose() => action();
    }

    /// <summary>法定狀態轉譯（§C.9）。</summary>
    private static PlanterStatus Status(PlanterModel m, bool isTray, List<(string ParameterId, string Message)> fe,
        PlanterPotProfile? pot, PlanterTrayProfile? tray)
    {
        // Each issue is paired with its context by position and with its code reduced to the
        // family. Only "warn" notes take part. For each aspect the order of precedence is bad,
        // then partial, then ok, then unknown, so one error outweighs any number of warnings.
        var status = new PlanterStatus { ReferenceUsed = m.Reference is { Used: true } };
        var errs = m.Issues.Select((i, k) => (Code: Code(i.Code), i.Message, Dependency: m.Contexts[k].Dependency)).ToList();
        var warns = m.Notes.Where(n => n.Level == "warn").Select(n => (Code: Code(n.Code), n.Message)).ToList();

        bool AnyErr(IReadOnlyList<string> codes) => errs.Any(e => codes.Contains(e.Code));
        bool AnyWarn(IReadOnlyList<string> codes) => warns.Any(x => codes.Contains(x.Code));
        string Why(IReadOnlyList<string> codes) => MessageHeads(errs.Where(e => codes.Contains(e.Code)).Select(e => e.Message));
        string WarnWhy(IReadOnlyList<string> codes) => MessageHeads(warns.Where(x => codes.Contains(x.Code)).Select(x => x.Message));

        // §C.9.1 花盆幾何：距離/材料/容量不進來（B-I.5）。
        var geomIssues = errs.Where(e => GeometryCodes.Contains(e.Code)
            && (e.Code != "C-PLN-RANGE" || e.Dependency is "pot" or "tray")).ToList();
        if (geomIssues.Count > 0)
        {
            status.Set("geom", "bad", MessageHeads(geomIssues.Select(e => e.Message)));
        }
        else if (AnyWarn(GeometryWarnCodes))
        {
            status.Set("geom", "partial", WarnWhy(GeometryWarnCodes));
        }
        else if (m.Drawable)
        {
            status.Set("geom", "ok", PlanterParameterResolver.Phrase("why.geom.ok", m.RayChecked > 0 ? PlanterParameterResolver.Phrase("why.geom.ray", m.RayChecked) : ""));
        }
        else
        {
            status.Set("geom", "unknown");
        }

        // §C.9.2 接合
        if (!isTray)
        {
            // For pot styles, an interference or a missing tray interior makes fit bad, and fit
            // warnings make it partial. For tray-only styles the verdict comes from the reference
            // record, where coverage or source limits alone make it partial.
            string[] fitCodes = ["C-PLN-FIT-NEG", "C-PLN-TRAY-NONE"];
            string[] fitWarn = ["N-PLN-FIT-ZERO", "N-PLN-FIT-NEAR", "N-PLN-FIT-TIGHT"];
            if (AnyErr(fitCodes))
            {
                status.Set("fit", "bad", Why(fitCodes));
            }
            else if (AnyWarn(fitWarn))
            {
                status.Set("fit", "partial", WarnWhy(fitWarn));
            }
            else if (tray is not null)
            {
                status.Set("fit", "ok", tray.Shape == "round"
                    ? PlanterParameterResolver.Phrase("why.fit.round", PlanterParameterResolver.R(tray.G, 3), PlanterParameterResolver.R(2 * tray.Ri, 4))
                    : PlanterParameterResolver.Phrase("why.fit.rrect", PlanterParameterResolver.R(tray.G, 3), PlanterParameterResolver.R(tray.L, 3), PlanterParameterResolver.R(tray.W, 3), PlanterParameterResolver.R(tray.R, 3)));
            }
            else
            {
                status.Set("fit", "unknown");
            }
        }
        else
        {
            var r = m.Reference!;
            if (!r.Used)
            {
                status.Set("fit", "unknown", PlanterParameterResolver.Phrase("why.ref.off"));
            }
            else if (r.Fits is null)
            {
                status.Set("fit", "unknown", PlanterParameterResolver.Phrase("why.fit.refUnk", r.Unknown), PlanterParameterResolver.Phrase("lim.unk", r.Unknown));
            }
            else if (AnyErr(["C-PLN-REF-FIT"]))
            {
                status.Set("fit", "bad", Why(["C-PLN-REF-FIT"]));
            }
            else
            {
                string[] n = ["N-PLN-REF-EDGE", "N-PLN-REF-NEAR"];
                bool bad = AnyWarn(n) || r.Lim.Length > 0;
                string lim = string.Join("；", new[] { AnyWarn(n) ? WarnWhy(n) : "", r.Lim }.Where(x => x.Length > 0));
                status.Set("fit", bad ? "partial" : "ok", lim.Length > 0 ? lim : PlanterParameterResolver.Phrase("why.fit.refOk"), r.Lim);
            }
        }

        if (!isTray)
        {
            // A missing seat is unknown, which happens whenever the model is not drawable. Point
            // and line seats fall to the default branch and count as partial.
            if (m.Seat is null)
            {
                status.Set("seat", "unknown");
            }
            else
            {
                string detail = pot!.FootOn ? (pot.Ring is not null ? PlanterParameterResolver.Phrase("seat.ring") : PlanterParameterResolver.Phrase("seat.feet", pot.Feet.Count)) : PlanterParameterResolver.Phrase("seat.body");
                switch (m.Seat.Kind)
                {
                    case "pen":
                        status.Set("seat", "bad", PlanterParameterResolver.Phrase("why.seat.pen", PlanterParameterResolver.R(-m.Seat.Gap, 4)));
                        break;
                    case "face":
                        status.Set("seat", "ok", PlanterParameterResolver.Phrase("why.seat.face", detail, PlanterParameterResolver.R(m.Seat.Area, 3)));
                        break;
                    case "near":
                        status.Set("seat", "partial", PlanterParameterResolver.Phrase("why.seat.near", PlanterParameterResolver.R(m.Seat.Gap, 4)));
                        break;
                    case "gap":
                        status.Set("seat", "partial", PlanterParameterResolver.Phrase("why.seat.gap", PlanterParameterResolver.R(m.Seat.Gap, 4)));
                        break;
                    default:
                        status.Set("seat", "partial", PlanterParameterResolver.Phrase("why.seat.edge", m.Seat.Kind == "point" ? PlanterParameterResolver.Phrase("kind.point") : PlanterParameterResolver.Phrase("kind.line")));
                        break;
                }
            }
        }
        else
        {
            var r = m.Reference!;
            if (!r.Used)
            {
                status.Set("seat", "unknown", PlanterParameterResolver.Phrase("why.ref.off"));
            }
            else if (r.Fits is null)
            {
                status.Set("seat", "unknown", PlanterParameterResolver.Phrase("why.seat.refUnk", r.Unknown), PlanterParameterResolver.Phrase("lim.unk", r.Unknown));
            }
            else if (r.Fits == true)
            {
                status.Set("seat", "ok", PlanterParameterResolver.Phrase("why.seat.refOk"));
            }
            else
            {
                status.Set("seat", "bad", PlanterParameterResolver.Phrase("why.seat.refBad"));
            }
        }

        // §C.9.3 排水
        if (isTray)
        {
            status.Set("drain", "na", PlanterParameterResolver.Phrase("why.drain.tray"));
        }
        else if (pot is null)
        {
            status.Set("drain", "unknown", PlanterParameterResolver.Phrase("why.drain.unknown"));
        }
        else if (!pot.DrainOn)
        {
            status.Set("drain", "na", PlanterParameterResolver.Phrase("why.drain.off"));
        }
        else if (AnyErr(DrainCodes))
        {
            status.Set("drain", "bad", Why(DrainCodes));
        }
        else if (!m.Drawable || m.Drain is { Unknown: not null })
        {
            status.Set("drain", "unknown", m.Drain?.Unknown ?? "");
        }
        else
        {
            status.Set("drain", "ok", PlanterParameterResolver.Phrase("why.drain.ok", pot.Holes.Count, PlanterParameterResolver.R(m.Drain!.OutletHeight, 3)));
        }

        // §C.9.4 水位
        var w = m.Water;
        // Invalid water fields come before the rim check, so their range errors, not the rim,
        // explain the unknown verdict.
        if (w.Used && w.Bad)
        {
            status.Set("water", "unknown", PlanterParameterResolver.Phrase("why.water.bad", MessageHeads(errs.Where(e => e.Code == "C-PLN-RANGE" && e.Dependency == "water").Select(e => e.Message))), PlanterParameterResolver.Phrase("lim.water"));
        }
        else if (w.Used && w.HtBad)
        {
            status.Set("water", "unknown", PlanterParameterResolver.Phrase("why.water.ht"), PlanterParameterResolver.Phrase("lim.ht"));
        }
        else if (!w.Used)
        {
            status.Set("water", "unknown", PlanterParameterResolver.Phrase("why.water.off"));
        }
        else if (AnyErr(["C-PLN-WATER-OVER"]))
        {
            status.Set("water", "bad", PlanterParameterResolver.Phrase("why.water.over"));
        }
        else
        {
            string[] n = ["N-PLN-WATER-RIM", "N-PLN-OUTLET-LEVEL", "N-PLN-OUTLET-SUBMERGED"];
            if (AnyWarn(n))
            {
                status.Set("water", "partial", WarnWhy(n));
            }
            else
            {
                status.Set("water", "ok", PlanterParameterResolver.Phrase("why.water.ok", PlanterParameterResolver.R(w.H.GetValueOrDefault(), 3), w.Relation == "dry" ? PlanterParameterResolver.Phrase("why.water.dry") : ""));
            }
        }

        // §C.9.5 取道
        if (!isTray)
        {
            // Any path error, including a penetrating seat or a negative fit, makes the path bad
            // even when the planner itself was not blocked.
            if (AnyErr(PathCodes))
            {
                status.Set("path", "bad", Why(PathCodes));
            }
            else if (!m.Drawable || m.Path is null)
            {
                status.Set("path", "unknown");
            }
            else
            {
                status.Set("path", "ok", PlanterParameterResolver.Phrase("why.path.ok", PlanterParameterResolver.R(m.Path.O0), m.Fixture is not null && m.Fixture.Obstacle is not null && m.Fixture.ObstacleUsed ? PlanterParameterResolver.Phrase("why.path.fixture") : ""));
            }
        }
        else
        {
            var r = m.Reference!;
            if (!r.Used)
            {
                status.Set("path", "unknown", PlanterParameterResolver.Phrase("why.ref.off"));
            }
            else if (r.Fits is null)
            {
                status.Set("path", "unknown", PlanterParameterResolver.Phrase("why.path.refUnk", r.Unknown), PlanterParameterResolver.Phrase("lim.unk", r.Unknown));
            }
            else if (r.Fits == false)
            {
                status.Set("path", "bad", PlanterParameterResolver.Phrase("why.path.refBad"));
            }
            else if (r.Cover != "full")
            {
                status.Set("path", "partial", r.Cover switch
                {
                    "unk" => PlanterParameterResolver.Phrase("why.path.coverUnk"),
                    "none" => PlanterParameterResolver.Phrase("why.path.coverNone", r.CoverText, PlanterParameterResolver.R(r.Ht.GetValueOrDefault(), 2)),
                    _ => PlanterParameterResolver.Phrase("why.path.coverPart", PlanterParameterResolver.R(r.Hz.GetValueOrDefault(), 2), PlanterParameterResolver.R(r.Ht.GetValueOrDefault(), 2)),
                }, r.CoverText);
            }
            else
            {
                status.Set("path", "ok", PlanterParameterResolver.Phrase("why.path.nominal", PlanterParameterResolver.R(r.Ht.GetValueOrDefault(), 2), PlanterParameterResolver.Phrase("src." + r.Source)));
            }
        }

        // §C.9.6 製造：切片板依部件判定
        if (m.Drawable && m.Plate is { } plate)
        {
            // Members are rebuilt in the same non-null order used to build plate.Each, so each
            // index lines up with its own fit flag.
            var overX = new[] { m.PotMember, m.TrayMember }.Where(x => x is not null).Select(x => x!).ToList().Where((x, i) => !plate.Each[i]).ToList();
            if (overX.Count > 0)
            {
                status.Set("mfg", "bad", PlanterParameterResolver.Phrase("why.mfg.bad", m.Device.Name, string.Join("、", overX.Select(x => PlanterParameterResolver.Phrase("def.member", x.Name, PlanterParameterResolver.Size(x.PrintSize))))));
            }
            else
            {
                status.Set("mfg", "ok", PlanterParameterResolver.Phrase("why.mfg.ok", m.Device.Name));
            }
        }
        else
        {
            status.Set("mfg", "unknown");
        }

        // §C.9.7 實機
        var real = m.Records.Values.Where(r => r.State != "na").ToList();
        // Records marked "na" are left out. Any stale or incomplete record makes the state
        // partial. Otherwise any recorded evidence gives record, and with none the state is
        // unverified.
        string state = real.Any(r => r.State is "stale" or "incomplete") ? "partial" : real.Any(r => r.State == "record") ? "record" : "unverified";
        status.Set("real", state, string.Join("；", real.Select(r => PlanterParameterResolver.Phrase("why.real", PlanterTemplateDefinition.RecordName(r.Kind), PlanterParameterResolver.Phrase("rec." + r.Kind + "." + r.State)))));
        return status;
    }

    /// <summary>法定錯誤碼（§B.6）只削為族句。</summary>
    private static string Code(string code)
        => code.Length > 2 && code[^2] == '.' && char.IsDigit(code[^1]) ? code[..^2] : code;

    /// <summary>
    /// Several hole codes also appear in DrainCodes, so one hole error makes both the geometry and
    /// drain verdicts bad. C-PLN-TEMPLATE is included so an early-exit model reads as bad geometry.
    /// </summary>
    public static IReadOnlyList<string> GeometryCodes { get; } =
    [
        "C-PLN-RANGE", "C-PLN-CONE-INVERSE", "C-PLN-INNER-RADIUS", "C-PLN-BOTTOM-RADIUS", "C-PLN-CHAMFER-BIG", "C-PLN-CHAMFER-HIGH",
        "C-PLN-FOOT-CENTER", "C-PLN-FOOT-OUT", "C-PLN-FOOT-EDGE", "C-PLN-FOOT-OVERLAP", "C-PLN-HOLE-OVERLAP", "C-PLN-HOLE-TOUCH",
        "C-PLN-HOLE-EDGE", "C-PLN-HOLE-FOOT", "C-PLN-HOLE-BLIND", "C-PLN-MESH-OPEN", "C-PLN-MESH-INVALID", "C-PLN-DISCONNECTED",
        "C-PLN-TRAY-RADIUS", "C-PLN-TRAY-NONE", "C-PLN-TEMPLATE",
    ];

    public static IReadOnlyList<string> GeometryWarnCodes { get; } =
    [
        "N-PLN-WALL-THIN", "N-PLN-BOT-THIN", "N-PLN-FOOT-SMALL", "N-PLN-HOLE-WEB", "N-PLN-HOLE-EDGE-THIN",
        "N-PLN-HOLE-FOOT-THIN", "N-PLN-HOLE-SMALL", "N-PLN-TRAY-WALL-THIN", "N-PLN-TRAY-BOT-THIN",
    ];

    public static IReadOnlyList<string> DrainCodes { get; } =
    [
        "C-PLN-OUTLET-SEALED", "C-PLN-DRAIN-CLOSED", "C-PLN-HOLE-FOOT", "C-PLN-HOLE-BLIND", "C-PLN-HOLE-OVERLAP",
        "C-PLN-HOLE-TOUCH", "C-PLN-HOLE-EDGE",
    ];

    /// <summary>
    /// Negative fit and a penetrating seat count as path failures alongside a blocked insertion
    /// path.
    /// </summary>
    public static IReadOnlyList<string> PathCodes { get; } = ["C-PLN-PATH-HIT", "C-PLN-NOT-SEATED", "C-PLN-FIT-NEG"];
}
