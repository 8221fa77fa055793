namespace TorviNia.AiClient.Native;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

/// <summary>
/// Represents an explicit configured model price per million tokens.
/// </summary>
public sealed record CadModelTokenPrices(
	string Currency,
	decimal InputPerMillion,
	decimal OutputPerMillion)
{
	/// <summary>
	/// Validates a three-letter currency and finite per-million prices.
	/// </summary>
	public void Validate() {
		if (Currency is not { Length: 3 } || Currency.Any(character => character is < 'A' or > 'Z') ||
			InputPerMillion is < 0 or > 1000000 || OutputPerMillion is < 0 or > 1000000)
			throw new InvalidDataException("模型费用单价或货币单位无效。");
	}

	/// <summary>
	/// Converts an exact usage snapshot and currently reserved forecast to public budget values.
	/// </summary>
	/// <param name="usage">The current server-provided usage.</param>
	/// <returns>Actual and reserved cost values.</returns>
	public CadModelCostEstimate Estimate(CadNativeAgentUsage usage) {
		// Validates again here so an estimate never uses an unchecked currency or price.
		Validate();
		if (usage.KnownInputTokens < 0 || usage.KnownOutputTokens < 0 ||
			usage.BudgetedTokens < 0 || usage.UnknownUsageResponses < 0)
			throw new InvalidDataException("模型累计用量无效。");
		var actual = ((decimal)usage.KnownInputTokens * InputPerMillion +
			(decimal)usage.KnownOutputTokens * OutputPerMillion) / 1000000m;
		// Tokens budgeted but not yet reported are reserved; usage above the budget clamps this to
		// zero.
		var reservedTokens = Math.Max(0m, (decimal)usage.BudgetedTokens - usage.KnownInputTokens - usage.KnownOutputTokens);
		// Reserved tokens are priced at the higher rate, e.g. 1000 tokens at 2 and 8 per million
		// add 0.008.
		var reserved = actual + reservedTokens * Math.Max(InputPerMillion, OutputPerMillion) / 1000000m;
		// The exact cost is given only when nothing is reserved and every response reported its
		// usage.
		return new(Currency, reservedTokens == 0 && usage.UnknownUsageResponses == 0 ? actual : null, reserved);
	}
}
