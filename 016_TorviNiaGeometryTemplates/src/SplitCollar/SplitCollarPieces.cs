/*
 * Holds a split collar's solid pieces as geometry only, with lookups by member role, plus a record
 * for one relation between two convex blocks that reads its class, bounds and method text from
 * Relation.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;
using System.Linq;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>实心件集合：构件、紧固件与轴。只承载几何。</summary>
public sealed record SplitCollarPieces(
    SplitCollarChain Chain,
    IReadOnlyList<SplitCollarMemberPiece> Members,
    IReadOnlyList<SplitCollarFastenerPieces> Fasteners,
    SplitCollarConvexBlock Shaft)
{
    /// <summary>
    /// Roles appear in first-seen order; ordinal comparison keeps roles that differ only in case
    /// distinct.
    /// </summary>
    public IReadOnlyList<string> Roles => [.. Members.Select(m => m.Role).Distinct(StringComparer.Ordinal)];
    /// <summary>
    /// Returns a new list, empty if no member has that role.
    /// </summary>
    public IReadOnlyList<SplitCollarMemberPiece> Of(string role) =>
        [.. Members.Where(m => string.Equals(m.Role, role, StringComparison.Ordinal))];
}

/// <summary>两个凸块之间的一行关系记录。</summary>
public sealed record SplitCollarRelationRow(
    string A,
    string B,
    SplitCollarRelationKind Kind,
    SplitCollarConvexRelation Relation,
    string Group,
    string Part,
    string Member,
    string PieceKey,
    string Field)
{
    public SplitCollarRelationClass Class => Relation.Class;
    public double Lo => Relation.Lo;
    public double Hi => Relation.Hi;
    public string MethodText => Relation.MethodText;
    public bool Bearing => Kind == SplitCollarRelationKind.Bear;
    /// <summary>
    /// True only for a separation found by the box lower-bound method.
    /// </summary>
    public bool BoxOnly => Relation.Method == SplitCollarConvexMethod.BoxLowerBound && Relation.Class == SplitCollarRelationClass.Sep;
    public string Pair => A + " ↔ " + B;
}
