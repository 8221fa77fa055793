/*
 * Builds the 2D preview figures and text captions for napkin ring section and layout views, and
 * writes changed display ("show") parameters of a committed part-set instance back into the CAD
 * session. The figure builders sort polygon rings into separate layer lists and compute one frame
 * origin from all of them with StcFrame. Every layer is converted with that same origin, so the
 * layers stay aligned when drawn together. Captions gather localized lines and join them with a
 * localized separator. Persistence compares show keys against the committed parameters and
 * prepares a candidate document asynchronously. It then rechecks that the editor, panel, document
 * and inputs are unchanged before committing, and closing goes through this path only when show
 * values differ.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PriraFen.Modeling;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.NapkinRing;
using TorviNia.Importing;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Set only around the commit step in PersistNapkinRingShowAsync and cleared in its finally
    /// block, so it cannot stay true after a commit throws.
    /// </summary>
    private bool _nkrCommitting;
    /// <summary>
    /// Holds the session document as it stood right after this class's own commit; it is assigned
    /// in the same finally block, whether or not the commit succeeded.
    /// </summary>
    private CadDocument? _nkrObservedDocument;

    /// <summary>
    /// An X plane yields vertical section cells: cells carrying the plaque part go to the accent
    /// layer, all others to the returned main layer. A Z plane yields horizontal rings, plus bundle
    /// outlines (warning) and plaque/bore intrusion (danger) when their conditions hold.
    /// </summary>
    internal static Geometry NapkinRingSectionFigure(NapkinRingEvaluation result, NapkinRingSectionPlane plane,
        IReadOnlyDictionary<string, TemplateParameterValue>? shown, out Geometry? accent, out Geometry? warning, out Geometry? danger)
    {
        NapkinRingModel m = result.Model;
        NapkinRingSolidPlan plan = m.Plan;
        List<Vector2[]> copper = new();
        List<Vector2[]> circumference = new();
        List<Vector2[]> bundle = new();
        List<Vector2[]> bundleNone = new();
        if (plane.X is double sectionX)
        {
            // The trailing arguments are the same as those NapkinRingChordAt passes to
            // NapkinRingPlanar.LineCut for a cut at the same x.
            foreach (NapkinRingSectionCell cell in NapkinRingSection.Vertical(plan, sectionX, 0, 0, 1))
            {
                // Section points arrive as double pairs and are narrowed to float Vector2 for
                // drawing.
                Vector2[] ring = cell.Polygon.Select(q => new Vector2((float)q.Item1, (float)q.Item2)).ToArray();
                if ((cell.Parts & NapkinRingLayerParts.Plaque) != 0)
                    circumference.Add(ring);
                else
                    copper.Add(ring);
            }
        }
        else if (plane.Z is double sectionZ)
        {
            copper.AddRange(StencilRings(NapkinRingSection.Horizontal(plan, sectionZ)));
            // Bundle outlines need relations of Known scope with a non-null position. With no
            // shown dictionary the spec's Napkin.Show decides; otherwise the "nk" entry is
            // resolved through RefShown.
            if (result.Relations is { Scope: NapkinRingScope.Known, Position: not null } relation &&
                (shown is null ? result.Spec.Napkin.Show : NapkinRingParameterResolver.RefShown(shown, "nk")))
            {
                // Offset step scales with the larger chain radius, with a floor. For example, A=3
                // and B=2 give 3/60=0.05, which is raised to 0.08; A=12 gives 0.2. Each segment is
                // then drawn twice, at +step/2 and -step/2, as two parallel rings.
                double step = Math.Max(0.08, Math.Max(m.Chain.A, m.Chain.B) / 60.0);
                foreach (NapkinRingSegment segment in NapkinRingBundleSegments(result.Spec.Napkin))
                {
                    bundle.Add(NapkinRingSection2D.Ring(segment.Section, step / 2, 0.05)
                        .Select(q => new Vector2((float)q.X, (float)q.Y)).ToArray());
                    bundle.Add(NapkinRingSection2D.Ring(segment.Section, -step / 2, 0.05)
                        .Select(q => new Vector2((float)q.X, (float)q.Y)).ToArray());
                }
            }
            // Intrusion is only drawn for cuts below the plaque thickness Tp.
            if (sectionZ < m.Chain.Tp)
            {
                Paths64? intrusion = NapkinRingIntrusion(m);
                if (intrusion is not null && intrusion.Count > 0)
                    bundleNone.AddRange(StencilRings(intrusion));
            }
        }
        // Bundle or intrusion rings alone do not make a figure: with no main or accent rings, a
        // 0.01 square placeholder is returned with an empty accent and no warning or danger.
        if (copper.Count + circumference.Count == 0)
        {
            accent = FigureGeometry([], 0, 0);
            warning = null;
            danger = null;
            return FigureGeometry([StcRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        List<Vector2[]> frame = new();
        frame.AddRange(copper);
        frame.AddRange(circumference);
        frame.AddRange(bundle);
        frame.AddRange(bundleNone);
        // The frame takes in every layer, including overlays, so that all four geometries share
        // the origin (x0, y0).
        var (x0, y0) = StcFrame(frame);
        accent = FigureGeometry(circumference, x0, y0);
        warning = bundle.Count > 0 ? FigureGeometry(bundle, x0, y0) : null;
        danger = bundleNone.Count > 0 ? FigureGeometry(bundleNone, x0, y0) : null;
        return FigureGeometry(copper, x0, y0);
    }

    /// <summary>
    /// Returns null when there is no plaque, when Root is null, or when BoreHitArea is not
    /// positive; otherwise it returns the overlap of the plaque region and the entrance bore.
    /// </summary>
    private static Paths64? NapkinRingIntrusion(NapkinRingModel m)
    {
        if (m.Plaque is null || !(m.Root?.BoreHitArea > 0))
            return null;
        return CookieCutterPlanar.Intersect(m.PlaqueRegion, m.EntranceBore);
    }

    /// <summary>
    /// Returns null when the plan has no bore at height z or the line misses it. Otherwise the
    /// chord runs from the start of the first cut to the end of the last, with any gaps between
    /// them included: cuts (-4,-1) and (1,4) give 4-(-4)=8.
    /// </summary>
    internal static double? NapkinRingChordAt(NapkinRingSolidPlan plan, double x, double z)
    {
        Path64? bore = plan.BoreAt(z);
        if (bore is null)
            return null;
        Paths64 paths = [];
        paths.Add(bore);
        IReadOnlyList<(double, double)> cuts = NapkinRingPlanar.LineCut(paths, x, 0, 0, 1);
        return cuts.Count == 0 ? null : cuts[^1].Item2 - cuts[0].Item1;
    }

    internal static string NapkinRingSectionCaption(NapkinRingEvaluation result, NapkinRingSectionPlane plane)
    {
        NapkinRingModel m = result.Model;
        NapkinRingSolidPlan plan = m.Plan;
        NapkinRingChain c = m.Chain;
        List<string> lines = new();
        string area = NkrT("Design.NapkinRing.Section." + plane.Id);
        if (plane.Z is double z)
        {
            lines.Add(NkrF("Design.NapkinRing.Section.TitleZ", NkrMm(z), area));
            // A missing delta counts as 0, and the hole diameter is 2*(A+delta): A=10 with
            // delta=0.5 reads 21.
            double delta = plan.DeltaAt(z) ?? 0;
            lines.Add(c.Ellipse ?
                NkrF("Design.NapkinRing.Section.HoleEllipse", NkrMm3(2 * (c.A + delta)), NkrMm3(2 * (c.B + delta))) :
                NkrF("Design.NapkinRing.Section.HoleCircle", NkrMm3(2 * (c.A + delta))));
            // The outer box line is added only when the horizontal section has bounds.
            if (TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(NapkinRingSection.Horizontal(plan, z)) is { } sectionBounds)
                lines.Add(NkrF("Design.NapkinRing.Section.OuterBox",
                    NkrMm(sectionBounds.X1 - sectionBounds.X0), NkrMm(sectionBounds.Y1 - sectionBounds.Y0)));
            if (z < c.Tp && NapkinRingIntrusion(m) is { Count: > 0 })
                lines.Add(NkrT("Design.NapkinRing.Section.Intrusion"));
        }
        else if (plane.X is double sectionX)
        {
            // A cut within tolerance of x=0 passes through the axis, so the Bore wording replaces
            // the Chord wording.
            bool axis = Math.Abs(sectionX) < SplitCollarAxisRotationTolerance;
            lines.Add(NkrF("Design.NapkinRing.Section.TitleX", NkrMm(sectionX), area));
            // The mid chord is measured at half the length L. The entry chord is measured at z=0
            // and only when the chain is Round with a positive R.
            if (NapkinRingChordAt(plan, sectionX, c.L / 2) is { } mid)
                lines.Add(NkrF(axis ? "Design.NapkinRing.Section.BoreMid" : "Design.NapkinRing.Section.ChordMid", NkrMm3(mid)));
            if (c.Round && c.R > 0 && NapkinRingChordAt(plan, sectionX, 0) is { } entry)
                lines.Add(NkrF(axis ? "Design.NapkinRing.Section.BoreEntry" : "Design.NapkinRing.Section.ChordEntry", NkrMm3(entry)));
            if (!c.Plain)
            {
                lines.Add(NkrF("Design.NapkinRing.Section.PlaqueThick", NkrMm(c.Tp)));
                // Residual thickness is reported only when it falls short of Tp by more than the
                // tolerance.
                if (m.Dims.Residual is { } residual && residual < c.Tp - SplitCollarAxisRotationTolerance)
                    lines.Add(NkrF("Design.NapkinRing.Section.Residual", NkrMm(residual)));
                if (NapkinRingIntrusion(m) is { Count: > 0 })
                    lines.Add(NkrT("Design.NapkinRing.Section.Intrusion"));
            }
        }
        lines.Add(NkrT("Design.NapkinRing.Section.Foot"));
        return string.Join(NkrT("Design.NapkinRing.Arg.ReadingSeparator"), lines);
    }

    /// <summary>
    /// Offsetting the region outward and inward by width/2 and subtracting the two leaves a band of
    /// the given width centred on the boundary. An empty region gives no rings.
    /// </summary>
    private static IEnumerable<Vector2[]> NapkinRingOutlineBand(Paths64 region, double width)
    {
        if (region.Count == 0)
            return [];
        Paths64 band = CookieCutterPlanar.Difference(
            CookieCutterPlanar.Offset(region, width / 2), CookieCutterPlanar.Offset(region, -width / 2));
        return StencilRings(band);
    }

    /// <summary>
    /// Walks each ring edge by edge and emits quads for dashes 5*width long with gaps 3*width long.
    /// The remaining run length carries across corners, so the pattern continues around the ring.
    /// With width 0.2 (on 1.0, off 0.6), an edge 1.5 long gets a dash over 0..1.0 and a gap over
    /// 1.0..1.5, and the leftover 0.1 of gap carries into the next edge.
    /// </summary>
    private static IEnumerable<Vector2[]> NapkinRingDashedBand(Paths64 region, double width)
    {
        double half = width / 2;
        double on = width * 5, off = width * 3;
        foreach (IReadOnlyList<CookieCutterPoint> ring in CookieCutterPlanar.ToRings(region))
        {
            double remain = on;
            bool draw = true;
            for (int i = 0; i < ring.Count; ++i)
            {
                // The modulo pairs the last point with the first, closing the ring.
                CookieCutterPoint a = ring[i], b = ring[(i + 1) % ring.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Edges shorter than the tolerance are skipped, because their unit direction would
                // divide by nearly zero.
                if (length < SplitCollarAxisRotationTolerance)
                    continue;

                double ux = dx / length, uy = dy / length;
                // The unit normal is scaled to half the width, so each quad straddles the edge
                // line.
                double nx = -uy * half, ny = ux * half;

                double t = 0;
                while (t < length - SplitCollarAxisRotationTolerance)
                {
                    // Each step is clipped to the end of the edge, and any leftover run continues
                    // on the next edge.
                    double takeStep = Math.Min(remain, length - t);
                    if (draw)
                    {
                        double x0 = a.X + ux * t, y0 = a.Y + uy * t;
                        double x1 = x0 + ux * takeStep, y1 = y0 + uy * takeStep;
                        yield return
                        [
                            StcV(x0 + nx, y0 + ny),
                            StcV(x1 + nx, y1 + ny),
                            StcV(x1 - nx, y1 - ny),
                            StcV(x0 - nx, y0 - ny)
                        ];
                    }
                    t += takeStep;
                    remain -= takeStep;
                    // Once the current run is used up, drawing toggles and the run restarts at the
                    // on or off length.
                    if (remain <= SplitCollarAxisRotationTolerance)
                    {
                        draw = !draw;
                        remain = draw ? on : off;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The muted layer is always the disk, joined by the plaque root when there is a plaque and the
    /// chain is not plain. The returned layer is the outline band of the plaque core. In the "src"
    /// view the accent layer shows each item part's region; in other views it shows the fitted
    /// content, and the warning layer shows the dashed allowed area.
    /// </summary>
    internal static Geometry NapkinRingLayoutFigure(NapkinRingEvaluation result, string view,
        out Geometry? accent, out Geometry? muted, out Geometry? warning)
    {
        NapkinRingModel m = result.Model;
        List<Vector2[]> field = StencilRings(m.Disk).ToList();
        List<Vector2[]> copper = new();
        List<Vector2[]> content = new();
        List<Vector2[]> allowed = new();
        if (m.Plaque is { } p && !m.Chain.Plain)
        {
            // Band width is the larger plaque extent divided by 200, but never below
            // EmbossTool2DSeamMargin, and 0.2 when the plaque has no bounds. A 60 mm extent gives
            // 0.3 if the margin is smaller.
            double band = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(m.PlaqueRegion) is { } rb
                ? Math.Max(EmbossTool2DSeamMargin, Math.Max(rb.X1 - rb.X0, rb.Y1 - rb.Y0) / 200.0)
                : 0.2;
            field.AddRange(StencilRings(p.Root));
            copper.AddRange(NapkinRingOutlineBand(p.Core, band));

            if (view == "src")
            {
                foreach (NapkinRingPart part in m.Parts.Where(p => p.Kind == NapkinRingPartKind.Item))
                    content.AddRange(StencilRings(part.Region));
            }
            else
            {
                allowed.AddRange(NapkinRingDashedBand(m.Content.Allowed, band));
                content.AddRange(StencilRings(m.Content.Content));
            }
        }
        var all = new List<Vector2[]>();
        all.AddRange(field);
        all.AddRange(copper);
        all.AddRange(content);
        all.AddRange(allowed);
        var (x0, y0) = StcFrame(all);
        accent = FigureGeometry(content, x0, y0);
        muted = field.Count > 0 ? FigureGeometry(field, x0, y0) : null;
        warning = allowed.Count > 0 ? FigureGeometry(allowed, x0, y0) : null;
        return FigureGeometry(copper, x0, y0);
    }

    /// <summary>
    /// A plain chain gets a fixed caption. The "src" view counts item parts, and other views name
    /// the chosen layout with an optional height, which is an empty string when ActualHeight is
    /// missing.
    /// </summary>
    internal static string NapkinRingLayoutCaption(NapkinRingEvaluation result, string view)
    {
        NapkinRingModel m = result.Model;
        if (m.Chain.Plain)
            return NkrT("Design.NapkinRing.Layout.Plain");
        if (view == "src")
            return NkrF("Design.NapkinRing.Layout.CaptionSrc", m.Parts.Count(p => p.Kind == NapkinRingPartKind.Item));
        string height = m.Dims.ActualHeight is { } h ? NkrF("Design.NapkinRing.Layout.Height", NkrMm(h)) : "";
        return NkrF("Design.NapkinRing.Layout.CaptionLay", NapkinRingChoiceName("lay", result.Spec.Layout), height);
    }

    internal static IReadOnlyList<DeskPlateLine> NapkinRingItemSourceLines(NapkinRingEvaluation result)
    {
        List<DeskPlateLine> lines = new();
        NapkinRingModel? model = result.Model;
        if (model is null)
            return lines;
        // Index counts only Item parts, so key suffixes run 0,1,2 over items even when other part
        // kinds sit between them.
        foreach ((NapkinRingPart Part, int Index) in model.Parts.Where(p => p.Kind == NapkinRingPartKind.Item).Select((p, i) => (p, i)))
        {
            string detail;
            // Stroked items show their own finite width, or else the spec's default line width,
            // which is formatted as NaN when it is unset. Filled items show their fill rule
            // instead.
            if (Part.Item is not { IsFill: true })
                detail = Part.Item?.Width is { } w && double.IsFinite(w)
                    ? NkrF("Design.NapkinRing.Layout.ItemLine", NkrMm(w))
                    : NkrF("Design.NapkinRing.Layout.ItemLineDefault", NkrMm(result.Spec.Art.LineWidth ?? double.NaN));
            else
                detail = NkrF("Design.NapkinRing.Layout.ItemFill",
                    NkrT(Part.Item?.EvenOdd == true ? "Design.NapkinRing.Layout.RuleEvenOdd" : "Design.NapkinRing.Layout.RuleNonZero"));
            lines.Add(new DeskPlateLine(
                Part.Name,
                detail,
                "Design.NapkinRing.Layout.Item." + Index.ToString(CultureInfo.InvariantCulture)));
        }
        return lines;
    }

    /// <summary>
    /// The fingerprint is recomputed from the new parameters and all other unchanged inputs, so it
    /// matches the altered instance.
    /// </summary>
    private static CadPartSetTemplateInstance NapkinRingWithShow(CadPartSetTemplateInstance committed, IReadOnlyDictionary<string, TemplateParameterValue> changes)
    {
        var parameters = NapkinRingParameterResolver.Apply(committed.Parameters, changes);
        return committed with
        {
            Parameters = parameters,
            InputFingerprint = CadPartSetTemplateInstance.ComputeInputFingerprint(committed.TemplateId, parameters,
                committed.TextOutlines, committed.Patterns, committed.QrCodes,
                committed.Outputs.Select(o => (o.Role, o.ItemId)), committed.Origin, committed.LayoutPolicyVersion)
        };
    }

    /// <summary>
    /// Returns false when the editor or panel is no longer current or a recheck fails. Returns true
    /// when there is nothing to persist or the commit completes. Revision and input hash are
    /// captured before the await, because user edits may arrive while the candidate document is
    /// prepared.
    /// </summary>
    private async Task<bool> PersistNapkinRingShowAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (!ReferenceEquals(edit, _nkrEdit) || _nkrPanel is not { } vm)
            return false;
        // When output is not possible or nothing is committed, true is returned so callers go on
        // to close.
        if (!edit.CanOutput || edit.Committed is not { } committed)
            return true;
        Dictionary<string, TemplateParameterValue> values = NapkinRingValues();
        var changes = NapkinRingShowChanges(committed, values);
        if (changes.Count == 0)
            return true;
        long epoch = edit.Revision;
        string input = CadTemplateInstance.Hash(values);
        CadPartSetTemplateInstance next = NapkinRingWithShow(committed, changes);
        var owner = CadProjectOwner;
        try
        {
            (CadDocument baseDocument, CadDocument encodedDocument) = await PrepareNapkinRingCandidateAsync(next, CancellationToken.None);
            // Any change of owner, editor, panel, session document or committed instance abandons
            // the write silently.
            if (owner != CadProjectOwner || !ReferenceEquals(edit, _nkrEdit) || !ReferenceEquals(vm, _nkrPanel) ||
                !ReferenceEquals(baseDocument, _session.Document) || !ReferenceEquals(edit.Committed, committed))
                return false;
            // Input changes during the await instead report a status message, so the user knows
            // the show values were not saved.
            if (edit.Revision != epoch || NapkinRingPendingInput(edit) is not null ||
                NapkinRingOutputPending ||
                CadTemplateInstance.Hash(NapkinRingValues()) != input)
            {
                vm.SetLocalizedStatus(() => NkrT("Design.NapkinRing.Host.InputChangedDuringFinish"));
                return false;
            }
            _nkrCommitting = true;
            try
            {
                Guid operation = Guid.NewGuid();
                // Commit order is ticket, accept, session commit, then confirm, so the edit
                // session and the CAD session end up agreeing on next.
                var ticket = edit.BeginBuild(next.InputFingerprint).Item1;
                edit.TryAccept(ticket, next, true, new TemplateResultCapabilities(true, true));
                _session.CommitPartSet(next, encodedDocument, operation, () => true);
                edit.ConfirmCommitted(next);
                _nkrResult = next;
            }
            finally
            {
                _nkrObservedDocument = _session.Document;
                _nkrCommitting = false;
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            if (ReferenceEquals(vm, _nkrPanel))
                vm.SetFailureStatus(ex, false);
            return false;
        }
    }

    /// <summary>
    /// Picks the show keys that appear in values and differ by Equals from the committed
    /// parameters. A key missing from the committed set compares as null, so any supplied value
    /// counts as a change.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> NapkinRingShowChanges(CadPartSetTemplateInstance committed, IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        NapkinRingTemplateDefinition.ShowKeys
            .Where(k => values.TryGetValue(k, out TemplateParameterValue? v) && !Equals(committed.Parameters.GetValueOrDefault(k), v))
            .ToDictionary(k => k, k => values[k], StringComparer.Ordinal);

    private bool NapkinRingShowDiffers(TemplateEditSession<CadPartSetTemplateInstance> edit) =>
        edit.Committed is { } committed && _nkrPanel is not null && NapkinRingShowChanges(committed, NapkinRingValues()).Count > 0;

    /// <summary>
    /// When show values differ, persistence runs as a fire-and-forget task and closes the editor
    /// later; otherwise the editor closes at once.
    /// </summary>
    private void CloseNapkinRingKeepingShow(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (NapkinRingShowDiffers(edit))
            _ = PersistThenCloseNapkinRingAsync(edit);
        else
            CloseNapkinRing();
    }

    /// <summary>
    /// Closes only if persistence returned true and the same edit session is still active; a false
    /// result leaves the editor open.
    /// </summary>
    private async Task PersistThenCloseNapkinRingAsync(TemplateEditSession<CadPartSetTemplateInstance> edit)
    {
        if (await PersistNapkinRingShowAsync(edit) && ReferenceEquals(edit, _nkrEdit))
            CloseNapkinRing();
    }
}
