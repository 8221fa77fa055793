/*
 * Immutable record holding three strings and an optional trailing argument list.
 */
namespace TorviNia.Geometry.Templates.PatternCoaster;

/// <summary>
/// Record equality compares Args by array reference, not contents.
/// </summary>
public sealed record PatternCoasterShapeNote(
    string Level,
    string Proto,
    string Phrase,
    params object[] Args);
