// Left out of the build (011_remove.txt): SplitCollarSectionCaption, moved unchanged from CadEditorViewModel.SplitCollarPhraseText.cs: called by
// no code (no view or caption builder names it); it needs SplitCollarSectionViews and SplitCollarRelationClass.Tangent/Pass,
// SplitCollarRelationKind.BodyHole, which no part has. SplitCollarSectionPlaneOf beside it was written for the
// caption alone and moved with it.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using NumericsVector3 = System.Numerics.Vector3;
using TorviNia.Geometry;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using TorviNia.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The section plane a view name stands for: "lug", "axis" (through the hole axis), else the body.
    internal static SplitCollarSectionPlane SplitCollarSectionPlaneOf(string plane) => plane switch
    {
        "lug" => SplitCollarSectionPlane.Lug,
        "axis" => SplitCollarSectionPlane.HoleAxis,
        _ => SplitCollarSectionPlane.Body,
    };

    /// <summary>
    /// Caption of a section view through the body, the axis or the lug: the plane and its
    /// loop count, what the cut crosses, the hole, bore and gap readings taken from the built
    /// part, and a closing note.
    /// </summary>
    internal static string SplitCollarSectionCaption(SplitCollarEvaluation model, string plane)
    {
        // Chain holds the design values (HoleDiameter, TEnd, TZ, Shaft) that the readings are set
        // against; Readback holds what was measured on the built part, and every use below allows
        // it to be null.
        var chain = model.Chain;
        var sep = SclT("Design.SplitCollar.View.ReadingSep");
        var lines = new List<string>();
        var loops = SplitCollarSectionViews(model, plane);
        // The loop count is summed over all section views, so a plane cut by several slices
        // reports their total.
        var count = loops.Sum(v => v.Slice.Loops.Count);
        var members = string.Join(SclT("Design.SplitCollar.View.ListSep"), model.Members.Select(SplitCollarRoleName));
        var read = model.Readback;
        // The lug plane has its own caption and returns early; the body and axis planes share the
        // rest of the method.
        if (plane == "lug")
        {
            // With no section views, the plane position falls back to SectionPlane computed from
            // the chain at half the hole diameter, the hole radius.
            var lugY = loops.Count > 0 ? loops[0].Value : SplitCollarReadback.SectionPlane(chain, SplitCollarSectionPlane.Lug, chain.HoleDiameter / 2).Value;
            lines.Add(SclF("Design.SplitCollar.Section.Title.lug", SplitCollarGeometryText.Fmt(lugY, 4), count));
            lines.Add(SclT("Design.SplitCollar.Section.LugNote"));
            // Only the first hole of the first member is read; a missing readback, member or hole
            // gives null, and the Found == true test then counts it as not found.
            var hole = read?.Members.FirstOrDefault()?.Holes.FirstOrDefault();
            if (hole?.Found == true)
            {
                lines.Add(SclF("Design.SplitCollar.Section.Hole", SplitCollarGeometryText.Fmt(hole.Cx, 6), SplitCollarGeometryText.Fmt(hole.Cz, 6), SplitCollarGeometryText.Fmt(hole.Pass, 6), hole.Sides));
                // ZLow and ZHigh may come in either order, so the smaller of the two is the edge
                // that is checked.
                var holeLow = Math.Min(hole.ZLow, hole.ZHigh);
                // The hole counts as thin when either the end wall or the lower edge is below 1.2
                // by more than 1e-9; End 1.19 is thin, End exactly 1.2 is not.
                var thin = hole.End < 1.2 - 1e-9 || holeLow < 1.2 - 1e-9;
                // Both keys take the same six arguments: measured end against TEnd, lower edge
                // against TZ, the ring gap, and the 1.2 threshold itself.
                lines.Add(SclF(thin ? "Design.SplitCollar.Section.HoleEdgeThin" : "Design.SplitCollar.Section.HoleEdge", SplitCollarGeometryText.Fmt(hole.End, 4), SplitCollarGeometryText.Fmt(chain.TEnd, 4), SplitCollarGeometryText.Fmt(holeLow, 4), SplitCollarGeometryText.Fmt(chain.TZ, 4), SplitCollarGeometryText.Fmt(hole.RingGap, 4), SplitCollarGeometryText.Fmt(1.2, 2)));
            }
            else
            {
                // No loops at all means the cut missed the part; loops with no hole found give the
                // missing-hole wording.
                lines.Add(SclT(count == 0 ? "Design.SplitCollar.Section.LugEmpty" : "Design.SplitCollar.Section.HoleMissing"));
            }
            lines.Add(SclT("Design.SplitCollar.Section.Foot"));
            return string.Join(sep, lines);
        }
        // Any plane name other than "lug" or "axis" resolves to the body plane through
        // SplitCollarSectionPlaneOf.
        var planeY = loops.Count > 0 ? loops[0].Value : SplitCollarReadback.SectionPlane(chain, SplitCollarSectionPlaneOf(plane), chain.HoleDiameter / 2).Value;
        lines.Add(SclF(plane == "body" ? "Design.SplitCollar.Section.Title.body" : "Design.SplitCollar.Section.Title.axis", SplitCollarGeometryText.Fmt(planeY, 4), count));
        // The shaft counts only when it is on, its radius is finite and positive, and planeY lies
        // in Z0..Z1 widened by SplitCollarAxisRotationTolerance on each side; with Z0 = 0 and Z1 =
        // 10, a plane at 10 plus the tolerance still counts.
        var onShaft = chain.Shaft.On
            && double.IsFinite(chain.Shaft.Radius) && chain.Shaft.Radius > 0
            && planeY >= chain.Shaft.Z0 - SplitCollarAxisRotationTolerance && planeY <= chain.Shaft.Z1 + SplitCollarAxisRotationTolerance;
        // Fastener wording needs both the axis plane and a model with fasteners; onShaft then
        // picks between two keys, so there are four wordings, each listing the member role names.
        var cut = plane == "axis" && model.Fasteners is not null
            ? SclF(onShaft ? "Design.SplitCollar.Section.CutFastShaft" : "Design.SplitCollar.Section.CutFast", members)
            : SclF(onShaft ? "Design.SplitCollar.Section.CutShaft" : "Design.SplitCollar.Section.Cut", members);
        lines.Add(cut);
        var bore = read?.Bore;
        if (bore is not null)
        {
            // The bore offset is its distance from the axis in the plane, sqrt(Cx² + Cy²): Cx =
            // 0.3 and Cy = 0.4 give 0.5. The diameter is twice the radius.
            lines.Add(SclF("Design.SplitCollar.Section.Bore", SplitCollarGeometryText.Fmt(Math.Sqrt(bore.Cx * bore.Cx + bore.Cy * bore.Cy), 9), SplitCollarGeometryText.Fmt(bore.Radius * 2, 6), SplitCollarGeometryText.Fmt(bore.Pass, 6)));
        }
        if (read is not null)
        {
            var ring = SplitCollarGeometryText.Fmt(read.GapRing.Width, 6);
            // With IsS02 and a negative-side ring reading, both gap widths are shown; otherwise
            // only the ring width, and a null Bridge or Cover false picks the open wording.
            lines.Add(chain.IsS02 && read.GapRingNeg is { } side
                ? SclF("Design.SplitCollar.Section.GapS02", ring, SplitCollarGeometryText.Fmt(side.Width, 6))
                : SclF(read.Bridge is { Cover: true } ? "Design.SplitCollar.Section.GapBridge" : "Design.SplitCollar.Section.GapBridgeOpen", ring));
        }
        if (plane == "axis")
        {
            // The or-pattern applies to r.Class, so Kind must be BodyHole and Class any of the
            // three; at most three rows are kept, in Relations order.
            foreach (var row in model.Relations.Where(r => r.Kind == SplitCollarRelationKind.BodyHole && r.Class is SplitCollarRelationClass.Tangent or SplitCollarRelationClass.Sep or SplitCollarRelationClass.Pass).Take(3))
            {
                lines.Add(SclF("Design.SplitCollar.Section.Relation", SplitCollarArgumentText(row.Pair), SplitCollarArgumentText(SplitCollarRelations.Word(row)), SplitCollarArgumentText(SplitCollarRelations.Distance(row))));
            }
        }
        // Both the lug path and this path end with the same footer line.
        lines.Add(SclT("Design.SplitCollar.Section.Foot"));
        return string.Join(sep, lines);
    }
}
