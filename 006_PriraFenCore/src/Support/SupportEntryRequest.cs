/*
 * Turns a query dictionary into a support entry request. When EntryMode is "Direct", every other
 * field is left empty; otherwise session id, serial and error are read from their own keys.
 */
namespace PriraFen.Core.Support;

public sealed record SupportEntryRequest(bool Direct, string SessionId, string Serial, string Error)
{
    public static SupportEntryRequest Parse(IDictionary<string, object?> query)
    {
        // A missing key and a null value both read as an empty string; any other value goes
        // through ToString.
        static string Read(
            IDictionary<string, object?> values,
            string key) =>
            values.TryGetValue(key, out var value) ? value?.ToString() ?? string.Empty : string.Empty;

        // String equality here is ordinal and case-sensitive, so "direct" is treated as not
        // direct.
        var direct = Read(query, "EntryMode") == "Direct";
        return direct
            ? new SupportEntryRequest(true, string.Empty, string.Empty, string.Empty)
            : new SupportEntryRequest(
                false,
                Read(query, "SupportSessionId"),
                Read(query, "Serial"),
                Read(query, "Error"));
    }
}
