/*
 * Reads and rewrites a bounded JSON audit trail of shim/wedge migration records, stored as text
 * under the "id.log" parameter. MigrationLog parses the array all-or-nothing: a missing or empty
 * entry gives an empty list with Ok true, while any bad element gives an empty list with Ok false.
 * AppendMigration reads through MigrationLog, so an unreadable log is dropped and replaced by the
 * new record alone. It then writes the records back with the same short property keys that
 * MigrationLog expects.
 */
using TorviNia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TorviNia.Core.Templates;

// Shim-wedge migration log and insertion path.
public static partial class ShimWedgeParameterResolver
{
    // `id.log` — the stored shim/wedge migration records, oldest first. This method never mutates
    // parameters: ok=false means id.log JSON was present but malformed.
    public static (IReadOnlyList<ShimWedgeMigration> Records, bool Ok) MigrationLog(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A missing key and a non-text value both fall through to the empty string, so they count
        // as an absent log rather than a malformed one.
        var text = values.TryGetValue("id.log", out var value) && value is TemplateTextValue { Value: var v } ? v : "";
        if (text.Length == 0)
        {
            return ((IReadOnlyList<ShimWedgeMigration>)Array.Empty<ShimWedgeMigration>(), true);
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            // Valid JSON whose root is an object or a scalar is reported as malformed here instead
            // of throwing.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return ((IReadOnlyList<ShimWedgeMigration>)Array.Empty<ShimWedgeMigration>(), false);
            }
            var records = new List<ShimWedgeMigration>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    return ((IReadOnlyList<ShimWedgeMigration>)Array.Empty<ShimWedgeMigration>(), false);
                }
                // Every field except r0 is required with its exact JSON kind, and numbers must fit
                // Int32, so 1.5 or 3e10 rejects the record; extra properties are ignored.
                if (item.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.String
                    && item.TryGetProperty("how", out var how) && how.ValueKind == JsonValueKind.String
                    && item.TryGetProperty("r1", out var r1) && r1.ValueKind == JsonValueKind.Number && r1.TryGetInt32(out var r1i)
                    && item.TryGetProperty("g0", out var g0) && g0.ValueKind == JsonValueKind.String
                    && item.TryGetProperty("g1", out var g1) && g1.ValueKind == JsonValueKind.String
                    && item.TryGetProperty("same", out var same) && (same.ValueKind == JsonValueKind.True || same.ValueKind == JsonValueKind.False)
                    && item.TryGetProperty("v0", out var v0) && v0.ValueKind == JsonValueKind.Number && v0.TryGetInt32(out var v0i)
                    && item.TryGetProperty("v1", out var v1) && v1.ValueKind == JsonValueKind.Number && v1.TryGetInt32(out var v1i)
                    && item.TryGetProperty("b0", out var b0) && b0.ValueKind == JsonValueKind.Number && b0.TryGetInt32(out var b0i)
                    && item.TryGetProperty("b1", out var b1) && b1.ValueKind == JsonValueKind.Number && b1.TryGetInt32(out var b1i))
                {
                    // r0 is nullable (no-prior-rule changes serialize r0:null).
                    int? r0v = item.TryGetProperty("r0", out var r0) && r0.ValueKind == JsonValueKind.Number && r0.TryGetInt32(out var r0i) ? r0i : (int?)null;
                    // The null-forgiving GetString calls hold because each of those properties was
                    // checked to be a JSON string above.
                    records.Add(new ShimWedgeMigration(
                        at.GetString()!, how.GetString()!, r0v, r1i, g0.GetString()!, g1.GetString()!,
                        same.GetBoolean(), v0i, v1i, b0i, b1i));
                    continue;
                }
                // A single bad record invalidates the whole log instead of being skipped.
                return ((IReadOnlyList<ShimWedgeMigration>)Array.Empty<ShimWedgeMigration>(), false);
            }
            return (records, true);
        }
        catch (JsonException)
        {
            // Invalid syntax from JsonDocument.Parse ends up with the same result as a wrong
            // shape.
            return ((IReadOnlyList<ShimWedgeMigration>)Array.Empty<ShimWedgeMigration>(), false);
        }
    }

    // JSON dump of the last-8 audit records (oldest first, unindented), dropping the oldest while
    // the dump exceeds the 4000-char `id.log` budget. Writes nothing itself — the caller stores the
    // returned string back into `id.log`.
    public static string AppendMigration(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeMigration record)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(record);
        // Example: 8 stored records plus the new one make 9, and TakeLast keeps records 2 to 9
        // with the new one last.
        var records = MigrationLog(values).Records.Append(record).TakeLast(8).ToList();
        while (true)
        {
            using var stream = new MemoryStream();
            // The inner using block disposes the writer, which flushes it, before stream.ToArray
            // reads the bytes; without it the dump could be empty or partial.
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartArray();
                foreach (var m in records)
                {
                    writer.WriteStartObject();
                    writer.WriteString("at", m.At);
                    writer.WriteString("how", m.How);
                    if (m.RuleFrom.HasValue)
                    {
                        writer.WriteNumber("r0", m.RuleFrom.Value);
                    }
                    else
                    {
                        // An explicit null keeps r0 present, and the reader maps null back to a
                        // null RuleFrom.
                        writer.WriteNull("r0");
                    }
                    writer.WriteNumber("r1", m.RuleTo);
                    writer.WriteString("g0", m.GeometryFrom);
                    writer.WriteString("g1", m.GeometryTo);
                    writer.WriteBoolean("same", m.SameSignature);
                    writer.WriteNumber("v0", m.InstanceFrom);
                    writer.WriteNumber("v1", m.InstanceTo);
                    writer.WriteNumber("b0", m.BodyFrom);
                    writer.WriteNumber("b1", m.BodyTo);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            var dump = Encoding.UTF8.GetString(stream.ToArray());
            // The limit counts UTF-16 chars of the string. The Count check stops the loop at one
            // record, so a single oversized record is still returned rather than an empty array.
            if (dump.Length <= 4000 || records.Count <= 1)
            {
                return dump;
            }
            // Index 0 is the oldest record, so trimming keeps the newest ones; the next pass
            // serializes again from scratch.
            records.RemoveAt(0);
        }
    }
}
