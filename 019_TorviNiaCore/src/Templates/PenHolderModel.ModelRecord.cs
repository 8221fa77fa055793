/*
 * Stores a pen holder's computed layout and answers how high its top surface stands at a floor
 * point (x, y). BandHeight finds a row's height at x: first from a "div" divider centred within
 * half of Td, then from the cell spanning x, otherwise from the first or last cell. TopAt picks
 * the row from Structure and from y relative to Metrics.CrossCenter. TopWithNotchAt then lowers
 * that height under the notch near the Outer.Y0 wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record PenHolderModel
{
    public required string Structure { get; init; }
    public required string Shape { get; init; }
    public required string Basis { get; init; }
    public DeskTrayOutline? Outline { get; init; }
    public double W { get; init; }
    public double D { get; init; }
    public double S { get; init; }
    public double R { get; init; }
    public double Tw { get; init; }
    public double Tf { get; init; }
    public double Td { get; init; }
    public DeskTrayBounds Outer { get; init; }
    public DeskTrayBounds Cavity { get; init; }
    public CadVector2[] CavityRing { get; init; } = Array.Empty<CadVector2>();
    public IReadOnlyList<PenHolderCell> Cells { get; init; } = Array.Empty<PenHolderCell>();
    public IReadOnlyList<PenHolderDivider> Dividers { get; init; } = Array.Empty<PenHolderDivider>();
    public PenHolderMetrics Metrics { get; init; } = new();
    public PenHolderNotch? Notch { get; init; }
    public PenHolderRim? Rim { get; init; }
    public double H { get; init; }
    /// <summary>
    /// Without a rim, TotalHeight equals H.
    /// </summary>
    public double TotalHeight => H + (Rim?.K ?? 0.0);
    public IReadOnlyList<PenHolderLabelArea> Labels { get; init; } = Array.Empty<PenHolderLabelArea>();
    public IReadOnlyDictionary<string, double> Reliefs { get; init; } = new Dictionary<string, double>();
    public PenHolderRibLayout? Ribs { get; init; }
    public PenHolderEnvelope? Envelope { get; init; }
    public IReadOnlyList<PenHolderNote> Notes { get; init; } = Array.Empty<PenHolderNote>();
    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = Array.Empty<TemplateValidationIssue>();
    public IReadOnlyList<PenHolderIssueContext> Contexts { get; init; } = Array.Empty<PenHolderIssueContext>();
    public bool IsValid => Issues.Count == 0;
    public bool HasGeometry => Outline is not null && Cells.Count > 0;

    public double BandHeight(char row, double x)
    {
        double half = Td / 2;
        // The 1E-9 tolerance lets a point lying exactly on a divider edge or a cell edge still
        // match.
        var divider = Dividers.FirstOrDefault(d => d.Kind == "div" && d.Row == row && Math.Abs(x - d.Center) <= half + 1E-9);
        if (divider is not null) return divider.Height;
        var cells = Cells.Where(c => c.Row == row).ToArray();
        if (cells.Length == 0) return 0;
        var cell = cells.FirstOrDefault(c => x >= c.X0 - 1E-9 && x <= c.X1 + 1E-9);
        if (cell is not null) return cell.Height;
        // An x outside every cell takes the height of the first or last cell in list order,
        // depending only on whether x lies before cells[0].X0.
        return x < cells[0].X0 ? cells[0].Height : cells[^1].Height;
    }

    /// <summary>
    /// On the cross band the taller neighbour wins; the upper row is 'T' for S04 and 'A' otherwise.
    /// </summary>
    public double CrossHeight(double x) => Math.Max(BandHeight(Structure == "S04" ? 'T' : 'A', x), BandHeight('B', x));

    public double TopAt(double x, double y)
    {
        // S01 has one height, taken from the first cell, and reports 0 when there are no cells.
        if (Structure == "S01") return Cells.Count == 0 ? 0 : Cells[0].Height;
        if (Structure == "S02") return BandHeight('A', x);
        double cross = Metrics.CrossCenter;
        if (Math.Abs(y - cross) <= Td / 2 + 1E-9) return CrossHeight(x);
        return y >= cross ? BandHeight('B', x) : BandHeight(Structure == "S04" ? 'T' : 'A', x);
    }

    public double NotchBottomAt(double x)
    {
        if (Notch is null) return double.PositiveInfinity;
        double dx = Math.Abs(x - Notch.Offset);
        // Outside the notch width this returns positive infinity, so Math.Min in TopWithNotchAt
        // leaves the top unchanged.
        if (dx >= Notch.Width / 2) return double.PositiveInfinity;
        double straight = Notch.Width / 2 - Notch.Radius;
        if (dx <= straight) return Notch.Bottom;
        double adjusted = dx - straight;
        // Past the flat part, a quarter circle rises toward the edges. With Width 20, Radius 4 and
        // Bottom 10, straight is 6. At dx 8, adjusted is 2, giving 10 + 4 − √12 ≈ 10.54. Math.Max
        // guards the root against rounding below zero.
        return Notch.Bottom + Notch.Radius - Math.Sqrt(Math.Max(0, Notch.Radius * Notch.Radius - adjusted * adjusted));
    }

    public double TopWithNotchAt(double x, double y)
    {
        double top = TopAt(x, y);
        // The notch only cuts in front of the cross band.
        if (Notch is null || y >= Metrics.CrossCenter - Td / 2) return top;
        // It also only cuts within the wall thickness plus 0.05 of Outer.Y0.
        if (y >= Outer.Y0 + Tw + 0.05) return top;
        return Math.Min(top, NotchBottomAt(x));
    }
}
