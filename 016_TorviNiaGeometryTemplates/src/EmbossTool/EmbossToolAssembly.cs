/*
 * Builds the fit table of an emboss tool from a spec and a chain, and lays the hardware parts out
 * along the chain. Evaluate always creates the two axial end rows first, each shifted by the
 * effective axial offset and widened by its play. It then returns early for unused or unknown
 * hardware, and otherwise adds the four radial rows, the two washer seats and the three head
 * holes. Every fit row goes through one adjustment step that may override its class from the axis
 * flag or the end face kind. WorstOf reduces the classes of all rows, end rows included, to one
 * worst class by rank.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Assembles the fit table of an emboss tool. It always holds the two axial end rows. When hardware is used and known, it
/// also holds the radial rows, the washer seats and the holes the head has to pass. Hardware that is used but unknown
/// comes back in the unknown state with its reason.
/// </summary>
public static class EmbossToolAssembly
{
    /// <summary>Evaluates the fit rows. Hardware that is used but whose facts are unknown gives the unknown state. The end radius defaults to the chain's minimum radius.</summary>
    public static EmbossToolAssemblyResult Evaluate(EmbossToolSpec spec, EmbossToolChain chain, double? endRadius = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(chain);
        double ds;
        double ed;
        var hardware = spec.Hardware;
        var ax = hardware.AxEffective;
        var ea = hardware.EaEffective;
        // With no endRadius given, the chain's Rmin is the outer radius of the end face, while the
        // inner radius is half the bore Db.
        var radius = endRadius.GetValueOrDefault(chain.Rmin);
        var faceArea = EmbossToolSeat.FaceArea(chain, chain.Db / 2d, radius);
        string axial = EmbossToolParameterResolver.Phrase("fit.axial");
        string radial = EmbossToolParameterResolver.Phrase("fit.radial");
        // The gap l spans the interval [l - ea, l + ea]; with Ga = 1, ax = 0.2 and ea = 0.1, the
        // row endR gets l = 0.8 and [0.7, 0.9], and endL gets l = 1.2 and [1.1, 1.3].
        EmbossToolFitRow End(string id, string name, double l) => Raw(
            new EmbossToolFitRow(id, name, EmbossToolFitKind.End, l - ea, l + ea,
                EmbossToolRelationClasses.FromInterval(l - ea, l + ea), "hw.ax", axial)
            {
                Face = faceArea,
                Gap = l,
            });
        // A bad axis takes priority and forces Pen with its reason, whatever the face kind. Only a
        // face of kind Face leaves the computed class untouched.
        EmbossToolFitRow Raw(EmbossToolFitRow row) => hardware.AxisBad
            ? row with { Class = EmbossToolRelationClass.Pen, Why = EmbossToolParameterResolver.Phrase("ax.bad") }
            : (faceArea.Kind == EmbossToolFaceKind.Face ? row : TransitionalPupil(row, faceArea.Kind));
        // The computed class is kept in Raw before any override. A row already in Sep keeps its
        // class and gets no Coplanar or Note, while any other class is forced to Sep and tagged
        // with the face kind and an edge or clear note.
        EmbossToolFitRow TransitionalPupil(EmbossToolFitRow row, EmbossToolFaceKind kind)
        {
            var raw = row with { Raw = row.Class };
            if (raw.Class == EmbossToolRelationClass.Sep) return raw;
            return raw with
            {
                Class = EmbossToolRelationClass.Sep,
                Coplanar = kind,
                Note = EmbossToolParameterResolver.Phrase(kind == EmbossToolFaceKind.Edge ? "axFace.edge" : "axFace.clear"),
            };
        }
        EmbossToolFitRow Rad(string id, string name, double n, string field)
        {
            // The radial play sits centred on half the diameter difference. With n = 10, Ds = 8
            // and Ed = 0.4, the centre is 1 and the interval is [0.8, 1.2]. The method reads ed,
            // so it may only be called after ed is set below.
            double centre = (n - hardware.Ds) / 2d;
            return new EmbossToolFitRow(id, name, EmbossToolFitKind.Radial, centre - ed / 2d, centre + ed / 2d,
                EmbossToolRelationClasses.FromInterval(centre - ed / 2d, centre + ed / 2d), field, radial)
            { Margin = centre };
        }
        EmbossToolHeadHole Hole(string id, string name, string hole, double x0, double x1, double p)
        {
            // The clearance around the head is a single value, so the interval is degenerate; with
            // p = 12 and Dh = 10 it is [1, 1].
            double around = (p - hardware.Dh) / 2d;
            return new EmbossToolHeadHole(id, name, hole, x0, x1, p, around,
                EmbossToolRelationClasses.FromInterval(around, around));
        }
        var rows = new List<EmbossToolFitRow>
        {
            End("endR", EmbossToolRelationText.T("rel.end.R"), chain.Ga - ax),
            End("endL", EmbossToolRelationText.T("rel.end.L"), chain.Ga + ax),
        };
        var result = new EmbossToolAssemblyResult
        {
            Rows = rows,
            Use = hardware.Use,
            Known = false,
            State = EmbossToolAssemblyState.Off,
            Ax = ax,
            Ea = ea,
            AxFree = 2d * chain.Ga,
            Face = faceArea,
        };
        // Unused hardware keeps state Off with only the two end rows, and the fields for chain,
        // seats, holes and worst class stay unset.
        if (!hardware.Use) return result;
        // When hardware.UnknownReason is null, the reason falls back to the generic phrase key.
        if (!hardware.Known) return new EmbossToolAssemblyResult
        {
            Rows = rows,
            Use = true,
            Known = false,
            State = EmbossToolAssemblyState.Unknown,
            Why = EmbossToolParameterResolver.Phrase(hardware.UnknownReason ?? "hw.why.unk"),
            Ax = ax,
            Ea = ea,
            AxFree = 2d * chain.Ga,
            Face = faceArea,
        };
        // These must be assigned before the first Rad call, because Rad reads ed through its
        // closure.
        ds = hardware.Ds;
        ed = hardware.Ed;

        rows.Add(Rad("bore", EmbossToolRelationText.T("rel.bore"), chain.Db, "r.db"));
        rows.Add(Rad("forkL", EmbossToolRelationText.T("rel.forkL"), chain.Df, "y.df"));
        rows.Add(Rad("forkR", EmbossToolRelationText.T("rel.forkR"), chain.Df, "y.df"));
        rows.Add(Rad("wash", EmbossToolRelationText.T("rel.wash"), hardware.Wi, "hw.wi"));

        var parts = EmbossToolMechanics.HwChain(hardware, chain);
        var face = EmbossToolSeat.FaceArea(chain, hardware.Wi / 2d, hardware.Wd / 2d);
        // The same washer face object goes to both sides. The right seat lists the washer bounds
        // as Hi then Lo, the reverse of the left seat.
        var seat = new EmbossToolAssemblySeats(
            face, face,
            EmbossToolSeat.Of(chain, EmbossToolFastener.Round(hardware.Dh), ds, hardware.Wi, hardware.Wd,
                new EmbossToolSeatPlaces(parts.Head.Hi, parts.WL.Lo, parts.WL.Hi, parts.ArmL)),
            EmbossToolSeat.Of(chain, EmbossToolFastener.Hexagon(hardware.Nf), ds, hardware.Wi, hardware.Wd,
                new EmbossToolSeatPlaces(parts.Nut.Lo, parts.WR.Hi, parts.WR.Lo, parts.ArmR)));

        return new EmbossToolAssemblyResult
        {
            Rows = rows,
            Use = true,
            Known = true,
            State = EmbossToolAssemblyState.Known,
            Ax = ax,
            Ea = ea,
            AxFree = 2d * chain.Ga,
            Face = faceArea,
            Chain = parts,
            Smooth = parts.Xs - (chain.B / 2d + Math.Abs(ax)),
            Seat = seat,
            HeadFirst = hardware.HeadFirst,
            HeadHoles = new[]
            {
                Hole("hR", EmbossToolRelationText.T("rel.hR"), EmbossToolParameterResolver.Phrase("hole.right"),
                    chain.G / 2d, chain.S / 2d, chain.Df),
                Hole("hB", EmbossToolRelationText.T("rel.hB"), EmbossToolParameterResolver.Phrase("hole.bore"),
                    -chain.B / 2d + ax, chain.B / 2d + ax, chain.Db),
                Hole("hL", EmbossToolRelationText.T("rel.hL"), EmbossToolParameterResolver.Phrase("hole.left"),
                    -chain.S / 2d, -chain.G / 2d, chain.Df),
            },
            Worst = WorstOf(rows.Select(static r => r.Class)),
        };
    }

    /// <summary>The hardware parts laid out along the chain: the shaft, the head, both washers and the nut.</summary>
    public static IReadOnlyList<EmbossToolHwPart> Parts(EmbossToolHardwareSpec hardware, EmbossToolHwChain c)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(c);
        var part = hardware;
        return new[]
        {
            new EmbossToolHwPart("shaft", EmbossToolRelationText.T("rel.part.shaft"), c.Xh, c.Xe, part.Ds / 2d, 0, null, true),
            new EmbossToolHwPart("head", EmbossToolRelationText.T("rel.part.head"), c.Head.Lo, c.Head.Hi, part.Dh / 2d, 0, null, true),
            new EmbossToolHwPart("wL", EmbossToolRelationText.T("rel.part.wL"), c.WL.Lo, c.WL.Hi, part.Wd / 2d, part.Wi / 2d, null, false),
            new EmbossToolHwPart("wR", EmbossToolRelationText.T("rel.part.wR"), c.WR.Lo, c.WR.Hi, part.Wd / 2d, part.Wi / 2d, null, false),
            new EmbossToolHwPart("nut", EmbossToolRelationText.T("rel.part.nut"), c.Nut.Lo, c.Nut.Hi, 0, part.Ds / 2d, part.Nf, false),
        };
    }

    /// <summary>The worst relation class among the rows, compared by rank. The result is green when the list is empty.</summary>
    public static EmbossToolRelationClass WorstOf(IEnumerable<EmbossToolRelationClass> list)
    {
        var worst = EmbossToolRelationClass.Sep;
        // A class replaces the current worst only when its rank is strictly higher, so on ties the
        // earlier class stays; an empty list leaves the starting Sep.
        foreach (var c in list)
            if (EmbossToolRelationClasses.Rank(c) > EmbossToolRelationClasses.Rank(worst)) worst = c;
        return worst;
    }
}
