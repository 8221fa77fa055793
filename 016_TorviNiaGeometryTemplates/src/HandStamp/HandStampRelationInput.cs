/*
 * Immutable record grouping the layers, the face height, the Clipper2 contact paths, a Negative
 * flag and the paper, obstacle and process inputs into one value.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HandStamp;
public sealed record HandStampRelationInput(
    IReadOnlyList<HandStampLayer> Layers, double FaceHeight, Paths64 Contact, bool Negative,
    HandStampPaperInput Paper, HandStampObstacleInput Obstacle, HandStampProcessInput Process);
