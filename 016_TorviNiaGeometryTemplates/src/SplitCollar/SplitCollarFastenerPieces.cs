/*
 * Bundles a bolt fastener group with its head, shank and nut blocks, and derives the side tag,
 * roles and own lug keys from the group's side.
 */
using System;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 一组 2.5D 螺栓紧固件：H/S/N 凸块。
/// </summary>
public sealed record SplitCollarFastenerPieces(
    SplitCollarFastenerGroup Group,
    SplitCollarConvexBlock Head,
    SplitCollarConvexBlock Shank,
    SplitCollarConvexBlock Nut)
{
    public int Side => Group.Side;
    /// <summary>
    /// Zero or negative sides get "NegX".
    /// </summary>
    public string Tag => Side > 0 ? "PosX" : "NegX";
    public string ScrewRole => Group.ScrewRole;
    public string NutRole => Group.NutRole;
    public string OwnUpperLug => SplitCollarRelations.LugUpKey(Side);
    public string OwnLowerLug => SplitCollarRelations.LugDownKey(Side);

    /// <summary>
    /// Names are matched exactly and case-sensitively; anything else throws.
    /// </summary>
    public SplitCollarConvexBlock Part(string part) => part switch
    {
        "head" => Head,
        "shank" => Shank,
        "nut" => Nut,
        _ => throw new ArgumentOutOfRangeException(nameof(part), part, "紧固件部件只能是 head、shank、nut。")
    };
}
