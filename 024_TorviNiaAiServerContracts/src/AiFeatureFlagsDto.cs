/*
 * Immutable set of seven on/off switches, one per AI feature.
 */
namespace TorviNia.AiServer.Contracts;

public sealed record AiFeatureFlagsDto(bool Profile, bool Blocks, bool Delete, bool Review,
    bool Variants, bool Steps, bool Workplane);
