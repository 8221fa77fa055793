/*
 * Immutable records carrying per-model structure and parameter quotas as allowance, reserved and
 * charged counts, plus an account tier.
 */
namespace TorviNia.AiServer.Contracts;

using System;

public sealed record CadUnifiedModelQuota(
    Guid ModelId,
    int StructureAllowance,
    int StructureReserved,
    int StructureCharged,
    int ParameterAllowance,
    int ParameterReserved,
    int ParameterCharged,
    bool IsUnlimited);

public sealed record CadUnifiedAccountTier(string Tier, bool IsUnlimited);
