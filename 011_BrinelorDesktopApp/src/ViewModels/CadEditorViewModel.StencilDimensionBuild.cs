/*
 * Builds the stencil template's viewport dimensions and reference outlines, picks the status
 * banner for the dimension panel, and turns the stencil identity state into migration decisions
 * and problem texts. BuildStencilDimensions maps the item into world space, takes a drawable draft
 * or a cached evaluation, and emits either a print-mode set or one per dimension group; a local
 * helper sends every point through the view's body matrix and then the world mapping.
 * StencilReferenceShapes supplies the paper, obstacle and pen-cursor outlines drawn beside those
 * dimensions. The identity helpers chain together: StencilIdentityOf feeds StencilNeedsMigration
 * and the text builders, which the save, freeze and confirm paths then use. The banner and confirm
 * paths read the shared edit-session fields (_stcEdit, _stcAwait, _stcDiagnostic, _stcResult).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Stencil;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// CAD 编辑器视图模型。持有当前 <see cref="CadDesignSession"/>。
/// </summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// When set, this marks an existing preview result; the banner shows "Preview" only when no
    /// higher-priority state applies.
    /// </summary>
    private CadPartSetTemplateInstance? _stcResult;

    /// <summary>
    /// Returns the first banner that applies, in this priority order: viewport warning, awaiting
    /// confirmation, nothing when the current result is usable, conflict, building, committed
    /// version, preview. Returns null when no edit session is open.
    /// </summary>
    private string? StencilDimensionBanner()
    {
        if (_stcEdit == null) return null;
        // The diagnostic's evaluation comes before the last model, so the warning describes the
        // candidate that failed.
        StencilEvaluation? model = _stcDiagnostic?.Evaluation ?? _stcLastModel;
        string? issue = StencilViewportWarningTag(model);
        if (issue != null) return CadTexts.Format("Design.Stencil.Dim.Banner.Issue", issue);
        if (_stcAwait != null) return CadTexts["Design.Stencil.Dim.Banner.Await"];
        // Once the current result is usable, the conflict, building, committed and preview banners
        // are suppressed; a warning or a pending confirmation still shows.
        if (_stcEdit.CanUseCurrentResult) return null;
        if (_stcDiagnostic != null) return CadTexts["Design.Stencil.Dim.Banner.Conflict"];
        if (_stcEdit.State == TemplateEditState.Building) return CadTexts["Design.Stencil.Dim.Banner.Building"];
        CadPartSetTemplateInstance? committed = _stcEdit.Committed;
        if (committed != null) return CadTexts.Format("Design.Stencil.Dim.Banner.Committed", committed.ResultVersion);
        if (_stcResult != null) return CadTexts["Design.Stencil.Dim.Banner.Preview"];
        return null;
    }

    /// <summary>
    /// 按所选分组为图纸模板生成视口尺寸。项目不可见、没有可绘制的求值结果，
    /// 或处于绘制/剖面视图时不画；没有可用求值时交给 <paramref name="warm"/> 预热。
    /// 所选分组没有内容时回落到整件尺寸。
    /// </summary>
    internal static ViewportDimensionSet? BuildStencilDimensions(CadDocument document, Guid itemId,
        string group, bool assemblyView, string viewMode, int progress, int reference,
        StencilDevice device, StencilEvaluation? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null)
    {
        // Returns nothing when no mapping can be made for this item or the item is hidden.
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView, "craft.stencil");
        if (map == null || !map.Item.IsVisible) return null;
        CadPartSetTemplateInstance instance = map.Instance;
        // A drawable live draft takes precedence over the committed model; otherwise
        // fail closed and let the normal post-commit cache path provide the solid.
        StencilEvaluation? model = draft is { Drawable: true }
            ? draft
            : StencilEvaluator.TryCached(StencilSavedInputs(instance), device);
        // With no cached evaluation, the caller's warm callback gets the instance so it can start
        // computing, and nothing is drawn on this pass.
        if (model == null)
        {
            warm?.Invoke(instance);
            return null;
        }
        // Every later step needs the stencil model, its dims and a solid, so a partial evaluation
        // draws nothing.
        if (!model.Drawable || model.Model is not { } stencil || model.Dims is not { } dims || model.Solid == null) return null;
        if (viewMode is "draw" or "section") return null;
        bool scaled = map.IsScaled;
        CadRigidPose frame = StencilGenerator.TemplateFrame(model);
        // Without a body matrix for this view and progress, template coordinates pass through
        // unchanged.
        System.Numerics.Matrix4x4 body = StencilBodyMatrix(model, frame, viewMode, progress) ?? System.Numerics.Matrix4x4.Identity;
        // Template points go through the body's matrix for the view, then through the world mapping.
        Func<(double X, double Y, double Z), System.Numerics.Vector3> observe = p =>
        {
            System.Numerics.Vector3 q = System.Numerics.Vector3.Transform(new((float)p.X, (float)p.Y, (float)p.Z), body);
            return map.Point(q.X, q.Y, q.Z);
        };
        System.Numerics.Vector3 origin = new((float)frame.Origin.X, (float)frame.Origin.Y, (float)frame.Origin.Z);
        List<ViewportDimension> items = [];
        List<ViewportReference> references = [];
        IReadOnlyList<double> all = model.EnvelopeSize;
        // The leader length is 8% of the largest envelope extent, clamped to 3..8. For example,
        // 120×80×5 gives 9.6, which becomes 8, and 20×10×2 gives 1.6, which becomes 3.
        // EnvelopeSize is indexed as three entries.
        double leg = Math.Clamp(Math.Max(all[0], Math.Max(all[1], all[2])) * 0.08, 3d, 8d);
        // A missing envelope box falls back to the default box value.
        StencilBox3 box = model.EnvelopeBox.GetValueOrDefault();
        // Group dimensions are drawn on the top face of the envelope.
        double z = box.Z1;
        string title;
        // Print mode ignores the group. It shows the X span along the bottom front edge and an
        // output-size leader from the top corner, then returns without any reference shapes.
        if (viewMode == "print")
        {
            title = UiTexts["Design.Stencil.Dim.Group.Output"];
            items.Add(Linear("print.x",
                new(box.X0, box.Y0, box.Z0), new(box.X1, box.Y0, box.Z0),
                UiTexts["Design.Stencil.Dim.X"], box.X1 - box.X0, (0d, -leg, 0d)));
            items.Add(Linear("print.size",
                new(box.X1, box.Y1, box.Z1), new(box.X1 + leg, box.Y1 + leg, box.Z1 + leg),
                UiTexts.Format("Design.Stencil.Dim.OutputSize", StcT3(StencilOutput.Envelope(model)))));
            return new ViewportDimensionSet(itemId, group, title, items, references, null);
        }
        CookieCutterBounds? plate; StencilRelationResult? relations; StencilPenOverview? pen;
        switch (group)
        {
            case "hole" when stencil.Holes.Count > 0:   // 无孔选"孔"：回落整件，不能是空图纸
                title = UiTexts["Design.Stencil.Dim.Group.Hole"];
                foreach (StencilHoleState hole in stencil.Holes)
                {
                    CookieCutterPoint center = hole.Center;
                    // Each hole gets a leader rising diagonally from its centre, labelled with its
                    // id and diameter.
                    items.Add(Linear($"hole.{hole.Id}",
                        new(center.X, center.Y, z), new(center.X + leg / 2, center.Y + leg, z + leg / 2),
                        UiTexts.Format("Design.Stencil.Dim.HoleValue", hole.Id, StcMm(hole.Diameter))));
                }
                // The centre distance is drawn only for exactly two holes, between their centres,
                // with the dimension line offset by leg in +Y.
                if (dims.HoleDistance is { } distance && stencil.Holes.Count == 2)
                {
                    CookieCutterPoint first = stencil.Holes[0].Center;
                    CookieCutterPoint second = stencil.Holes[1].Center;
                    items.Add(Linear("hole.distance",
                        new(first.X, first.Y, z), new(second.X, second.Y, z),
                        UiTexts["Design.Stencil.Dim.HoleDistance"], distance, (0d, leg, 0d)));
                }
                break;
            // The guard checks dims.Bridges, while the leaders come from live bridges that have a
            // placement.
            case "bridge" when dims.Bridges.Count > 0:
                title = UiTexts["Design.Stencil.Dim.Group.Bridge"];
                foreach (StencilBridgeState bridge in stencil.LiveBridges.Where(item => item.Placement is not null))
                {
                    CookieCutterPoint width = bridge.WidthAt;
                    items.Add(Linear($"bridge.{bridge.Id}",
                        new(width.X, width.Y, z), new(width.X + leg / 2, width.Y + leg, z + leg / 2),
                        UiTexts.Format("Design.Stencil.Dim.BridgeValue",
                            bridge.Id, StencilParameterResolver.R(bridge.EffectiveWidth, 3), StencilParameterResolver.R(bridge.Occlusion, 3))));
                }
                break;
            // When the model has no pen relations, the `when` fails and control falls to the plate
            // default.
            case "pen" when model.Relations is { Pen: { } actualPen } measuredPen:
                pen = actualPen;
                relations = measuredPen;
                title = UiTexts["Design.Stencil.Dim.Group.Pen"];
                // The leader sits where the path minimum was measured; without that point it uses
                // the XY centre of the envelope box.
                CookieCutterPoint cut = relations.PathMinAt is { } pathMinAt ? pathMinAt : new((box.X0 + box.X1) / 2, (box.Y0 + box.Y1) / 2);
                items.Add(Linear("pen.section",
                    new(cut.X, cut.Y, z), new(cut.X + leg / 2, cut.Y + leg, z + leg / 2),
                    UiTexts.Format("Design.Stencil.Dim.PenValue",
                        pen.Diameter is { } diameter ? StencilParameterResolver.G(diameter) : "—",
                        relations.PathMin is { } pathMin ? StencilParameterResolver.G(pathMin) : "—")));
                break;
            case "output":
                title = UiTexts["Design.Stencil.Dim.Group.Output"];
                items.Add(Linear("output.size",
                    new(box.X1, box.Y1, z), new(box.X1 + leg, box.Y1 + leg, z + leg),
                    UiTexts.Format("Design.Stencil.Dim.OutputSize", StcT3(StencilOutput.Envelope(model)))));
                break;
            default:
                title = UiTexts["Design.Stencil.Dim.Group.Plate"];
                plate = CookieCutterPlanar.Bounds(stencil.O);
                // The plate spans are drawn only when bounds exist: X along the front edge offset
                // -leg in Y, and Y along the right edge offset +leg in X.
                if (plate is { } actualPlate)
                {
                    items.Add(Linear("plate.x",
                        new(actualPlate.X0, actualPlate.Y0, z), new(actualPlate.X1, actualPlate.Y0, z),
                        UiTexts["Design.Stencil.Dim.PlateX"], actualPlate.X1 - actualPlate.X0, (0d, -leg, 0d)));
                    items.Add(Linear("plate.y",
                        new(actualPlate.X1, actualPlate.Y0, z), new(actualPlate.X1, actualPlate.Y1, z),
                        UiTexts["Design.Stencil.Dim.PlateY"], actualPlate.Y1 - actualPlate.Y0, (leg, 0d, 0d)));
                }
                // The envelope leader always runs from the back-left top corner, so this group is
                // never empty.
                items.Add(Linear("plate.envelope",
                    new(box.X0, box.Y1, z), new(box.X0 - leg, box.Y1 + leg, z + leg),
                    UiTexts.Format("Design.Stencil.Dim.Envelope", StcT3(model.EnvelopeSize), StcMm(dims.T))));
                break;
        }
        // This parses as reference > 0 && (viewMode is "use" or "path"). Progress is passed only
        // in path mode, so the pen cursor appears only there.
        if (reference > 0 && viewMode is "use" or "path")
        {
            // Reference level 2 draws bare outlines: no labels, and no "strong" tone unless the
            // shape supplies its own.
            bool outlineOnly = reference == 2;
            foreach ((CadVector3[] outline, bool cut, string? label, string? tone)
                 in StencilReferenceShapes(model, viewMode == "path" ? progress : null))
            {
                // Outline points go through the same observe transform as the dimensions, so both
                // line up in the viewport.
                references.Add(new ViewportReference(
                    outline.Select(p => observe((p.X, p.Y, p.Z))).ToArray(), cut,
                    outlineOnly || label == null ? null : PlantLabelWrapLabel(label, 40))
                { Tone = tone ?? (outlineOnly ? null : "strong") });
            }
        }
        return new ViewportDimensionSet(itemId, group, title, items, references, null);

        // With a value this is a measured span: the label shows the measured length, and when
        // scaled also the nominal value. Without one it is a leader carrying its text.
        ViewportDimension Linear(string id, CadVector3 a, CadVector3 b, string label, double? value = null, (double X, double Y, double Z) offset = default)
        {
            System.Numerics.Vector3 start = observe((a.X, a.Y, a.Z)), end = observe((b.X, b.Y, b.Z));
            // With no value, this becomes a leader: a Diameter-kind dimension with a zero offset
            // that only carries the wrapped label.
            if (value is not { } nominal)
                return new ViewportDimension(ViewportDimensionKind.Diameter, start, end, System.Numerics.Vector3.Zero, PlantLabelWrapLabel(label, 40), id);
            // The offset is mapped along with point a and then made relative to start, so it stays
            // in transformed space. The printed length is measured between the mapped points: if
            // the mapping shrinks a 100 mm span to 50, the label reads 50 mm and the scaled suffix
            // carries 100.
            return new ViewportDimension(ViewportDimensionKind.Linear, start, end, observe((a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z)) - start,
                $"{label} {StcMm(System.Numerics.Vector3.Distance(start, end))} mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", StcMm(nominal)) : ""), id);
        }
    }

    /// <summary>
    /// 图纸工作面尺寸的参照图元：纸、障碍、过程游标。其中游标用实际在用的笔径，
    /// 而不是期望值。
    /// </summary>
    internal static IEnumerable<(CadVector3[] Outline, bool Cut, string? Label, string? Tone)> StencilReferenceShapes(StencilEvaluation model, int? progress = null)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> values = model.Values;
        // The paper is a rectangle at z=0 centred on pp.x/pp.y, halving pp.w in X and pp.d in Y.
        // With x=y=0, w=210 and d=297, the corners are at ±105 and ±148.5.
        if (StencilParameterResolver.RefOn(values, "pp") && StencilParameterResolver.RefDims(values, "pp"))
        {
            double x = StencilParameterResolver.N(values, "pp.x");
            double y = StencilParameterResolver.N(values, "pp.y");
            double width = StencilParameterResolver.N(values, "pp.w") / 2;
            double length = StencilParameterResolver.N(values, "pp.d") / 2;
            yield return (new CadVector3[] { new(x - width, y - length, 0), new(x + width, y - length, 0), new(x + width, y + length, 0), new(x - width, y + length, 0) },
                true, UiTexts["Design.Stencil.Ref.Paper"], "sheet");
        }
        // The obstacle needs its reference on and all three sizes known. It is a box centred on
        // ob.x/y/z, with ob.w in X, ob.h in Y and ob.d in Z, and it is expanded by PlantClipBox.
        if (StencilParameterResolver.RefOn(values, "ob") && StencilParameterResolver.RefDims(values, "ob")
            && StencilParameterResolver.Known(values, "ob.w") && StencilParameterResolver.Known(values, "ob.h") && StencilParameterResolver.Known(values, "ob.d"))
        {
            double width = StencilParameterResolver.N(values, "ob.w") / 2, length = StencilParameterResolver.N(values, "ob.h") / 2, height = StencilParameterResolver.N(values, "ob.d") / 2;
            double x = StencilParameterResolver.N(values, "ob.x"), y = StencilParameterResolver.N(values, "ob.y"), z = StencilParameterResolver.N(values, "ob.z");
            foreach (var item in PlantClipBox(x - width, x + width, y - length, y + length, z - height, z + height, UiTexts["Design.Stencil.Ref.Obstacle"], null))
                yield return item;
        }
        // Progress is a percentage; 50 becomes 0.5 along the path. The cursor is drawn only when
        // that phase has both a tip position and a height.
        if (progress is { } value && model.Relations is { Pen: { } pen } relations)
            if (StencilProcess.PathAt(relations, value / 100d).Phase is { At: { } tip, Z: { } z })
            {
                // The radius comes from the pen in actual use; with no diameter it defaults to
                // 0.5.
                double radius = (pen.Diameter ?? 1d) / 2d;
                // There are 24 points spaced π/12 (15°) apart, forming a circle at the tip height.
                CadVector3[] sweep = Enumerable.Range(0, 24)
                    .Select(i => new CadVector3(tip.X + radius * Math.Cos(i * Math.PI / 12), tip.Y + radius * Math.Sin(i * Math.PI / 12), z))
                    .ToArray();
                yield return (sweep, true, UiTexts["Design.Stencil.Ref.Pen"], null);
                // A 30-unit vertical marker rises from the tip; it is not cut and has no label.
                yield return ([new CadVector3(tip.X, tip.Y, z), new CadVector3(tip.X, tip.Y, z + 30)], false, null, null);
            }
    }

    /// <summary>
    /// True only when an in-flight migration matches both the instance and the token.
    /// </summary>
    private bool StencilMigrationInFlight(Guid instance, string token) =>
        _stcMigrationInFlight is { } active && active.Item1 == instance && active.Item2 == token;

    /// <summary>
    /// Instances of other templates are reported in the "normal" state with their own generator
    /// version; stencil instances get their state from the generator.
    /// </summary>
    internal StencilIdentityState StencilIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId != "craft.stencil"
            ? new StencilIdentityState("normal", instance.GeneratorVersion, "", null, false,
                new Dictionary<string, string>(StringComparer.Ordinal), null, null)
            : StencilGenerator.Identity(instance);

    /// <summary>
    /// Pending and unknown states always need migration. Invalid ones need it only when their
    /// recorded rule differs from the current rule, and every other state never does.
    /// </summary>
    internal static bool StencilNeedsMigration(StencilIdentityState state) =>
        state.State is "pending" or "unknown"
        || (state.State == "invalid" && state.Rule != StencilGeometryRules.Current);

    /// <summary>
    /// Positive rules are named as known or unknown; zero or negative counts as missing.
    /// </summary>
    private static string StencilRuleName(int rule) => rule > 0
        ? (StencilGeometryRules.IsKnown(rule) ? UiTexts.Format("Design.Stencil.Identity.Rule", rule) : UiTexts.Format("Design.Stencil.Identity.RuleUnknown", rule))
        : UiTexts["Design.Stencil.Identity.RuleMissing"];

    /// <summary>
    /// An empty reason yields an empty string, so the formatted text simply leaves it out.
    /// </summary>
    internal static string StencilIdentityReason(StencilIdentityState state) =>
        state.Reason.Length > 0 ? StencilArgumentText(StencilParameterResolver.IdentityWhy(state)) : "";

    internal static string StencilIdentityText(StencilIdentityState state)
    {
        // A ready state shows only the rule it was built under.
        if (state.Ready) return UiTexts.Format("Design.Stencil.Identity.NormalValue",
            StencilRuleName(state.Rule));
        // The localized phrase for the state is used, falling back to the phrase table and then to
        // the raw state name.
        string reason = StencilResolve(StencilParameterResolver.ResourceKey("id.state." + state.State),
            StencilParameterResolver.Phrases.GetValueOrDefault("id.state." + state.State, state.State));
        // The invalid and blocked templates both receive the state phrase, the detailed reason,
        // the saved rule and the current rule.
        string text = UiTexts.Format(state.State == "invalid" ? "Design.Stencil.Identity.InvalidValue" : "Design.Stencil.Identity.BlockedValue",
            reason, StencilIdentityReason(state),
            StencilRuleName(state.Rule), StencilRuleName(StencilGeometryRules.Current));
        // Only pending states append the preview description, and only when that phrase is
        // defined.
        return state.State == "pending"
            // The preview phase's own description, after the clause separator.
            && StencilParameterResolver.Phrases.ContainsKey("id.preview")
                ? text + UiTexts["Design.Stencil.Arg.ClauseSeparator"] + StencilPhraseText("id.preview", []) : text;
    }
    /// <summary>
    /// The saved instance's current geometry problem, when it has one. For an invalid
    /// instance this names the first error its evaluation recorded.
    /// </summary>
    internal string? StencilCurrentProblemText(CadPartSetTemplateInstance instance)
    {
        // Ready instances report no problem.
        StencilIdentityState state = StencilIdentityOf(instance);
        if (state.Ready) return null;
        if (state.State == "invalid")
        {
            // Prefers a cached evaluation of the saved inputs and falls back to the saved model,
            // so the first recorded error can be named.
            StencilEvaluation? evaluation = StencilEvaluator.TryCached(StencilSavedInputs(instance))
                ?? StencilSavedModel(instance);
            StencilIssue? issue = evaluation?.Errors.FirstOrDefault();
            if (issue != null) return CadTexts.Format("Design.Stencil.Identity.CurrentBlocked", StencilIssueText(issue));
        }
        // With no recorded error, or for non-invalid states, the general identity text is
        // returned.
        return StencilIdentityText(state);
    }

    /// <summary>
    /// Why the document cannot be saved right now, or nothing.
    /// </summary>
    internal string? StencilSaveProblemText(CadPartSetTemplateInstance instance)
    {
        // Only stencil instances can block saving here.
        if (instance.TemplateId != "craft.stencil") return null;
        // The member check decides only whether there is a problem; the message always names the
        // suite.
        return CadDesignSession.StencilMemberProblem(_session.Document, instance) == null ? null
            : CadTexts.Format("Design.Stencil.Resource.MemberMissing", instance.SuiteName);
    }

    /// <summary>
    /// What bars locking the tree, or null. A save problem is reported first; any other
    /// current geometry problem is stated with the reason.
    /// </summary>
    private string? StencilFreezeBlock(CadPartSetTemplateInstance instance)
    {
        // Order matters: a missing member is reported before any geometry problem.
        if (instance.TemplateId != "craft.stencil") return null;
        string? save = StencilSaveProblemText(instance);
        if (save != null) return save;
        string? current = StencilCurrentProblemText(instance);
        return current == null ? null : UiTexts.Format("Design.Stencil.Identity.FreezeBlocked", instance.SuiteName, current);
    }

    /// <summary>
    /// Confirms a stencil that needs migration: it reuses the saved result when inputs match, and
    /// otherwise rebuilds and confirms the awaiting candidate.
    /// </summary>
    public async Task ConfirmStencilIdentityAsync()
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _stcEdit;
        // Needs an applied edit with a committed result and an open panel.
        if (edit is not { IsApplied: true, Committed: { } committed } || _stcPanel == null) return;
        StencilIdentityState state = StencilIdentityOf(committed);
        if (!StencilNeedsMigration(state)) return;
        // Draft errors stop the confirmation and move focus to the first faulty field.
        if (edit.DraftErrors.Count > 0) { StencilLocate(edit.DraftErrors.Keys.First()); return; }
        // Same candidate as the saved result: confirm it directly.
        if (StencilSameInput(StencilValues(), committed)) { await ConfirmStencilMigrationAsync("confirm", null); return; }
        // A rebuild runs only when the current result can't be reused.
        if (!edit.CanUseCurrentResult) await RebuildStencilAsync();
        // After the await the session or candidate may have changed; it confirms only if the same
        // edit is still awaiting this exact candidate.
        if (edit != _stcEdit || _stcAwait is not { } awaiting || edit.Candidate != awaiting.Candidate) return;
        await ConfirmStencilMigrationAsync("edit", awaiting.Sent);
    }

    /// <summary>
    /// Returns the XYZ extents of the saved output mesh for a role, or null when the output is
    /// missing or its mesh fails validation.
    /// </summary>
    private static IReadOnlyList<double>? StencilSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        CadPartSetTemplateOutput? output = instance.Output(role);
        if (output == null) return null;
        try
        {
            output.Mesh.Validate();
        }
        catch (InvalidDataException)
        {
            return null;
        }
        (CadVector3 min, CadVector3 max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        // For example, bounds from (0,0,0) to (100,60,2) give [100, 60, 2].
        return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
    }

}
