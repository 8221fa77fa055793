namespace TorviNia.Geometry.Templates;

/// <summary>One declarative parameter problem discovered before any asset/mesh generation.</summary>
public sealed record TemplateGenerationIssue(string Field, string Code, string Message, string? Correction = null);
