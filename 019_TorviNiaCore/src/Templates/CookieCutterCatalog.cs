namespace TorviNia.Core.Templates;

/// <summary>One schema migration step: where and how it ran, the rule and instance versions it moved between, and what became of each member.</summary>
public sealed record CookieCutterMigration(string At, string How, int? RuleFrom, int RuleTo, int InstanceFrom, int InstanceTo, IReadOnlyDictionary<string, (string From, string To, bool Renamed, int Rule, int Shown)> Members);

/// <summary>One straight SVG primitive. A polyline and a polygon both arrive as a flat <see cref="Points"/> list, with <see cref="Closed"/> and the element recorded so the reconstruction is honest about which it was.</summary>
public sealed record CookieCutterSvgLine(string Id, string Element, IReadOnlyList<CookieCutterPoint> Points, bool Closed, double Width);

/// <summary>One filled shape: a path, or a polygon. <see cref="Rings"/> keeps the subpaths separate rather than flattening them.</summary>
public sealed record CookieCutterSvgFill(string Id, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Rings, string Rule);

/// <summary>A host construct the sketch cannot carry, with the reason and a message for the user.</summary>
public sealed record CookieCutterSvgLoss(string Code, string Element, string Why, string Message);
