/*
 * Holds a resolved desk tray as an immutable record whose measured values are set through init
 * properties, while height, floor, envelope and validity values are computed from them on each
 * read. The derived envelope combines the Section height, the Outer bounds and EnvelopeY0, so
 * those inputs must agree for the results to be meaningful.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

// Resolved tray desk spec: measured axes plus derived envelope.
public sealed record DeskTrayModel
{
    public required string Shape { get; init; }
    public required string Basis { get; init; }
    public required string LayoutId { get; init; }
    public required DeskTraySection Section { get; init; }
    public DeskTrayOutline? Outline { get; init; }
    public double W { get; init; }
    public double D { get; init; }
    public double S { get; init; }
    public DeskTrayBounds Outer { get; init; }
    public DeskTrayBounds Opening { get; init; }
    public DeskTrayBounds Floor { get; init; }
    public DeskTrayBounds Bottom { get; init; }
    public CadVector2[] FloorRing { get; init; } = System.Array.Empty<CadVector2>();
    public IReadOnlyList<DeskTrayZone> Zones { get; init; } = System.Array.Empty<DeskTrayZone>();
    public IReadOnlyList<DeskTrayDivider> Dividers { get; init; } = System.Array.Empty<DeskTrayDivider>();
    public IReadOnlyList<DeskTrayJoint> Joints { get; init; } = System.Array.Empty<DeskTrayJoint>();
    public DeskTrayLayoutMetrics Metrics { get; init; } = new();
    public double Td { get; init; }
    public DeskTrayNotch? Notch { get; init; }
    public DeskTrayFrontArea? Front { get; init; }
    public double FrontRelief { get; init; }
    public bool FloorDecoration { get; init; }
    public double EngraveDepth { get; init; }

    public double H => Section.H;
    public double T => Section.T;
    /// <summary>
    /// Depth left above the floor, for example H 40 and T 4 give 36.
    /// </summary>
    public double NetDepth => Section.H - Section.T;
    /// <summary>
    /// Engraving thins the floor only when FloorDecoration is set, so T 4 with EngraveDepth 1
    /// leaves 3.
    /// </summary>
    public double ResidualFloor => FloorDecoration ? Section.T - EngraveDepth : Section.T;
    public double EnvelopeY0 { get; init; }
    public double EnvelopeX => Outer.Width;
    /// <summary>
    /// Measured from EnvelopeY0 rather than Outer.Y0, so any front part reaching below the outer
    /// box is included.
    /// </summary>
    public double EnvelopeY => Outer.Y1 - EnvelopeY0;
    public double EnvelopeZ => Section.H;
    /// <summary>
    /// Clamped at zero, so Outer.Y0 10 and EnvelopeY0 4 give 6, while an EnvelopeY0 above Outer.Y0
    /// gives 0.
    /// </summary>
    public double FrontProtrusion => System.Math.Max(0, Outer.Y0 - EnvelopeY0);

    public IReadOnlyList<DeskTrayNote> Notes { get; init; } = System.Array.Empty<DeskTrayNote>();
    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = System.Array.Empty<TemplateValidationIssue>();
    /// <summary>
    /// The default empty issue list counts as valid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Both an Outline and at least one floor ring point are required.
    /// </summary>
    public bool HasGeometry => Outline is not null && FloorRing.Length > 0;
}

// Orthogonal XY extents shared by the planform regions.
public readonly record struct DeskTrayBounds(double X0, double X1, double Y0, double Y1)
{
    /// <summary>
    /// Neither width nor depth checks the corner order, so swapped bounds give negative values.
    /// </summary>
    public double Width => X1 - X0;
    public double Depth => Y1 - Y0;
}

// Geometry reduction identified by a code, with its value.
public sealed record DeskTrayCollapse(string Code, double Value);
