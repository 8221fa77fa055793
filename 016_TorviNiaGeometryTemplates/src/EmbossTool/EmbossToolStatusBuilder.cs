/*
 * Turns one finished evaluation into per-layer status entries (a value, a short word, a reason and
 * a limit note) held in the dictionaries of `r.Status`. `Build` clears those dictionaries and
 * splits the issues into errors and warnings. It then fills `geom` and `tex` first. The five solid
 * layers are filled only when the result is drawable and has no geometry error; otherwise they are
 * marked pending or unknown. The `ck` and `real` record layers are filled last, and they are
 * always filled. Every layer is written through `Put`, and all display text comes from `Phrase`
 * lookups.
 */
namespace TorviNia.Geometry.Templates.EmbossTool;

using TorviNia.Core.Templates;

// 把一次求解的结果写成现场看得懂的状态。
//
// 判据只读结果，不重算；文字只从 i18n 表取。
public static class EmbossToolStatusBuilder
{
    // 计算级问题按层归，码在这里分组。
    public static IReadOnlySet<string> GeometryCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "range", "txtLong", "outerNone", "libMissing", "srcMissing", "svgAdopt", "outerSelfX", "outerMulti",
        "outerHoles", "edgeBudget", "contentOut", "arrayOut", "glyphMissing", "residNone", "boreCut", "boreBig",
        "yokeBad", "meshInvalid", "island", "memberMissing", "geoRule", "internal",
    };
    /// <summary>
    /// All six texture codes also appear in `GeometryCodes`, so a texture error also makes `geom`
    /// bad and leaves the five solid layers unfilled.
    /// </summary>
    public static IReadOnlySet<string> TextureCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "srcMissing", "svgAdopt", "glyphMissing", "txtLong", "contentOut", "arrayOut" };
    /// <summary>
    /// These codes are consulted only for rollers, because plates answer `na` for fit before `Fit`
    /// is called.
    /// </summary>
    public static IReadOnlySet<string> FitCodes { get; } = new HashSet<string>(StringComparer.Ordinal)
        { "fitHit", "axHit", "shaftShort", "headThrough", "nutThrough", "headGap", "nutGap", "headBlock" };
    public static IReadOnlySet<string> RigidCodes { get; } = new HashSet<string>(StringComparer.Ordinal) { "supHit", "obHit" };

    /// <summary>
    /// The argument must not be null. The status object inside it is rewritten in place rather than
    /// replaced.
    /// </summary>
    public static void Build(EmbossToolEvaluation r)
    {
        ArgumentNullException.ThrowIfNull(r);
        var st = r.Status;
        // The dictionaries must be cleared first: `Put` writes Word and Why only for non-null
        // text, so without this step text from an earlier run would stay next to a new value.
        st.Value.Clear(); st.Word.Clear(); st.Why.Clear(); st.Lim.Clear();

        // Errors are chosen by the `IsError` flag and warnings by the `"warn"` level string, so an
        // issue can land in neither list.
        var errors = r.Issues.Where(i => i.IsError).ToList();
        var warnings = r.Issues.Where(i => i.Level == "warn").ToList();
        bool Has(IReadOnlySet<string> codes) => errors.Any(i => codes.Contains(i.Code));
        // Joins the `Head` of the first `j` matching errors, in issue order, with a full-width
        // semicolon; with no match it returns an empty string. Example: four geometry errors with
        // `j` = 3 give three heads.
        string Why(IReadOnlySet<string> codes, int j) => string.Join("；",
            errors.Where(i => codes.Contains(i.Code)).Select(i => i.Head).Take(j));
        // Takes the private warning sets, and keeps matching warnings in their original order so
        // `Tags` lists them in that order.
        List<EmbossToolIssue> Warn(HashSet<string> codes) => warnings.Where(i => codes.Contains(i.Code)).ToList();

        // geom：出不出得来。
        if (!r.Drawable || Has(GeometryCodes))
            Put(st, "geom", r.Pending && !Has(GeometryCodes) ? "pend" : "bad", null,
                Why(GeometryCodes, 3) is { Length: > 0 } w ? w : EmbossToolParameterResolver.Phrase("status.noSolid"));
        else
        {
            // Reached only when the result is drawable and has no geometry error. In the branch
            // above, `pend` appears only for a pending run without geometry errors, and any
            // geometry error gives `bad`. When no error head exists, the reason falls back to
            // `status.noSolid`.
            var warns = Warn(GeometryWarnings);
            Put(st, "geom", warns.Count > 0 ? "partial" : "ok",
                warns.Count > 0 ? EmbossToolParameterResolver.Phrase("status.geom.word", Tags(warns)) : null,
                GeometryWhy(r));
        }

        // tex：花纹、文字、接缝。
        Texture(r, st, Has(TextureCodes), Why(TextureCodes, 2), Warn(TextureWarnings));

        // fit / spin / press / rigid / mfg：几何出得来才往下算；否则五项都暂缺。
        if (r.Drawable && !Has(GeometryCodes))
        {
            bool roller = r.Spec.IsRoller;
            if (!roller)
            {
                // 平板不装配、不转，直接答 na。
                Put(st, "fit", "na", EmbossToolParameterResolver.Phrase("status.fit.plate"), null);
                Put(st, "spin", "na", EmbossToolParameterResolver.Phrase("status.spin.plate"), null);
            }
            else
            {
                // Up to three fit error heads go in as the reason; `bad` here depends only on
                // `FitCodes` errors.
                Fit(r, st, Has(FitCodes), Why(FitCodes, 3), Warn(FitWarnings));
                // `spinBlock` is in none of the public code sets, so it only supplies reason text;
                // whether spin is bad is decided from `r.Spin` inside `Spin`.
                Spin(r, st, Why(new HashSet<string>(StringComparer.Ordinal) { "spinBlock" }, 1));
            }
            // Press, rigid and device run for plates and rollers alike, and after the fit branch.
            Press(r, st, Warn(PressWarnings));
            Rigid(r, st, Has(RigidCodes), Why(RigidCodes, 2), Warn(RigidWarnings));
            Device(r, st);
        }
        else foreach (var k in SolidLayers)
            Put(st, k, r.Pending ? "pend" : "unknown", null, EmbossToolParameterResolver.Phrase("status.noSolid"));

        // 真机记录：不算暂缺，就算求解在跑也照判。
        Records(r, st);

        // 演示数据：结果照用，但文字要说明。不改 Value。
        if (st.Value.GetValueOrDefault("press") == "ok" && r.Spec.Material.Use && r.Spec.Material.Source == "demo")
            st.Word["press"] = EmbossToolParameterResolver.Phrase("status.press.demo");
        // These demo overrides must come after `Press` and `Fit`, because they test the values
        // those calls wrote; they change only the word.
        if (st.Value.GetValueOrDefault("fit") == "ok" && r.Spec.IsRoller && r.Spec.Hardware.Source == "demo")
            st.Word["fit"] = EmbossToolParameterResolver.Phrase("status.fit.demo");
    }

    /// <summary>
    /// Value is always overwritten, while a null word or reason leaves that key absent, as the
    /// clearing in `Build` left it. `Lim` is never set here.
    /// </summary>
    static void Put(EmbossToolStatus st, string key, string value, string? word, string? why)
    {
        st.Value[key] = value;
        if (word is not null) st.Word[key] = word;
        if (why is not null) st.Why[key] = why;
    }

    /// <summary>
    /// Each issue becomes its template tag, or its raw code when no tag exists or the tag is empty.
    /// Duplicates are removed by ordinal comparison, so two warnings with one code give one tag.
    /// </summary>
    static string Tags(IEnumerable<EmbossToolIssue> issues) => string.Join("、",
        issues.Select(i => EmbossToolTemplateDefinition.Issue(i.Code)?.Tag is { Length: > 0 } code ? code : i.Code).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Builds one phrase per member from role name, size and volume (through `R` with 1), joined by
    /// semicolons. Rollers append an extra phrase and plates pass an empty string.
    /// </summary>
    static string GeometryWhy(EmbossToolEvaluation r)
    {
        var rows = r.Members.Select(r.Part).Select(p => EmbossToolParameterResolver.Phrase("status.geom.member",
            EmbossToolTemplateDefinition.RoleName(p.Role), EmbossToolParameterResolver.Size(p.Size), EmbossToolParameterResolver.R(p.Volume, 1)));
        return EmbossToolParameterResolver.Phrase("status.geom.why", string.Join("；", rows),
            r.Spec.IsRoller ? EmbossToolParameterResolver.Phrase("status.geom.roller") : "");
    }

    static void Texture(EmbossToolEvaluation r, EmbossToolStatus st, bool bad, string why, List<EmbossToolIssue> warns)
    {
        // Any texture error ends the method at once with value `bad`, no word and the joined error
        // heads.
        if (bad) { Put(st, "tex", "bad", null, why); return; }

        var s = r.Spec;
        // A `noTexture` warning takes precedence over the generic partial word. Any warning,
        // `noTexture` included, still makes the value `partial`.
        var word = warns.Any(i => i.Code == "noTexture") ? EmbossToolParameterResolver.Phrase("status.tex.noTexture")
            : warns.Count > 0 ? EmbossToolParameterResolver.Phrase("status.partial", Tags(warns)) : null;
        // Art that is switched off counts as zero items, so it reads as "no items" even when its
        // list is non-empty.
        var items = s.Art.On ? s.Art.Items.Count : 0;
        string artOn = items > 0 ? EmbossToolParameterResolver.Phrase("status.tex.items", items) : EmbossToolParameterResolver.Phrase("status.tex.noItems");
        // The phrase for each enabled line is concatenated with no separator, so the phrase text
        // itself must carry spacing.
        string lines = string.Concat(s.Lines.Where(l => l.On)
            .Select(l => EmbossToolParameterResolver.Phrase("status.tex.line", EmbossToolTemplateDefinition.LineName(l.Line), l.Text)));
        // A null model counts as zero units, and the units phrase appears only for more than one
        // unit.
        int chars = r.Model?.Units.Count ?? 0;
        string units = chars > 1 ? EmbossToolParameterResolver.Phrase("status.tex.units", chars) : "";
        string seamPart = "";
        if (s.IsRoller)
        {
            var sm = r.Model?.Seam;
            // Seam state is chosen in the order blank, mismatch, cross, and otherwise `none`; a
            // null seam gives `none`. The result becomes the key suffix, e.g.
            // `status.tex.seam.cross`.
            string st2 = sm is { Blank: true } ? "blank" : sm is { Mismatch: true } ? "mismatch" : sm is { Cross: true } ? "cross" : "none";
            seamPart = EmbossToolParameterResolver.Phrase("status.tex.roller",
                EmbossToolParameterResolver.Phrase(r.Drawable ? "status.tex.closed" : "status.tex.notBuilt"),
                EmbossToolParameterResolver.Phrase("status.tex.seam." + st2));
        }
        Put(st, "tex", warns.Count > 0 ? "partial" : "ok", word,
            EmbossToolParameterResolver.Phrase("status.tex.why", artOn, lines, units,
                EmbossToolParameterResolver.Phrase("pol." + s.Tool.Polarity), seamPart));
    }

    static void Fit(EmbossToolEvaluation r, EmbossToolStatus st, bool bad, string why, List<EmbossToolIssue> warns)
    {
        // The limit note is set before any early return, so every fit outcome carries it.
        st.Lim["fit"] = EmbossToolParameterResolver.Phrase("status.fit.lim");
        var a = r.Assembly; var ch = r.Model.Chain;
        // Errors are checked before the assembly state, so a bad fit is reported even when
        // assembly is off or unknown.
        if (bad) { Put(st, "fit", "bad", null, why); return; }
        // A null assembly and one with `Use` false both report `off`.
        if (a is not { Use: true }) { Put(st, "fit", "off", EmbossToolParameterResolver.Phrase("status.fit.off"), EmbossToolParameterResolver.Phrase("status.fit.off.why")); return; }
        if (!a.Known) { Put(st, "fit", "unknown", EmbossToolParameterResolver.Phrase("status.fit.unknown", a.Why), EmbossToolParameterResolver.Phrase("status.fit.unknown.why", EmbossToolParameterResolver.R(2 * ch.Ga, 2))); return; }
        var hw = r.Spec.Hardware; var chh = a.Chain;
        // Clearances are half the diameter difference. Example: bore `Db` 8.4 and shaft `Ds` 8
        // give 0.2. `Ga` is doubled for display.
        Put(st, "fit", warns.Count > 0 ? "partial" : "ok", warns.Count > 0 ? EmbossToolParameterResolver.Phrase("status.partial", Tags(warns)) : null,
            EmbossToolParameterResolver.Phrase("status.fit.why", EmbossToolParameterResolver.G((ch.Db - hw.Ds) / 2), EmbossToolParameterResolver.G((ch.Df - hw.Ds) / 2),
                EmbossToolParameterResolver.G(2 * ch.Ga), EmbossToolParameterResolver.G(chh.Xs), EmbossToolParameterResolver.G(chh.Nut.Lo), EmbossToolParameterResolver.G(chh.Nut.Hi), EmbossToolParameterResolver.G(chh.Rest),
                EmbossToolSeat.Text(a.Seat.Head, EmbossToolParameterResolver.Phrase("status.fit.head")),
                EmbossToolSeat.Text(a.Seat.Nut, EmbossToolParameterResolver.Phrase("status.fit.nut"))));
    }

    static void Spin(EmbossToolEvaluation r, EmbossToolStatus st, string why)
    {
        st.Lim["spin"] = EmbossToolParameterResolver.Phrase("status.spin.lim");
        var z = r.Spin;
        // A missing spin result reports `unknown`, not `bad`.
        if (z is null) { Put(st, "spin", "unknown", null, EmbossToolParameterResolver.Phrase("status.noSolid")); return; }
        // `All` or any hit gives `bad`. The reason is the `spinBlock` head, which is an empty
        // string when no such error exists.
        if (z.All || z.Hit.Count > 0) { Put(st, "spin", "bad", EmbossToolParameterResolver.Phrase("status.spin.bad"), why); return; }
        if (z.Touch.Count > 0) { Put(st, "spin", "partial", EmbossToolParameterResolver.Phrase("status.spin.touch"), EmbossToolParameterResolver.Phrase("status.spin.touch.why")); return; }
        Put(st, "spin", "ok", null, EmbossToolParameterResolver.Phrase("status.spin.why", EmbossToolParameterResolver.G(z.Gap)));
    }

    static void Press(EmbossToolEvaluation r, EmbossToolStatus st, List<EmbossToolIssue> warns)
    {
        st.Lim["press"] = EmbossToolParameterResolver.Phrase("status.press.lim");
        var rel = r.Relations;
        // The relation scope wins when relations exist, and the spec scope is used only when they
        // are null.
        var matScope = rel?.MaterialScope ?? r.Spec.Material.Scope;
        // The checks run in order: scope off, material absent from the process, scope unknown,
        // then bad input or null relations. Only the last check can catch null relations, so the
        // ok path always has them.
        if (matScope == EmbossToolScope.Off) { Put(st, "press", "off", EmbossToolParameterResolver.Phrase("status.press.off"), EmbossToolParameterResolver.Phrase("status.press.target")); return; }
        if (rel is { Absent: var abs } && abs.Contains("mt"))
        { Put(st, "press", "off", EmbossToolParameterResolver.Phrase("status.press.absent"), EmbossToolParameterResolver.Phrase("status.press.absent.why", EmbossToolTemplateDefinition.ProcessName(rel.Process))); return; }
        if (matScope == EmbossToolScope.Unknown) { Put(st, "press", "unknown", EmbossToolParameterResolver.Phrase("status.press.unknown"), EmbossToolParameterResolver.Phrase("status.press.target")); return; }
        if (rel?.InputBad is { Count: > 0 } || rel is null)
        { Put(st, "press", "unknown", EmbossToolParameterResolver.Phrase("status.press.input"), null); return; }

        var m = r.Spec.Material;
        Put(st, "press", warns.Count > 0 ? "partial" : "ok", warns.Count > 0 ? EmbossToolParameterResolver.Phrase("status.partial", Tags(warns)) : null,
            EmbossToolParameterResolver.Phrase("status.press.why", EmbossToolParameterResolver.G(r.Spec.Motion.P), EmbossToolParameterResolver.G(m.W), EmbossToolParameterResolver.G(m.D), EmbossToolParameterResolver.G(m.Thickness),
                EmbossToolParameterResolver.Phrase("refsrc." + m.Source)));
    }

    static void Rigid(EmbossToolEvaluation r, EmbossToolStatus st, bool bad, string why, List<EmbossToolIssue> warns)
    {
        var rel = r.Relations;
        // Both scopes fall back to the spec the same way as in `Press`.
        var supScope = rel?.SupportScope ?? r.Spec.Support.Scope;
        var obsScope = rel?.ObstacleScope ?? r.Spec.Obstacle.Scope;
        // Collision errors come first, then unknown relation names, which are listed with `、`.
        if (bad) { Put(st, "rigid", "bad", EmbossToolParameterResolver.Phrase("status.rigid.hit"), why); return; }
        if (rel is { Unknown: { Count: > 0 } unk })
        { Put(st, "rigid", "unknown", EmbossToolParameterResolver.Phrase("status.rigid.unknown"), string.Join("、", unk)); return; }
        // The layer is `off` only when neither support nor obstacle scope is known; one known
        // scope is enough to continue.
        if (supScope != EmbossToolScope.Known && obsScope != EmbossToolScope.Known)
        { Put(st, "rigid", "off", EmbossToolParameterResolver.Phrase("status.rigid.off"), EmbossToolParameterResolver.Phrase("status.rigid.off.why")); return; }

        // Keeps only known support and obstacle rows; null relations give an empty list.
        var rows = rel?.Rows.Where(x => x.Kind is EmbossToolRowKind.Support or EmbossToolRowKind.Obstacle && !x.Unknown).ToList()
            ?? new List<EmbossToolRelationRow>();
        var sup = rows.Where(x => x.Kind == EmbossToolRowKind.Support).ToList();
        var ob = rows.Where(x => x.Kind == EmbossToolRowKind.Obstacle).ToList();
        // Absent support is reported only when the support scope is known and the process lists
        // `sp` as absent.
        bool absentSp = supScope == EmbossToolScope.Known && rel is { } rr0 && rr0.Absent.Contains("sp");
        var absWhy = absentSp ? EmbossToolParameterResolver.Phrase("status.rigid.absent.why", EmbossToolTemplateDefinition.ProcessName(rel!.Process)) : null;
        // With no rows the layer is `off`. The word says whether support is absent from the
        // process or simply none.
        if (rows.Count == 0)
        { Put(st, "rigid", "off", absentSp ? EmbossToolParameterResolver.Phrase("status.rigid.absent") : EmbossToolParameterResolver.Phrase("status.rigid.none"), absWhy ?? EmbossToolParameterResolver.Phrase("status.rigid.none.why")); return; }

        // `allOut` needs at least one support row. A support row with no runs counts as all out,
        // because `All` on an empty set is true.
        bool allOut = sup.Count > 0 && sup.All(x => x.Runs.All(k => k.Class is EmbossToolRelationClass.Out or EmbossToolRelationClass.Out));
        // Outside runs also count as partly out, even when no run is classed `Out`.
        bool someOut = sup.Any(x => x.Runs.Any(k => k.Class == EmbossToolRelationClass.Out) || x.OutsideRuns.Count > 0);
        // Word precedence is warnings, then all out, then some out.
        var word = warns.Count > 0 ? EmbossToolParameterResolver.Phrase("status.partial", Tags(warns))
            : allOut ? EmbossToolParameterResolver.Phrase("status.rigid.allOut") : someOut ? EmbossToolParameterResolver.Phrase("status.rigid.someOut") : null;
        var whyList = new List<string>(3);
        if (sup.Count > 0) whyList.Add(EmbossToolParameterResolver.Phrase(allOut ? "status.rigid.sp.allOut" : someOut ? "status.rigid.sp.someOut" : "status.rigid.sp"));
        if (ob.Count > 0) whyList.Add(EmbossToolParameterResolver.Phrase("status.rigid.ob", EmbossToolReadout.ObstacleText(r.Relations)));
        if (absWhy is not null) whyList.Add(absWhy);
        Put(st, "rigid", warns.Count > 0 || someOut ? "partial" : "ok", word, string.Join("；", whyList));
    }

    static void Device(EmbossToolEvaluation r, EmbossToolStatus st)
    {
        var dev = r.Device;
        var parts = r.Members.Select(m => (Role: m, Env: EmbossToolOutput.Envelope(r, m))).ToList();
        // With no members `All` is true and the layer reads `ok`.
        bool fits = parts.All(e => dev.Fits(e.Env));
        // The pose name is cut at the first full-width opening bracket, dropping any bracketed
        // note.
        var line = parts.Select(e => EmbossToolParameterResolver.Phrase("status.mfg.member", EmbossToolTemplateDefinition.RoleName(e.Role),
            EmbossToolTemplateDefinition.PoseName(e.Role, r.Spec.Output.Pose(e.Role)).Split('（')[0], EmbossToolParameterResolver.Size(e.Env)));
        Put(st, "mfg", fits ? "ok" : "out", null,
            EmbossToolParameterResolver.Phrase("status.mfg.why", EmbossToolParameterResolver.Phrase("status.mfg.device", EmbossToolParameterResolver.Size(new[] { dev.X, dev.Y, dev.Z })),
                string.Join("；", line), EmbossToolParameterResolver.Phrase(fits ? "status.mfg.fit" : "status.mfg.out")));
    }

    static void Records(EmbossToolEvaluation r, EmbossToolStatus st)
    {
        var ck = r.Evidence.GetValueOrDefault("ck");
        // A null or `unverified` record gives `none`, `record` gives `record`, and any other state
        // gives `partial`.
        string ckVal = ck is null || ck.State == "unverified" ? "none" : ck.State == "record" ? "record" : "partial";
        // Unlike most layers, a null record still writes an empty-string reason rather than
        // leaving the key absent.
        Put(st, "ck", ckVal,
            ck is not null && ck.State != "unverified" ? EmbossToolParameterResolver.Phrase("rec.ck." + ck.State) : EmbossToolParameterResolver.Phrase("status.ck.none"),
            ck is null ? "" : EmbossToolParameterResolver.Phrase("status.ck.why", EmbossToolParameterResolver.RecordLabel(ck, true)));

        // Records are gathered in `RealKinds` order (pr, fit, us), and kinds without evidence are
        // skipped.
        var present = RealKinds.Where(r.Evidence.ContainsKey).Select(k => r.Evidence[k]).ToList();
        var (realVal, word) = EmbossToolParameterResolver.RealLayer(present);
        // The tail phrase is appended even when no record exists, so the reason is never empty.
        Put(st, "real", realVal, word ?? EmbossToolParameterResolver.Phrase("status.real.none"),
            string.Join("；", present.Select(e => EmbossToolParameterResolver.Phrase("status.real.line", EmbossToolTemplateDefinition.RecordName(e.Kind), EmbossToolParameterResolver.RecordLabel(e, false)))) + EmbossToolParameterResolver.Phrase("status.real.tail"));
    }

    static readonly string[] RealKinds = { "pr", "fit", "us" };
    /// <summary>
    /// These are exactly the five keys the drawable branch of `Build` writes, so the fallback loop
    /// covers the same layers.
    /// </summary>
    static readonly string[] SolidLayers = { "fit", "spin", "press", "rigid", "mfg" };
    static readonly HashSet<string> GeometryWarnings = new(StringComparer.Ordinal) { "spike", "residThin", "wallThin", "yokeThin" };
    static readonly HashSet<string> TextureWarnings = new(StringComparer.Ordinal) { "noTexture", "marginIn", "marginAll", "lineThin", "bandIn", "unitOverlap", "seamOverlap", "seamBreak", "pitchTarget" };
    static readonly HashSet<string> FitWarnings = new(StringComparer.Ordinal) { "fitPoss", "axPoss", "smoothShort", "threadShort", "seatNone", "nutCorner" };
    static readonly HashSet<string> PressWarnings = new(StringComparer.Ordinal) { "matOut", "pBg", "pThrough" };
    static readonly HashSet<string> RigidWarnings = new(StringComparer.Ordinal) { "supPoss", "obPoss" };
}
