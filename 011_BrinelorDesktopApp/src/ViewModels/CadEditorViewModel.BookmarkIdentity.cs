/*
 * Supports bookmark templates in the CAD editor view model. It builds overlay shapes for the page
 * bands and the remaining region at one point along the insertion path. It turns a bookmark's
 * identity state and geometry rule into localized text, and uses that text to block saving or
 * freezing. It runs the confirm-migration flow, which re-checks the active edit after every await.
 * It also reads saved output sizes, fingerprints and revisions per role.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Clipper2Lib;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Lazy iterator that yields nothing unless the model is drawable, the mode is "path", the
    /// relations are evaluated with a page, and the page is shown. Otherwise it yields two labelled
    /// band outlines, then the rings of the rest region.
    /// </summary>
    internal static IEnumerable<BookmarkPageShape> BookmarkPageShapes(
        BookmarkEvaluation model,
        string mode,
        int progress,
        IReadOnlyDictionary<string, TemplateParameterValue>? shown = null)
    {
        if (!model.Drawable) yield break;
        if (mode != "path") yield break;
        var rel = model.Relations;
        if (rel == null || !rel.Evaluated || rel.Page is not { } page) yield break;
        // With no shown values the spec's own Page.Show decides; otherwise the "pg" reference is
        // resolved from the supplied values.
        if (!(shown == null
            ? model.Spec.Page.Show
            : BookmarkParameterResolver.RefShown(shown, "pg"))) yield break;
        // Progress is clamped to 0..100 and turned into a fraction, so 35 becomes 0.35 and 150
        // becomes 1.0.
        var s = Math.Clamp(progress, 0, 100) / 100.0;
        var at = BookmarkReadout.PathAt(rel, s);
        var source = BookmarkChoiceName("pg.src", model.Spec.Page.Source);
        // Each tuple gives the row kind, the localization suffix and the band's z range: the upper
        // band runs from Gz to Gz+Pu and the lower band from -Pl to 0.
        foreach (var (gapKind, band, lo2, hi2) in new[]
        {
            (BookmarkRowKind.Up, "up", page.Gz, page.Gz + page.Pu),
            (BookmarkRowKind.Lo, "lo", -page.Pl, 0.0),
        })
        {
            var across = BookmarkPageState(at, gapKind);
            // A null tone means no state at this position, so the caption names the page source
            // instead of the relation class.
            var tone = BookmarkPageTone(across?.State);
            var rowName = BmkT("Design.Bookmark.Page." + band);
            var caption = tone == null
                ? BmkF("Design.Bookmark.Page.Label", rowName, source)
                : BmkF("Design.Bookmark.Page.LabelState", rowName,
                    BookmarkArgumentText(BookmarkRelationClassifier.Name(across!.Class)));
            foreach (var shape in BoxOutline(
                page.X0, page.Y0, page.X1, page.E, hi2, caption, tone, band, lo2))
                yield return shape;
        }
        // The rest region needs a "rest" row, a pose at s and a field region; each missing piece
        // ends the iteration after the bands.
        if (rel.Row("rest") == null) yield break;
        var pose = rel.PoseOf(s);
        if (pose == null) yield break;
        var field = model.Model?.Field;
        if (field == null) yield break;
        var box = model.EnvelopeBox;
        var gx0 = box.X0 + pose.Value.Dx;
        var gx1 = box.X1 + pose.Value.Dx;
        var gy0 = box.Y0 + pose.Value.TailY;
        // The top is capped at page.E. If the shifted envelope's top is at or below its bottom,
        // there is nothing to draw.
        var stub = Math.Min(box.Y1 + pose.Value.TailY, page.E);
        if (stub <= gy0) yield break;
        // Shifts the field region by the pose, clips it to a strip one unit wider than the
        // envelope on each side that reaches up to page.E, and then subtracts the page rectangle.
        var rest = CookieCutterPlanar.Difference(
            CookieCutterPlanar.Intersect(
                CookieCutterPlanar.Translate(field.Region, pose.Value.Dx, pose.Value.TailY),
                CookieCutterPlanar.Region(new[] { BookmarkRect(gx0 - 1, gx1 + 1, gy0 - 1, page.E) }, FillRule.NonZero)),
            CookieCutterPlanar.Region(new[] { BookmarkRect(page.X0, page.X1, page.Y0, page.E) }, FillRule.NonZero));
        var label = BmkT("Design.Bookmark.Page.LabelRest");
        foreach (var ring in CookieCutterPlanar.ToRings(rest))
        {
            // Rings with fewer than three points cannot form a polygon.
            if (ring.Count < 3) continue;
            // Each ring is emitted twice, at z 0 and at page.Gz. Clearing the label after the
            // first shape means only one shape in the whole region carries the caption.
            foreach (var z in new[] { 0.0, page.Gz })
            {
                yield return new BookmarkPageShape(
                    ring.Select(p => new CadVector3(p.X, p.Y, z)).ToArray(),
                    true, label, "hull", "rest");
                label = null;
            }
        }
    }

    /// <summary>
    /// Axis-aligned rectangle whose corners are listed in order around the edge, ready for a
    /// NonZero region.
    /// </summary>
    private static CookieCutterPoint[] BookmarkRect(double x0, double x1, double y0, double y1)
        => new[] { new CookieCutterPoint(x0, y0), new CookieCutterPoint(x1, y0),
            new CookieCutterPoint(x1, y1), new CookieCutterPoint(x0, y1) };

    /// <summary>
    /// True only while the tracked migration matches both the instance id and the token, so
    /// completions for another instance or token are told apart.
    /// </summary>
    private bool BookmarkMigrationInFlight(Guid instance, string token)
        => _bmkMigrationInFlight is { } live && live.InstanceId == instance && live.Token == token;

    /// <summary>
    /// Instances of other templates get a synthetic "normal" state that carries their own generator
    /// version, an empty reason and an empty ordinal map.
    /// </summary>
    internal BookmarkIdentityState BookmarkIdentityOf(CadPartSetTemplateInstance instance)
        => instance.TemplateId != "decor.bookmark"
            ? new BookmarkIdentityState("normal", instance.GeneratorVersion, "", null, false,
                new Dictionary<string, string>(StringComparer.Ordinal), null, null)
            : BookmarkGenerator.Identity(instance, null);

    /// <summary>
    /// An invalid state recorded under the current rule does not count, since migrating again would
    /// not change the rule.
    /// </summary>
    internal static bool BookmarkNeedsMigration(BookmarkIdentityState state)
        => state.State is "pending" or "unknown"
            || (state.State == "invalid" && state.Rule != BookmarkGeometryRules.Current);

    /// <summary>
    /// Rule 0 or below reads as missing; other rules are labelled known or unknown according to
    /// BookmarkGeometryRules.
    /// </summary>
    private static string BookmarkRuleName(int rule)
        => rule <= 0 ? BmkT("Design.Bookmark.Identity.RuleMissing")
            : BookmarkGeometryRules.IsKnown(rule) ? BmkF("Design.Bookmark.Identity.Rule", rule)
            : BmkF("Design.Bookmark.Identity.RuleUnknown", rule);

    internal static string BookmarkIdentityReason(BookmarkIdentityState state)
        => state.Reason.Length == 0 ? "" : BookmarkArgumentText(BookmarkParameterResolver.IdentityWhy(state));

    internal static string BookmarkIdentityText(BookmarkIdentityState state)
    {
        if (state.Ready)
            return BmkF("Design.Bookmark.Identity.NormalValue", BookmarkRuleName(state.Rule));
        // The state name comes from its resource key, falling back to the phrase table and then to
        // the raw state string.
        var name = BookmarkResolve(BookmarkParameterResolver.ResourceKey("id.state." + state.State),
            BookmarkParameterResolver.Phrases.GetValueOrDefault("id.state." + state.State, state.State));
        // The format arguments are the name, the reason, the saved rule and the current rule.
        var text = BmkF(state.State == "invalid" ? "Design.Bookmark.Identity.InvalidValue"
                : "Design.Bookmark.Identity.BlockedValue", name, BookmarkIdentityReason(state),
            BookmarkRuleName(state.Rule), BookmarkRuleName(BookmarkGeometryRules.Current));
        // Only pending states gain the preview clause, and only when the phrase table defines it.
        return state.State == "pending" && BookmarkParameterResolver.Phrases.ContainsKey("id.preview")
            ? text + BmkT("Design.Bookmark.Arg.ClauseSeparator") + BookmarkPhraseText("id.preview", []) : text;
    }

    /// <summary>
    /// Returns null when the identity is ready. For invalid states a fresh recheck, when available,
    /// says whether the body is still consistent.
    /// </summary>
    internal string? BookmarkCurrentProblemText(CadPartSetTemplateInstance instance)
    {
        var state = BookmarkIdentityOf(instance);
        if (state.Ready) return null;
        if (state.State == "invalid" && BookmarkGenerator.Recheck(instance) is { } recheck)
        {
            var why = BookmarkArgumentText(recheck.Why);
            return !recheck.BodyConsistent
                ? BmkF("Design.Bookmark.Identity.CurrentBlocked", why)
                : BmkF("Design.Bookmark.Identity.CurrentConsistent", BookmarkArgumentText(recheck.ConsistentNote), why);
        }
        return BookmarkIdentityText(state);
    }

    /// <summary>
    /// A message naming the suite appears only for bookmarks whose session member check reports a
    /// problem.
    /// </summary>
    internal string? BookmarkSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.bookmark") return null;
        if (CadDesignSession.BookmarkMemberProblem(_session.Document, instance) == null) return null;
        return BmkF("Design.Bookmark.Resource.MemberMissing", instance.SuiteName);
    }

    /// <summary>
    /// Save problems take priority; identity problems are wrapped in the freeze-blocked message.
    /// </summary>
    private string? BookmarkFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "decor.bookmark") return null;
        var save = BookmarkSaveProblemText(instance);
        if (save != null) return save;
        var problem = BookmarkCurrentProblemText(instance);
        return problem == null ? null : BmkF("Design.Bookmark.Identity.FreezeBlocked",
            instance.SuiteName, problem);
    }

    public async Task ConfirmBookmarkIdentityAsync()
    {
        var edit = _bmkEdit;
        // Needs an applied edit with a committed instance and an open panel.
        if (edit is not { IsApplied: true } || edit.Committed is not { } committed || _bmkPanel == null) return;
        if (!BookmarkNeedsMigration(BookmarkIdentityOf(committed))) return;
        // Each gate awaits, so the edit is compared with _bmkEdit afterwards to stop if it was
        // replaced meanwhile.
        if (!await PassNapkinRingBatchGateAsync(BmkT("Design.Bookmark.Target.Migrate"), true) || edit != _bmkEdit) return;
        if (!await PassBookmarkBatchGateAsync(BmkT("Design.Bookmark.Target.Migrate"), true) || edit != _bmkEdit) return;
        // Draft errors move focus to the first error and stop the flow.
        if (edit.DraftErrors.Count > 0) { BookmarkLocate(edit.DraftErrors.Keys.First()); return; }
        // If the inputs are unchanged, the identity is confirmed without new values.
        if (BookmarkSameInput(BookmarkValues(), committed))
        {
            await ConfirmBookmarkMigrationAsync("confirm", null);
            return;
        }
        if (!edit.CanUseCurrentResult) await RebuildBookmarkAsync();
        // Proceeds only if the awaited rebuild result belongs to this edit's candidate.
        if (edit != _bmkEdit || _bmkAwait is not { } awaited || edit.Candidate != awaited.Committed) return;
        await ConfirmBookmarkMigrationAsync("edit", awaited.Values);
    }

    /// <summary>
    /// Returns the X, Y and Z extents, or null if the output is missing or its mesh fails
    /// validation. For example, bounds (0,0,0) to (50,180,2) give [50,180,2].
    /// </summary>
    private static IReadOnlyList<double>? BookmarkSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output == null) return null;
        try { output.Mesh.Validate(); } catch (InvalidDataException) { return null; }
        var bounds = DeskPlateGeometryKit.Bounds(output.Mesh);
        var min = bounds.Item1;
        var max = bounds.Item2;
        return new[] { max.X - min.X, max.Y - min.Y, max.Z - min.Z };
    }

    /// <summary>
    /// Maps each output role to its geometry fingerprint, or returns an empty ordinal map for a
    /// null instance. ToDictionary throws if two outputs share a role.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BookmarkSavedSignatures(
        CadPartSetTemplateInstance? instance) => instance?.Outputs.ToDictionary(
            output => output.Role,
            output => output.GeometryFingerprint,
            StringComparer.Ordinal) ?? new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// An output without a revision counts as revision 1.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BookmarkSavedRevisions(
        CadPartSetTemplateInstance? instance) => instance?.Outputs.ToDictionary(
            output => output.Role,
            output => output.Revision ?? 1,
            StringComparer.Ordinal) ?? new Dictionary<string, int>(StringComparer.Ordinal);
}
