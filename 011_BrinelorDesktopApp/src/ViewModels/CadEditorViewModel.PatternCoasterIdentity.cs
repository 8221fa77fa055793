/*
 * Supports the pattern coaster template inside the CAD editor view model. It builds the reference
 * outlines drawn around a coaster: the desk, the cup rings and the support overlay. It turns
 * generator identity states into localized banners and reason clauses and decides which states
 * need migration. It blocks saving or freezing while resources or identity are not ready. The
 * confirm command reads the shared edit state (_pcoEdit, _pcoAwait, _pcoPanel) and either confirms
 * unchanged input or rebuilds and confirms an edited draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    (Guid Instance, string Token)? _pcoMigrationInFlight;

    /// <summary>
    /// Lazily yields polylines, each with a closed flag, an optional legend label and an optional
    /// tone. Nothing is yielded without a body. The cup shapes appear only when its result is Ok,
    /// shown and not Off.
    /// </summary>
    internal static IEnumerable<(CadVector3[] P, bool Closed, string? Label,
        string? Tone)> PatternCoasterReferenceShapes(
        PatternCoasterModel model, string viewMode, int? progress = null)
    {
        var b = model.Body;
        if (b is null) yield break;
        // The desk rectangle pads the mesh envelope by m on every side at z = 0: an envelope from
        // (0,0) to (100,80) gives corners (-10,-10) and (110,90).
        var (lo, hi) = model.MeshEnvelope;
        const double m = 10;
        yield return (
        [
            new(lo.X - m, lo.Y - m, 0),
            new(hi.X + m, lo.Y - m, 0),
            new(hi.X + m, hi.Y + m, 0),
            new(lo.X - m, hi.Y + m, 0),
        ], true, UiTexts["PatternCoaster.Ref.Desk"], null);
        var cup = model.Cup;
        if (cup is not { R.Ok: true, R.Show: true }) yield break;
        var r = cup.R!;
        if (cup.Off) yield break;
        var th = r.Th0;
        // With a progress value, the cup is lifted by the evaluated T offset and the hit state
        // comes from the same evaluation. Without one, there is no lift and the class comes from
        // cup.Mat, falling back to "nohit" when Mat or its Cls is null.
        double drift = progress.HasValue
            ? PatternCoasterProcess.EvalAt(model, progress.Value).T
            : 0;
        string sim = progress.HasValue
            ? PatternCoasterProcess.EvalAt(model, progress.Value).St
            : cup.Mat?.Cls ?? "nohit";
        // Only the exact state "hit" tints the cup outlines as danger.
        string? tone = sim == "hit" ? "danger" : null;
        // Base height of the cup outline, for example b.T 4 + r.Dz 1 + drift 0 = 5.
        double zFace = b.T + r.Dz + drift;
        // The outer outline is sampled with 128 steps. Rings with fewer than three points are
        // dropped because they cannot form a closed loop.
        var rings = TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterRegion.Rings(
                PatternCoasterCup.Outer(r, th), false, 128)
            .Where(x => x.Length >= 3).ToList();
        // Each ring is emitted at three heights: zFace, zFace + r.Hr, and 20 above that. Only the
        // first ring carries labels, so each legend entry appears once, and the top copy is never
        // toned.
        foreach (var (ring, i) in rings.Select((x, i) => (x, i)))
        {
            yield return (ring.Select(v =>
                new CadVector3(v.X, v.Y, zFace)).ToArray(),
                true, i == 0 ? UiTexts["PatternCoaster.Ref.Cup"] : null, tone);
            yield return (ring.Select(v =>
                new CadVector3(v.X, v.Y, zFace + r.Hr)).ToArray(),
                true, null, tone);
            yield return (ring.Select(v =>
                    new CadVector3(v.X, v.Y, zFace + r.Hr + 20)).ToArray(),
                true, i == 0 ? UiTexts["PatternCoaster.Ref.CupBody"] : null, null);
        }
        // The support overlay is drawn only in "use" or "flat" view and only while no progress is
        // being scrubbed.
        if ((viewMode == "use" || viewMode == "flat") && !progress.HasValue
            && cup.Sup is { } sp)
        {
            // The small z offsets (0.02 over each contact's own Z, then 0.04 and 0.06 over zFace)
            // stack contacts, hull and load marker in a fixed order above their base planes.
            foreach (var k in sp.K)
                foreach (var kr in TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterRegion.Rings(
                        k.S, false, 128).Where(x => x.Length >= 3))
                    yield return (kr.Select(v => new CadVector3(
                        v.X, v.Y, k.Z + 0.02)).ToArray(),
                        true, null, "covered");
            if (sp.Hull is { Length: >= 3 } hull)
                yield return (hull.Select(v => new CadVector3(
                    v.X, v.Y, zFace + 0.04)).ToArray(),
                    true, UiTexts["PatternCoaster.Ref.Hull"], "hull");
            // The load point is drawn as a cross of two open 5-unit segments (±2.5 in X and Y),
            // labelled once.
            if (sp.QW is { } q)
            {
                yield return ([new CadVector3(q.X - 2.5, q.Y, zFace + 0.06),
                    new CadVector3(q.X + 2.5, q.Y, zFace + 0.06)],
                    false, UiTexts["PatternCoaster.Ref.Load"], "hull");
                yield return ([new CadVector3(q.X, q.Y - 2.5, zFace + 0.06),
                    new CadVector3(q.X, q.Y + 2.5, zFace + 0.06)],
                    false, null, "hull");
            }
        }
    }
    /// <summary>
    /// True while async migration I/O is already applying this exact normal old
    /// Coaster edit. A second click or repeated edit commit must not enqueue the
    /// same CAS under another ticket.
    /// </summary>
    bool PatternCoasterMigrationInFlight(Guid instance, string token)
    {
        // Reads the field once and matches only when both the instance id and the token are equal.
        var cur = _pcoMigrationInFlight;
        return cur is { } c && c.Instance == instance && c.Token == token;
    }

    /// <summary>
    /// Instances of other templates get a synthetic "normal" state carrying their generator version
    /// and empty strings and maps, so callers can handle any instance the same way.
    /// </summary>
    internal PatternCoasterIdentityState PatternCoasterIdentityOf(
        CadPartSetTemplateInstance instance)
    {
        return instance.TemplateId == "decor.pattern-coaster"
            ? PatternCoasterGenerator.Identity(instance)
            : new PatternCoasterIdentityState("normal",
                instance.GeneratorVersion, "", false,
                new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>());
    }

    /// <summary>
    /// Pending and unknown states always need migration. An invalid state needs it only when its
    /// rule differs from the current one: invalid under rule 2 with Current 3 is true, invalid
    /// under rule 3 with Current 3 is false.
    /// </summary>
    internal static bool PatternCoasterNeedsMigration(
        PatternCoasterIdentityState state) =>
        state.State == "pending" || state.State == "unknown" ||
        (state.State == "invalid" &&
         state.Rule != PatternCoasterGeometryRules.Current);

    /// <summary>
    /// Any state outside pending, unknown and invalid maps to the "normal" text key, so
    /// unrecognised state strings still resolve to an existing entry.
    /// </summary>
    internal static string PatternCoasterIdentityStateName(
        PatternCoasterIdentityState state) => UiTexts[
        "PatternCoaster.Identity.State." + (state.State switch
        {
            "pending" or "unknown" or "invalid" => state.State,
            _ => "normal",
        })];

    /// <summary>
    /// Rule 0 or below reads as missing; a positive rule is formatted as known or unknown by the
    /// rules table.
    /// </summary>
    static string PatternCoasterRuleName(int rule) =>
        rule <= 0 ? UiTexts["PatternCoaster.Identity.RuleMissing"]
        : PatternCoasterGeometryRules.IsKnown(rule)
        ? UiTexts.Format("PatternCoaster.Identity.Rule", rule)
        : UiTexts.Format("PatternCoaster.Identity.RuleUnknown", rule);

    internal static string PatternCoasterIdentityReason(
        PatternCoasterIdentityState state)
    {
        // Three reasons take format arguments and an empty reason stays empty; any other reason is
        // looked up directly under the "PatternCoaster.Arg." prefix.
        var reason = state.Reason switch
        {
            "id.why.pending" => UiTexts.Format(
                "PatternCoaster.Arg.id.why.pending", state.Rule,
                PatternCoasterGeometryRules.Current),
            "id.why.unknownRule" => UiTexts.Format(
                "PatternCoaster.Arg.id.why.unknownRule", (object)state.Rule),
            "id.why.resource" => UiTexts.Format(
                "PatternCoaster.Arg.id.why.resource", state.Detail ?? ""),
            // Ready has its own banner; no blocker clause when nothing blocks.
            "" => "",
            _ => UiTexts["PatternCoaster.Arg." + state.Reason],
        };
        // The invalid-structure clause is appended, after a separator, only to unknown states
        // flagged StructureInvalid.
        if (state.State != "unknown" || !state.StructureInvalid) return reason;
        return reason
            + UiTexts["PatternCoaster.Arg.ClauseSeparator"]
            + UiTexts["PatternCoaster.Arg.id.why.invalid"];
    }

    internal static string PatternCoasterIdentityText(
        PatternCoasterIdentityState state)
    {
        // A ready state shows only its rule name, with no blocker text.
        if (state.Ready) return UiTexts.Format(
            "PatternCoaster.Identity.NormalValue",
            PatternCoasterRuleName(state.Rule));
        // Invalid states use their own template; pending and unknown share the blocked one.
        var key = state.State == "invalid"
            ? "PatternCoaster.Identity.InvalidValue"
            : "PatternCoaster.Identity.BlockedValue";
        // The format arguments are, in order: state name, reason, saved rule and current rule.
        var text = UiTexts.Format(key,
            PatternCoasterIdentityStateName(state),
            PatternCoasterIdentityReason(state),
            PatternCoasterRuleName(state.Rule),
            PatternCoasterRuleName(PatternCoasterGeometryRules.Current));
        // Pending states get a trailing clause about the preview.
        return state.State == "pending"
            ? text + UiTexts["PatternCoaster.Arg.ClauseSeparator"]
                + UiTexts["PatternCoaster.Arg.id.preview"]
            : text;
    }

    /// <summary>
    /// Returns the first problem found, or null. A missing suite member is checked first. The SVG
    /// checks run only when the mode is not "none" and the pattern source is "svg".
    /// </summary>
    internal string? PatternCoasterSaveProblemText(
        CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.pattern-coaster")
            return null;
        if (CadDesignSession.PatternCoasterMemberProblem(
            _session.Document, instance) is not null)
            return CadTexts.Format("PatternCoaster.Resource.MemberMissing",
                instance.SuiteName);
        if (PatternCoasterParameterResolver.Mode(instance.Parameters)
                == "none" || PatternCoasterParameterResolver.PatternSource(
                instance.Parameters) != "svg") return null;
        var svg =
            PatternCoasterParameterResolver.SvgResource(instance.Parameters);
        if (svg is null) return CadTexts.Format(
            "PatternCoaster.Resource.NoImport", instance.SuiteName);
        // A null PatternSources map counts as missing. The message names the resource, or uses its
        // Id when the name is empty.
        if (!(instance.PatternSources?.ContainsKey(svg.Id) ?? false))
            return CadTexts.Format("PatternCoaster.Resource.Missing",
                instance.SuiteName, svg.Name.Length > 0 ? svg.Name : svg.Id);
        return null;
    }

    /// <summary>
    /// Save problems take precedence; after them, freezing is blocked by any identity that is not
    /// ready.
    /// </summary>
    string? PatternCoasterFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.pattern-coaster")
            return null;
        var edit = PatternCoasterSaveProblemText(instance);
        if (edit is not null) return edit;
        var identity = PatternCoasterIdentityOf(instance);
        return identity.Ready ? null : UiTexts.Format(
            "PatternCoaster.Identity.FreezeBlocked",
            instance.SuiteName, PatternCoasterIdentityText(identity));
    }

    /// <summary>
    /// Does nothing unless an applied edit with a committed instance and an open panel exists and
    /// its identity needs migration.
    /// </summary>
    public async Task ConfirmPatternCoasterIdentityAsync()
    {
        var edit = _pcoEdit;
        if (edit is not { IsApplied: true } ||
            edit.Committed is not CadPartSetTemplateInstance source ||
            _pcoPanel is null ||
            !PatternCoasterNeedsMigration(PatternCoasterIdentityOf(source)))
            return;
        if (edit.DraftErrors.Count > 0)
        {
            // Draft errors stop the flow and focus the first invalid field instead.
            PatternCoasterLocate(edit.DraftErrors.Keys.First());
            return;
        }
        // Unchanged input is confirmed as-is, with no prior input.
        if (PatternCoasterSameInput(PatternCoasterValues(), source))
        {
            await ConfirmPatternCoasterMigrationAsync("confirm", null);
            return;
        }
        if (!edit.CanUseCurrentResult)
            await RebuildPatternCoasterAsync();
        // The awaited rebuild can let another edit replace _pcoEdit. Migration proceeds only if
        // the same edit is still current and its candidate is the awaited instance.
        if (!ReferenceEquals(edit, _pcoEdit) ||
            _pcoAwait is not ({ } awaited) ||
            !ReferenceEquals(edit.Candidate, awaited.Instance)) return;
        await ConfirmPatternCoasterMigrationAsync(
            "edit", awaited.PriorInput);
    }

    /// <summary>
    /// Returns the mesh extents for a role only when the mesh validates and all three recorded
    /// measurements exist and match within 0.01: 100.004 against 100.0 passes, 100.02 fails.
    /// </summary>
    static IReadOnlyList<double>? PatternCoasterSavedSize(
        CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null) return null;
        try { output.Mesh.Validate(); }
        catch (InvalidDataException) { return null; }
        var (lo, hi) = DeskPlateGeometryKit.Bounds(output.Mesh);
        var mesh = new[] { hi.X - lo.X, hi.Y - lo.Y, hi.Z - lo.Z };
        double[] recorded =
        {
            instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
            instance.Measurements.GetValueOrDefault(role + ".z", double.NaN),
        };
        // A missing measurement defaults to NaN, which fails IsFinite and yields null.
        return recorded.All(double.IsFinite)
            && recorded.Zip(mesh).All(p => Math.Abs(p.First - p.Second) <= 0.01)
                ? mesh : null;
    }

    /// <summary>
    /// Keeps the first eight characters, so "a1b2c3d4e5" becomes "a1b2c3d4". Shorter or null values
    /// show an em dash.
    /// </summary>
    static string PatternCoasterShortFingerprint(string? fingerprint) =>
        fingerprint is { Length: >= 8 } value ? value[..8] : "—";

    // Exact value match for compare.
    static bool PatternCoasterSameValues(
        IReadOnlyDictionary<string, TemplateParameterValue> after,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        after.Count == before.Count && after.All(p =>
            before.TryGetValue(p.Key, out var b) && Equals(p.Value, b));

    /// <summary>
    /// The identity block is removed when there is no applied committed edit or when its identity
    /// is ready.
    /// </summary>
    void RefreshPatternCoasterIdentityBlock(TemplateSettingsViewModel vm)
    {
        var edit = _pcoEdit;
        if (edit is not { IsApplied: true } ||
            edit.Committed is not CadPartSetTemplateInstance source ||
            PatternCoasterIdentityOf(source) is not
                { Ready: false, Migratable: var migratable } state)
        {
            vm.SetBlock("identity", null);
            return;
        }
        var block = PcoBlock("identity");
        PcoClear(block);
        // Invalid states get a danger banner and the others a warning; a rule note always follows.
        block.Notices =
        [
            new(state.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                PatternCoasterIdentityText(state),
                "Design.PatternCoaster.Identity.Banner"),
            new(PpNoticeKind.Info, CadTexts["PatternCoaster.Identity.BannerRule"],
                "Design.PatternCoaster.Identity.Rule"),
        ];
        if (_pcoAwait is not null)
            block.Notices = [.. block.Notices,
                new(PpNoticeKind.Info,
                    CadTexts["PatternCoaster.Identity.DraftAwaiting"],
                    "Design.PatternCoaster.Identity.Draft")];
        // The confirm action is offered only when the state is migratable or a rebuilt draft is
        // awaiting confirmation.
        block.Actions = migratable || _pcoAwait is not null
            ? new[] { new DeskPlateAction(
                CadTexts["PatternCoaster.Identity.ConfirmAction"],
                new AsyncRelayCommand(ConfirmPatternCoasterIdentityAsync),
                "Design.PatternCoaster.Identity.Confirm") }
            : Array.Empty<DeskPlateAction>();
        vm.SetBlock("identity", block);
    }

    /// <summary>
    /// True when the item is a frozen coaster body with a known geometry rule
    /// and a well-formed fingerprint, and one of its meshes fails the
    /// generator's mesh gate. Gate results are cached per mesh.
    /// </summary>
    internal static bool PatternCoasterHistoricGeometryInvalid(
        CadDocument document, Guid itemId)
    {
        // Only a frozen coaster body counts: its generator rule must be known and its fingerprint
        // exactly 64 lowercase hex characters.
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        var frozen = item?.FrozenTemplate;
        var historic = frozen is { TemplateId:
                "decor.pattern-coaster", Role: "body" }
            && PatternCoasterGeometryRules.IsKnown(frozen.GeneratorVersion)
            && frozen.GeometryFingerprint is { Length: 64 } fp
            && fp.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
        if (!historic) return false;
        // True when any mesh of the item fails the generator's gate.
        return document.Objects.Where(o => o.ItemId == itemId
                && o.MeshData is not null)
            .Select(o => o.MeshData!).ToArray().Any(mesh =>
                !PatternCoasterFrozenMeshGate.GetValue(mesh, m =>
                    new(PatternCoasterGenerator.MeshPassesGate(m))).Value);
    }

    /// <summary>
    /// Frozen-body banner text with the historic-invalid clause filled in.
    /// </summary>
    string PatternCoasterHistoricText() =>
        CadTexts.Format("PatternCoaster.Frozen.Banner",
            UiTexts["PatternCoaster.Arg.id.histBad"]);
}
