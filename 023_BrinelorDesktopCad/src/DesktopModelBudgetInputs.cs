/*
 * Turns text form fields into a model task budget and optional token prices. Integers must fall in
 * fixed inclusive ranges, blank decimals mean unknown, and both prices must be given or both left
 * blank. The budget's own Validate then checks it against the prices.
 */
using System.Globalization;
using TorviNia.AiClient.Native;

namespace Brinelor.Desktop.Cad;

public static class DesktopModelBudgetInputs
{
    public static (CadModelTaskBudget Budget, CadModelTokenPrices? Prices) Parse(
        string requests,
        string tokens,
        string currency,
        string inputPrice,
        string outputPrice,
        string costLimit)
    {
        // Requests must be 1–64 and tokens 128–1,000,000, inclusive.
        var requestCount = ParseInteger(requests, 1, 64);
        var tokenCount = ParseInteger(tokens, 128, 1000000);
        var inputValue = OptionalDecimal(inputPrice);
        var outputValue = OptionalDecimal(outputPrice);
        var maximumCost = OptionalDecimal(costLimit);
        if (inputValue.HasValue != outputValue.HasValue)
            throw new InvalidDataException("输入和输出单价须同时填写，或同时留空表示未知。");
        CadModelTokenPrices? prices = inputValue is { } input
            ? new(currency.Trim().ToUpperInvariant(), input, outputValue!.Value) : null;
        var budget = new CadModelTaskBudget(requestCount, tokenCount, maximumCost);
        budget.Validate(prices);
        return (budget, prices);
    }

    public static int ParseInteger(string text, int minimum, int maximum)
    {
        // NumberStyles.None allows digits only, so "+5" and "1,000" fail and "64" passes.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value < minimum || value > maximum)
            throw new InvalidDataException("模型配置整数超出允许范围。");
        return value;
    }

    private static decimal? OptionalDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Without AllowLeadingSign, "-1" fails. 1,000,000 itself is accepted.
        if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            || value > 1_000_000)
            throw new InvalidDataException("模型费用必须使用非负十进制数值。");
        return value;
    }
}
