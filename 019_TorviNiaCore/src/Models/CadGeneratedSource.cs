using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Models;

/// <summary>
/// The editable source an object was generated from: a hand sketch or a system text.
/// </summary>
public sealed record CadGeneratedSource
{
    public CadGeneratedSourceKind Kind { get; init; }
    public int SourceVersion { get; init; } = 1;
    public CadScribbleDocument? Scribble { get; init; }
    public CadSystemTextSource? SystemText { get; init; }
}

/// <summary>
/// Text set in an installed font: the outlined lines and the layout values the solid is built from.
/// </summary>
public sealed record CadSystemTextSource(
    string Text,
    TemplateFontIdentity Font,
    double TextHeight,
    double Tracking,
    double LineSpacing,
    double Thickness,
    string Alignment,
    TemplateTextOutline[] Lines)
{
    public string[] LineTexts => [.. Lines.Select(line => line.Text)];

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Text) || Text.Length > 4096 || Font is null || Lines is null || Lines.Length == 0 || Lines.Any(line => line is null || line.Clusters is null)
            || !double.IsFinite(TextHeight) || TextHeight <= 0 || !double.IsFinite(Tracking) || !double.IsFinite(LineSpacing) || LineSpacing <= 0
            || !double.IsFinite(Thickness) || Thickness <= 0 || Alignment is not ("left" or "center" or "right")
            || Lines.SelectMany(line => line.Clusters).SelectMany(cluster => cluster.Contours).SelectMany(contour => contour).Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
            throw new InvalidDataException("系统字体文字生成源无效。");
    }
}

/// <summary>
/// A hand sketch on a bounded canvas; its elements are strokes or shapes in canvas units.
/// </summary>
public sealed record CadScribbleDocument
{
    public int Version { get; init; } = 1;
    public double Width { get; init; }
    public double Height { get; init; }
    public CadScribbleMode Mode { get; init; }
    public CadScribbleElement[] Elements { get; init; } = [];
}

/// <summary>
/// Summary of the source an object was baked from, stamped with the program and node that baked it.
/// </summary>
public sealed record CadBakedSource
{
    public Guid? ProgramId { get; init; }
    /// <summary>The node the program was baked through; null when the whole program was baked.</summary>
    public string? ThroughNodeId { get; init; }

    public void Validate()
    {
        if (ProgramId == Guid.Empty || ThroughNodeId is { } node && (string.IsNullOrWhiteSpace(node) || node.Length > 128))
            throw new InvalidDataException("烘焙来源摘要无效。");
    }
}
