/*
 * Immutable transform with position, rotation in degrees, size, and an optional mirror scale that
 * is null by default.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record AiTransformDto(
    AiVector3Dto Position,
    AiVector3Dto RotationDegrees,
    AiVector3Dto Size,
    AiVector3Dto? MirrorScale = null);
