namespace TorviNia.Core.Templates;

/// <summary>Note de diagnostic : champ, code, message ; <paramref name="Level"/> par défaut 'info'.</summary>
public sealed record ShimWedgeNote(string Field, string Code, string Message, string Level = "info", string Tab = "shape", string Group = "main");

/// <summary>Contexte d'un diagnostic (champs associés, générateur de fix, chemin, onglet, groupe).</summary>
public sealed record ShimWedgeIssueContext(IReadOnlyList<string>? Also = null, string? FixGen = null, string? PathKey = null, string Tab = "shape", string Group = "main");
