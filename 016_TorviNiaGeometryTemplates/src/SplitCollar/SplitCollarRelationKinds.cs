/*
 * Converts relation kinds to and from their text tokens, using Forbid as the fallback in both
 * directions, and defines a piece record with prefix tests on its key.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>Relation-kind tokens.</summary>
public static class SplitCollarRelationKinds
{
    /// <summary>
    /// Any kind not listed, including Forbid, is written as "forbid", so every token written here
    /// parses back.
    /// </summary>
    public static string Token(SplitCollarRelationKind kind) => kind switch
    {
        SplitCollarRelationKind.Bear => "bear",
        SplitCollarRelationKind.Fit => "fit",
        SplitCollarRelationKind.Hole => "hole",
        SplitCollarRelationKind.Thread => "thread",
        SplitCollarRelationKind.Half => "half",
        _ => "forbid"
    };
    /// <summary>
    /// Unknown or null tokens set Forbid and return false; only the literal "forbid" returns true
    /// with Forbid.
    /// </summary>
    public static bool TryParse(string? token, out SplitCollarRelationKind kind) => (kind = token switch
    {
        "forbid" => SplitCollarRelationKind.Forbid, "bear" => SplitCollarRelationKind.Bear,
        "fit" => SplitCollarRelationKind.Fit, "hole" => SplitCollarRelationKind.Hole,
        "thread" => SplitCollarRelationKind.Thread, "half" => SplitCollarRelationKind.Half,
        _ => SplitCollarRelationKind.Forbid
    }) != SplitCollarRelationKind.Forbid || token == "forbid";
}

/// <summary>A half, ring or lug piece owning a convex block.</summary>
public sealed record SplitCollarMemberPiece(string Role, string Key, SplitCollarConvexBlock Block)
{
    /// <summary>
    /// The prefix tests are ordinal and case-sensitive, so "lugA" counts as a lug but "Lug" does
    /// not.
    /// </summary>
    public bool IsLug => Key.StartsWith("lug", StringComparison.Ordinal);
    public bool IsRing => Key.StartsWith("ring", StringComparison.Ordinal);
}
