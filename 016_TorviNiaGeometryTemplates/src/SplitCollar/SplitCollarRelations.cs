using System.Collections.Generic;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Split collar pieces and their pairwise relations. The pieces are the ring
/// segments and lugs of the collar (one body, or two halves), one fastener per
/// side (head and shank as Y-cylinders, nut as a hexagonal Y-prism) and an
/// optional shaft. Every piece is a convex block, and each relevant pair is
/// evaluated with <see cref="SplitCollarConvex.Relate"/>.
///
/// <para>
/// Head and nut may rest on the seat of their own lug; every other pair is
/// expected not to penetrate.
/// </para>
/// </summary>
public static class SplitCollarRelations {
    /// <summary>
    /// Key of the upper ring segment (+Y).
    /// </summary>
    public const string RingUpKey = "ringUp";

    /// <summary>
    /// Key of the lower ring segment (−Y).
    /// </summary>
    public const string RingDownKey = "ringDn";

    /// <summary>
    /// Prefix of lug keys (<see cref="LugUpKey"/>, <see cref="LugDownKey"/>).
    /// </summary>
    public const string LugPrefix = "lug";

    /// <summary>
    /// Prefix of ring keys (<c>ringUp</c>/<c>ringDn</c>).
    /// </summary>
    public const string RingPrefix = "ring";

    /// <summary>
    /// Part code of the screw head (<see cref="SplitCollarRelationRow.Part"/>).
    /// </summary>
    public const string HeadPart = "head";

    /// <summary>Part code of the screw shank.</summary>
    public const string ShankPart = "shank";

    /// <summary>Part code of the nut.</summary>
    public const string NutPart = "nut";

    /// <summary>
    /// Group of the relations between the two fasteners
    /// (<see cref="SplitCollarRelationRow.Group"/>).
    /// </summary>
    public const string CrossGroup = "PosX/NegX";

    /// <summary>
    /// Group of the relations between lug bodies and the shaft.
    /// </summary>
    public const string BodyGroup = "body";

    /// <summary>
    /// Smallest spread (<c>mm</c>) between the lower and upper penetration bound
    /// that is shown as a range.
    /// </summary>
    public const double DistanceSpreadShown = 0.000001;

    /// <summary>
    /// Key of the upper lug on the given side (<paramref name="side"/> ≤ 0
    /// is −X, &gt; 0 is +X; <c>lugUpN</c>/<c>lugUpP</c>).
    /// </summary>
    public static string LugUpKey(int side) {
        return side <= 0 ? "lugUpN" : "lugUpP";
    }

    /// <summary>
    /// Key of the lower lug on the given side (<c>lugDnN</c>/<c>lugDnP</c>).
    /// </summary>
    public static string LugDownKey(
        int side
    ) {
        return side <= 0 ? "lugDnN" : "lugDnP";
    }

    /// <summary>
    /// Builds the convex pieces of the given chain: ring segments and lugs of
    /// the collar body (or of both halves), one fastener per side and the
    /// shaft when it is enabled.
    /// </summary>
    public static SplitCollarPieces Pieces(
        SplitCollarChain chain
    ) {
        System.ArgumentNullException.ThrowIfNull(chain);
        // W is the collar width along Z; ring segments, lugs and the Z-extruded blocks all span Z
        // from 0 to W.
        double W = chain.W;
        // Both ring segments are the disc of the outer radius cut at |Y| ≥ Q, so the band between
        // −Q and +Q belongs to the lugs, not to the rings.
        SplitCollarConvexBlock ringUp = SplitCollarConvex.DiscSegmentZ(
            0.0, 0.0, chain.OuterRadius, new CadVector2(0.0, 1.0), chain.Q, 0.0, W,
            "环体在 +Y 承压面外侧（圆盘∩Y≥q）");
        SplitCollarConvexBlock ringDn = SplitCollarConvex.DiscSegmentZ(
            0.0, 0.0, chain.OuterRadius, new CadVector2(0.0, -1.0), chain.Q, 0.0, W,
            "环体在 −Y 承压面外侧（圆盘∩Y≤−q）");
        // Capacity six covers the largest case, the two-half layout with two ring segments and
        // four lugs.
        List<SplitCollarMemberPiece> members = new(6);
        // A single body carries lugs only on +X; the two-half variant gets lugs on both sides,
        // each half owning the upper or lower lugs.
        if (!chain.IsS02) {
            members.Add(new SplitCollarMemberPiece(
                "collarBody", RingUpKey, ringUp));
            members.Add(new SplitCollarMemberPiece(
                "collarBody", RingDownKey, ringDn));
            members.Add(new SplitCollarMemberPiece(
                "collarBody", LugUpKey(1),
                Lug(chain, 1, 1)));
            members.Add(new SplitCollarMemberPiece(
                "collarBody", LugDownKey(1),
                Lug(chain, 1, -1)));
        }
        else {
            members.Add(new SplitCollarMemberPiece(
                "halfPosY", RingUpKey, ringUp));
            members.Add(new SplitCollarMemberPiece(
                "halfPosY", LugUpKey(1),
                Lug(chain, 1, 1)));
            members.Add(new SplitCollarMemberPiece(
                "halfPosY", LugUpKey(-1),
                Lug(chain, -1, 1)));
            members.Add(new SplitCollarMemberPiece(
                "halfNegY", RingDownKey, ringDn));
            members.Add(new SplitCollarMemberPiece(
                "halfNegY", LugDownKey(1),
                Lug(chain, 1, -1)));
            members.Add(new SplitCollarMemberPiece(
                "halfNegY", LugDownKey(-1),
                Lug(chain, -1, -1)));
        }

        List<SplitCollarFastenerPieces> fasteners = new(2);
        // One fastener group per entry of chain.Sides; only the first two take part in the cross
        // relations.
        foreach (int side in chain.Sides) {
            SplitCollarFastenerGroup group =
                SplitCollarHardwareLayout.Group(chain, side);
            string mark = SideMark(side);
            fasteners.Add(new SplitCollarFastenerPieces(
                group,
                SplitCollarConvex.CylinderY(
                    group.Head.X, group.Head.Z, group.Head.Radius,
                    group.Head.Y0, group.Head.Y1, mark + " 螺钉头"),
                SplitCollarConvex.CylinderY(
                    group.Shank.X, group.Shank.Z, group.Shank.Radius,
                    group.Shank.Y0, group.Shank.Y1, mark + " 螺杆"),
                SplitCollarConvex.PrismY(
                    group.Nut.X, group.Nut.Z, HexPolygon(group.Nut.CircumRadius),
                    group.Nut.Y0, group.Nut.Y1, mark + " 螺母")));
        }

        // A disabled shaft gives null, and every shaft relation is then left out rather than
        // reported as Off.
        SplitCollarConvexBlock? shaft = chain.Shaft.On
            ? SplitCollarConvex.CylinderZ(
                0.0, 0.0, chain.Shaft.Radius, chain.Shaft.Z0, chain.Shaft.Z1,
                SplitCollarTemplateDefinition.RoleName("shaft"))
            : null;
        return new SplitCollarPieces(chain, members, fasteners, shaft);
    }

    /// <summary>
    /// Builds the pieces of the given chain (<see cref="Pieces"/>) and
    /// evaluates their relations.
    /// </summary>
    public static IReadOnlyList<SplitCollarRelationRow> Evaluate(
        SplitCollarChain chain
    ) {
        return Evaluate(Pieces(chain));
    }

    /// <summary>
    /// Evaluates the relation list of the given pieces: for every fastener its
    /// head, shank and nut against every member (the shank is skipped for its
    /// own lugs), its parts against the shaft and its head against its nut;
    /// then the parts of the first two fasteners against each other; then
    /// every lug against the shaft. Without a shaft the shaft rows are left out.
    /// </summary>
    public static IReadOnlyList<SplitCollarRelationRow> Evaluate(
        SplitCollarPieces pieces
    ) {
        System.ArgumentNullException.ThrowIfNull(pieces);
        // Initial capacity only; the row count depends on the number of members, fasteners and
        // whether a shaft exists.
        List<SplitCollarRelationRow> rows = new(56);
        void Add(
            SplitCollarConvexBlock first, SplitCollarConvexBlock second,
            SplitCollarRelationKind kind, string group, string part,
            string member, string pieceKey) {
            rows.Add(new SplitCollarRelationRow(
                first.Name, second.Name, kind,
                SplitCollarConvex.Relate(first, second), group, part, member,
                pieceKey, FieldOf(member, part, pieceKey)));
        }

        foreach (SplitCollarFastenerPieces fastener in pieces.Fasteners) {
            foreach (SplitCollarMemberPiece member in pieces.Members) {
                // Ordinal comparison because member keys are fixed ASCII codes such as lugUpP.
                bool isOwnUpper = string.Equals(
                    member.Key, fastener.OwnUpperLug,
                    System.StringComparison.Ordinal);
                bool isOwnLower = string.Equals(
                    member.Key, fastener.OwnLowerLug,
                    System.StringComparison.Ordinal);
                // Head and nut may rest on the seat of their own lug; the shank
                // is only checked against members it does not pass through.
                Add(
                    fastener.Head, member.Block,
                    isOwnUpper
                        ? SplitCollarRelationKind.Bear
                        : SplitCollarRelationKind.Forbid,
                    fastener.Tag, HeadPart, member.Role, member.Key);
                // The shank passes through the holes of its own lugs, so a penetration there is
                // expected and would only add noise.
                if (!(isOwnUpper || isOwnLower)) {
                    Add(
                        fastener.Shank, member.Block, SplitCollarRelationKind.Forbid,
                        fastener.Tag, ShankPart, member.Role, member.Key);
                }

                // The nut seats on the lower lug, mirroring the head on the upper lug.
                Add(
                    fastener.Nut, member.Block,
                    isOwnLower
                        ? SplitCollarRelationKind.Bear
                        : SplitCollarRelationKind.Forbid,
                    fastener.Tag, NutPart, member.Role, member.Key);
            }

            SplitCollarConvexBlock? shaft = pieces.Shaft;
            if (shaft is not null) {
                foreach (string part in PartKeys) {
                    Add(
                        fastener.Part(part), shaft, SplitCollarRelationKind.Forbid,
                        fastener.Tag, part, "shaft", "shaft");
                }
            }

            // Head and nut of the same fastener must not penetrate each other.
            Add(
                fastener.Head, fastener.Nut, SplitCollarRelationKind.Forbid,
                fastener.Tag, HeadPart, NutPart + fastener.Tag, NutPart);
        }

        // With a single fastener there is no cross pair; beyond two, further fasteners are not
        // crossed.
        if (pieces.Fasteners.Count > 1) {
            SplitCollarFastenerPieces first = pieces.Fasteners[0];
            SplitCollarFastenerPieces second = pieces.Fasteners[1];
            foreach (string a in PartKeys) {
                foreach (string b in PartKeys) {
                    // Every part of the first fastener against every part of the second.
                    Add(
                        first.Part(a), second.Part(b), SplitCollarRelationKind.Forbid,
                        CrossGroup, a, b + second.Tag, b);
                }
            }
        }

        // No lug body may penetrate the shaft.
        SplitCollarConvexBlock? sharedShaft = pieces.Shaft;
        if (sharedShaft is not null) {
            foreach (SplitCollarMemberPiece piece in pieces.Members) {
                // Ring segments are skipped here; only lug blocks are checked against the shaft.
                if (!piece.IsLug) {
                    continue;
                }

                Add(
                    piece.Block, sharedShaft, SplitCollarRelationKind.Forbid,
                    BodyGroup, piece.Key,
                    "shaft",
                    "shaft");
            }
        }

        return rows;
    }

    /// <summary>
    /// Returns the parameter key that governs a relation row. Against the shaft:
    /// head → <c>fastener.headDiameter</c>, nut → <c>fastener.nutAcrossFlats</c>,
    /// a lug → <c>lug.rootInset</c>, otherwise <c>fastener.shankDiameter</c>.
    /// Against a ring piece (<see cref="RingPrefix"/>): <c>lug.seatHalfSpan</c>.
    /// Otherwise head → <c>fastener.headDiameter</c>, nut →
    /// <c>fastener.nutAcrossFlats</c>, else <c>fastener.radialOffset</c>.
    /// </summary>
    public static string FieldOf(
        string member,
        string part,
        string pieceKey
    ) {
        System.ArgumentNullException.ThrowIfNull(member);
        System.ArgumentNullException.ThrowIfNull(part);
        System.ArgumentNullException.ThrowIfNull(pieceKey);
        if (string.Equals(member, "shaft",
                System.StringComparison.Ordinal)) {
            // Order matters: the shaft check runs before the ring check, so a shaft row never
            // yields lug.seatHalfSpan.
            return part switch {
                HeadPart => "fastener.headDiameter",
                NutPart => "fastener.nutAcrossFlats",
                _ => part.StartsWith(LugPrefix, System.StringComparison.Ordinal)
                    ? "lug.rootInset"
                    : "fastener.shankDiameter"
            };
        }

        // Ring rows map to the seat half span regardless of whether the part is head, shank or
        // nut.
        if (pieceKey.StartsWith(RingPrefix, System.StringComparison.Ordinal)) {
            return "lug.seatHalfSpan";
        }

        return part switch {
            HeadPart => "fastener.headDiameter",
            NutPart => "fastener.nutAcrossFlats",
            _ => "fastener.radialOffset"
        };
    }

    /// <summary>
    /// Chinese word of a relation class for tables and the status bar, taken
    /// from a fixed dictionary.
    /// </summary>
    public static string ClassWord(SplitCollarRelationClass cls) {
        return cls switch {
            SplitCollarRelationClass.Sep => "分离",
            SplitCollarRelationClass.Near => "近距",
            SplitCollarRelationClass.Touch => "名义接触",
            SplitCollarRelationClass.Pen => "穿透",
            SplitCollarRelationClass.Off => "未启用",
            SplitCollarRelationClass.Thread => "名义结合区",
            SplitCollarRelationClass.ThreadPart => "名义部分结合",
            _ => "未解析"
        };
    }

    /// <summary>
    /// Chinese word of a relation row. Bearing rows
    /// (<see cref="SplitCollarRelationRow.Bearing"/>) distinguish allowed seat
    /// contact, penetration and a seat that does not touch; a touch on any
    /// other row is marked as non-bearing; the rest uses <see cref="ClassWord"/>.
    /// </summary>
    public static string Word(SplitCollarRelationRow row) {
        System.ArgumentNullException.ThrowIfNull(row);
        // Bearing rows read Sep and Near as a seat that fails to touch, showing the lower distance
        // bound.
        if (row.Bearing) {
            return row.Class switch {
                SplitCollarRelationClass.Touch => "承压接触（允许区域）",
                SplitCollarRelationClass.Pen => "穿透（承压面以外的材料）",
                SplitCollarRelationClass.Sep or SplitCollarRelationClass.Near =>
                    "未贴合（" + SplitCollarConvex.Fmt(row.Lo, 4) + "）",
                _ => "未解析"
            };
        }

        // A touch outside a seat is reported separately so it is not mistaken for allowed bearing
        // contact.
        if (row.Class == SplitCollarRelationClass.Touch) {
            return "名义接触（非承压面）";
        }

        return ClassWord(row.Class);
    }

    /// <summary>
    /// Distance text of a relation row: an interval for unresolved rows, the
    /// penetration depth (with its range when the bounds differ) for
    /// penetrating rows, a lower bound when the upper one is infinite, and the
    /// distance otherwise.
    /// </summary>
    public static string Distance(SplitCollarRelationRow row) {
        System.ArgumentNullException.ThrowIfNull(row);
        switch (row.Class) {
            case SplitCollarRelationClass.Unres:
                return "区间 [" + SplitCollarConvex.Fmt(row.Lo, 4) + ", "
                       + SplitCollarConvex.Fmt(row.Hi, 4) + "]";
            case SplitCollarRelationClass.Pen:
                // Depth is -Hi; -Lo is shown as the upper end when the spread
                // exceeds DistanceSpreadShown.
                return "深度 " + SplitCollarConvex.Fmt(-row.Hi, 4)
                       + (System.Math.Abs(row.Lo - row.Hi) >
                          DistanceSpreadShown
                              ? "…" + SplitCollarConvex.Fmt(-row.Lo, 4)
                              : string.Empty) + " mm（最小分离平移量的下界…上界）";
        }

        // An unbounded upper value means only a lower bound was established, shown with three
        // decimals.
        if (double.IsPositiveInfinity(row.Hi)) {
            return "≥" + SplitCollarConvex.Fmt(row.Lo, 3) + " mm";
        }

        return SplitCollarConvex.Fmt(row.Lo, 4) + " mm";
    }

    /// <summary>
    /// Section polygon of the nut prism: the unit hexagon
    /// (<see cref="HexUnit"/>) scaled by <paramref name="circumRadius"/>,
    /// counterclockwise.
    /// </summary>
    public static IReadOnlyList<CadVector2> HexPolygon(
        double circumRadius
    ) {
        // Each vertex is scaled by the circumradius, so across-flats equals circumRadius·√3; e.g.
        // 10 gives about 17.32.
        return [
            .. System.Linq.Enumerable.Select(
                HexUnit,
                (CadVector2 u) => new CadVector2(circumRadius * u.X, circumRadius * u.Y))
        ];
    }

    /// <summary>
    /// Side mark "−X"/"+X" of a side.
    /// </summary>
    public static string SideMark(int side) {
        return side <= 0 ? "−X" : "+X";
    }

    private static SplitCollarConvexBlock Lug(
        SplitCollarChain c,
        int sx,
        int sy
    ) {
        // Mirroring for −X swaps and negates the bounds, so xLo stays below xHi on both sides.
        double xLo = sx > 0 ? c.X0 : -c.X1;
        double xHi = sx > 0 ? c.X1 : -c.X0;
        // A lug spans Y from the half gap to Q on its side, leaving the split gap of 2·HalfGap
        // empty between upper and lower lugs.
        double yLo = sy > 0 ? c.HalfGap : -c.Q;
        double yHi = sy > 0 ? c.Q : -c.HalfGap;
        return SplitCollarConvex.Box(
            xLo, xHi, yLo, yHi, 0.0, c.W, SideMark(sx) + (sy > 0 ? " +Y" : " −Y") + " 耳（含孔的凸包）"
        );
    }

    /// <summary>
    /// Unit regular hexagon, counterclockwise from (1, 0).
    /// </summary>
    public static IReadOnlyList<CadVector2> HexUnit {
        get;
    } = [
        new(1.0, 0.0), new(0.5000000000000001, 0.8660254037844386),
        new(-0.4999999999999998, 0.8660254037844387), new(-1.0, 1.2246467991473532E-16),
        new(-0.5000000000000004, -0.8660254037844385), new(0.5000000000000001, -0.8660254037844386)
    ];

    /// <summary>
    /// Part codes of a fastener (<see cref="SplitCollarRelationRow.Part"/>):
    /// head, shank, nut.
    /// </summary>
    public static IReadOnlyList<string> PartKeys {
        get;
    } = [
        HeadPart, ShankPart, NutPart
    ];
}
