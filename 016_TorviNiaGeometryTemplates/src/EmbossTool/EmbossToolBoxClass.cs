using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// A box contact and the reason text for it.
/// </summary>
public readonly record struct EmbossToolBoxHit(EmbossToolBoxContact Rel, string Why);

/// <summary>
/// A relation class and the reason text for it.
/// </summary>
public readonly record struct EmbossToolBoxClass(EmbossToolRelationClass Class, string Why);

/// <summary>
/// A tool hit: its relation class, the reason text and the parts involved.
/// </summary>
public sealed record EmbossToolToolHit(
    EmbossToolRelationClass Class,
    string Why,
    IReadOnlyList<string> Who);
