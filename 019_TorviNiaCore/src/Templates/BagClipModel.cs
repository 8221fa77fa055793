using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// One pose of a clip part: its id, overhang, the parts it holds and the
/// alternative slot positions.
/// </summary>
public sealed record BagClipPose(string Id, double Overhang, IReadOnlyList<string> Parts, IReadOnlyList<(string slot, double cx)> Alternatives);

/// <summary>
/// The separate status dimensions of a clip, each reported on its own;
/// <see cref="Real"/> defaults to "unverified".
/// </summary>
public sealed record BagClipStatus(string Structure, string Fit, string Bag, IReadOnlyList<string> BagWhy, string Cover, string Path, IReadOnlyList<string> PathWhy, string Hold, string Material, string Real = "unverified");

/// <summary>
/// A state together with the dimensions that changed in it.
/// </summary>
public sealed record BagClipEvidence(string State, IReadOnlyList<string> Changed);

/// <summary>
/// One conflict, tagged by kind, optionally naming the parts involved and a key.
/// </summary>
public sealed record BagClipConflict(string Tag, BagClipPart? A = null, BagClipPart? B = null, string? Key = null);
