namespace TorviNia.Core.Templates;

/// <summary>Where a bridge is anchored: the island key, the target it joins, and the frame recorded with it.</summary>
public sealed record StencilAnchor(string Island, string To, StencilFrame? Frame);
