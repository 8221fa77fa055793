namespace TorviNia.AiClient.Native;

/// <summary>
/// Represents an actual and a reserved model cost in one currency.
/// </summary>
public sealed record CadModelCostEstimate(
	string Currency,
	decimal? EstimatedCost,
	decimal ReservedCost);
