/*
 * Holds legacy CAD source code with its runtime and bounded numeric parameters, checks it, and
 * derives an execution payload and hashes from it. Validate guards Execution, and through it
 * ExecutionHash, as well as ContractHash. CodeHash hashes the raw code without validating.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.AiServer.Contracts;
public sealed record CadLegacyParameter(string Id, string Label, string Unit, double Value, double Minimum, double Maximum);
public sealed record CadLegacySource(string Code, string Runtime, IReadOnlyList<CadLegacyParameter> Parameters)
{
    public void Validate()
    {
        // Rejects blank code or code over 131,072 UTF-8 bytes, any runtime but the listed one, and
        // fewer than 1 or more than 32 parameters. It also rejects a bad id, label or unit, a
        // non-finite number, a value outside its range, or a duplicate id.
        if (string.IsNullOrWhiteSpace(Code) || Encoding.UTF8.GetByteCount(Code) > 131_072 || Runtime != "cadquery-2.8.0-occt-7.9.3.1.1" || Parameters is null || Parameters.Count is < 1 or > 32 || Parameters.Any(p => p is null || !Regex.IsMatch(p.Id ?? "", "^[a-z][a-z0-9_]{0,47}$") || string.IsNullOrWhiteSpace(p.Label) || p.Label.Length > 80 || p.Unit is not ("mm" or "deg" or "count") || !double.IsFinite(p.Value) || !double.IsFinite(p.Minimum) || !double.IsFinite(p.Maximum) || p.Minimum > p.Maximum || p.Value < p.Minimum || p.Value > p.Maximum) || Parameters.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != Parameters.Count)
            throw new InvalidDataException("LEGACY_SOURCE_INVALID");
    }
    /// <summary>
    /// The payload includes the code and maps each parameter id to its current value.
    /// </summary>
    public JsonElement Execution() { Validate(); return JsonSerializer.SerializeToElement(new { code = Code, runtime = Runtime, parameters = Parameters.ToDictionary(p => p.Id, p => p.Value, StringComparer.Ordinal) }); }
    public string ExecutionHash() => CadOperationsCanonicalJson.Hash(Execution());
    public string CodeHash() => CadCanonicalJson.ResourceHash(Encoding.UTF8.GetBytes(Code));
    /// <summary>
    /// Covers the runtime and the parameter metadata sorted by id, but not the code or current
    /// values. Sources that differ only in those share this hash.
    /// </summary>
    public string ContractHash()
    {
        Validate();
        return CadOperationsCanonicalJson.Hash(JsonSerializer.SerializeToElement(new { runtime = Runtime, parameters = Parameters.OrderBy(p => p.Id, StringComparer.Ordinal).Select(p => new { id = p.Id, label = p.Label, unit = p.Unit, minimum = p.Minimum, maximum = p.Maximum }) }));
    }
}
