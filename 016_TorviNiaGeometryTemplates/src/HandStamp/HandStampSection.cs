using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>A cutting plane of a solved model, stated in the same positive
/// model space its layers are in.</summary>
/// <param name="Id">The plane's identifier (<c>"xMid"</c>, <c>"yMid"</c>,
/// <c>"face"</c>, or a caller-chosen cut).</param>
/// <param name="Axis"><c>'x'</c> or <c>'y'</c>.</param>
/// <param name="C">The plane's model coordinate.</param>
/// <param name="Face">True for the geometry-anchored outer-face plane.</param>
public sealed record HandStampSectionPlane(string Id, char Axis, double C, bool Face)
{
    /// <summary>The same plane expressed in the evaluation's native signed
    /// coordinates — the frame its layers are in — where the X plane sits at
    /// <c>-C</c> because positive X runs toward the paper.</summary>
    public double SourceC => Axis == 'x' ? -C : C;
}

/// <summary>What a cutting plane actually met: the section coordinate it cut
/// along and the model-up height it spanned, with the layer that was there.</summary>
/// <param name="U0">First bound along the cut's horizontal axis, positive
/// model frame.</param>
/// <param name="U1">Second bound along the same axis.</param>
/// <param name="Z0">Lower model-up bound.</param>
/// <param name="Z1">Upper model-up bound.</param>
/// <param name="Kind">The met layer's construction kind.</param>
/// <param name="Step">The met layer's step, distinguishing stacked raise
/// layers at one height.</param>
/// <param name="Tone">Where the met layer stands, for fill choice.</param>
public sealed record HandStampSectionCell(
    double U0, double U1, double Z0, double Z1,
    HandStampLayerKind Kind, int Step, HandStampSectionTone Tone)
{
    /// <summary>Which model member this cell belongs to — <c>"body"</c>, or
    /// <c>"handle"</c> for a cell cut from the handle. The renderer lays
    /// members one above the other without knowing handle from body, so a
    /// caller wants to say which is which.</summary>
    public string Role { get; init; } = "body";
}

/// <summary>The plane behind the Emboss Image and the print cleanliness
/// check, and the plane a bottom view is cut at. Three planes and nothing
/// else.</summary>
public static class HandStampSection
{
    /// <summary>The section planes a caller may name.</summary>
    public static IReadOnlyList<string> PlaneIds { get; } = ["xMid", "yMid", "face"];

    /// <summary>A named plane of the result.</summary>
    /// <exception cref="InvalidOperationException">The result has no layers.
    /// </exception>
    public static HandStampSectionPlane Plane(HandStampEvaluation result, string id)
    {
        ArgumentNullException.ThrowIfNull(result);
        var model = result.Model;
        // Needs both layers and integer bounds; a model with layers but no BoundsQ still throws,
        // since there is no centre to place a plane at.
        if (model is not { HasLayers: true, BoundsQ: { } b })
            throw new InvalidOperationException(
                "A HandStampModel has no layers, so no Material-102 section plane exists.");

        // The handle's centre wins over the model bounds, so with a handle both mid planes pass
        // through the handle rather than the whole footprint.
        var handle = model.Handle;
        // X is negated into the positive model frame, matching SourceC, which negates it back to
        // the signed frame the layers use.
        var c = handle is null
            ? new CookieCutterPoint(-b.Center.X, b.Center.Y)
            : new CookieCutterPoint(-handle.Center.X, handle.Center.Y);

        // "face" shares yMid's coordinate and differs only by its Face flag; any id other than
        // "yMid" or "face", including an unknown one, falls back to xMid rather than failing.
        return id is "yMid" or "face"
            ? new HandStampSectionPlane(id, 'y', c.Y, id == "face")
            : new HandStampSectionPlane("xMid", 'x', c.X, false);
    }

    /// <summary>A plane of the model at an arbitrary coordinate — the
    /// positioner section's frame, where a caller has column positions rather
    /// than named planes.</summary>
    public static HandStampSectionPlane At(char axis, double c) =>
        axis is 'x' or 'y'
            ? new HandStampSectionPlane(axis.ToString(), axis, c, false)
            : throw new ArgumentOutOfRangeException(nameof(axis));

    /// <summary>The cells a plane meets, in layer order. Each cell is the
    /// horizontal extent of one layer's cross-section at that plane, as two
    /// coordinates on the cut's own axis
    /// (<c>CookieCutterSection.LineCut</c>).</summary>
    /// <param name="layers">Layers to cut — the whole model's, or one
    /// member's.</param>
    /// <param name="plane">The cut.</param>
    /// <param name="role">The member these layers belong to, stamped on each
    /// cell.</param>
    public static IReadOnlyList<HandStampSectionCell> Cells(
        IReadOnlyList<HandStampLayer> layers, HandStampSectionPlane plane, string role = "body")
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(plane);

        var cells = new List<HandStampSectionCell>();
        // Cells keep layer order, and within a layer the order LineCut returns; a layer the plane
        // misses adds nothing, and a layer cut into several spans adds one cell per span.
        foreach (var layer in layers)
            foreach (var (u0, u1) in CookieCutterSection.LineCut(layer.Region, plane.Axis, plane.C))
                cells.Add(new HandStampSectionCell(u0, u1, layer.Z0, layer.Z1, layer.Kind, layer.Step, ToneOf(layer.Kind))
                {
                    Role = role
                });
        return cells;
    }

    /// <summary>The cells of a whole result — the body and the handle together
    /// when there is a handle, each member's cells tagged so the two render
    /// against their own floors rather than as one column
    /// (REQ-03, REQ-28).</summary>
    public static IReadOnlyList<HandStampSectionCell> Cells(
        HandStampEvaluation result, HandStampSectionPlane plane)
    {
        ArgumentNullException.ThrowIfNull(result);
        var model = result.Model;
        // A missing or layerless model yields an empty list here, whereas Plane throws in the same
        // case.
        if (model is not { HasLayers: true })
            return [];

        // With fewer than two members every cell keeps the default "body" role, even if the one
        // member is keyed otherwise.
        if (model.MemberLayers.Count < 2)
            return Cells(model.Layers, plane);

        var cells = new List<HandStampSectionCell>();
        // Each member's key becomes its cells' Role, so members are grouped one after another in
        // MemberLayers order rather than interleaved by height.
        cells.AddRange(model.MemberLayers.SelectMany(p => Cells(p.Value, plane, p.Key)));
        return cells;
    }

    /// <summary>Where a layer of a given construction kind stands — drives the
    /// fill a PDF or image renderer gives it.</summary>
    /// <param name="kind">The layer's construction kind.</param>
    public static HandStampSectionTone ToneOf(HandStampLayerKind kind) =>
        kind switch
        {
            HandStampLayerKind.WorkFace => HandStampSectionTone.WorkFace,
            HandStampLayerKind.Base or HandStampLayerKind.BaseHole
                or HandStampLayerKind.BaseHoleChamfer => HandStampSectionTone.Base,
            HandStampLayerKind.FixtureRaise => HandStampSectionTone.Fixture,
            _ => HandStampSectionTone.Handle
        };

    /// <summary>The impression's Material I geometry: the clean continuous
    /// top view.</summary>
    public static Paths64 Imprint(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A null model or null top gives an empty path set rather than throwing.
        var top = result.Model?.Top;
        return top?.Region ?? [];
    }

    /// <summary>The raised mark's Material I geometry.</summary>
    public static Paths64 WorkView(HandStampEvaluation result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var work = result.Model?.LayersOf(HandStampLayerKind.WorkFace);
        // Only the first WorkFace layer is returned; any further WorkFace layers are not included,
        // and none gives an empty path set.
        return work is { Count: > 0 } ? work[0].Region : [];
    }
}
