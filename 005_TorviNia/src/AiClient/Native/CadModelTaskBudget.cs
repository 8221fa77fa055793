namespace TorviNia.AiClient.Native;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

/// <summary>
/// Represents a complete advisory pre-flight budget for one remote-model task.
/// </summary>
public sealed record CadModelTaskBudget(
	int MaximumRequests = 16,
	long MaximumTokens = 100000,
	decimal? MaximumEstimatedCost = null)
{
	/// <summary>
	/// Validates budget values and required currency pricing.
	/// </summary>
	/// <param name="prices">The optional model token prices.</param>
	public void Validate(CadModelTokenPrices? prices) {
		// Prices are checked first, so a bad currency or price fails even when no cost limit is
		// set.
		prices?.Validate();
		if (MaximumRequests is < 1 or > 64 || MaximumTokens is < 128 or > 1000000 ||
			MaximumEstimatedCost is <= 0 or > 1000000)
			throw new InvalidDataException("本机任务预算无效；费用上限必须同时配置单价。");
		// A cost limit needs prices to convert tokens into money; a budget without one may omit
		// prices.
		if (MaximumEstimatedCost is not null && prices is null)
			throw new InvalidDataException("本机任务预算无效；费用上限必须同时配置单价。");
	}
}
