using System.Diagnostics.CodeAnalysis;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>A glyph cluster stored in neutral design units with no native font or drawing handle.</summary>
public sealed record TemplateGlyphCluster(uint Cluster, CadVector2[][] Contours);
