using System;
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
///     One reproducing output entry for a placed item: role, saved instance and its
///     version state, orientation, envelope, and the signature and check rule used.
/// </summary>
public sealed record BookmarkOutputEntry(
    string Role,
    Guid ItemId,
    int InstanceVersion,
    int MemberVersion,
    string Pose,
    double Rotation,
    IReadOnlyList<double> Envelope,
    string Signature,
    int CheckRule);
