/*
 * Immutable record tying a target hull object to its coverage, top segments and text.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

public sealed record PlantClipLoopEnv(string Kind, PlantClipHullObject Target, PlantClipCoverage Coverage,
    IReadOnlyList<PlantClipSegment> Top, bool Mixed, string Text);
