/*
 * Defines immutable records for versions, change sets and devices, and a rule number that defaults
 * to 1 but can be overridden per async flow.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Templates;

public sealed record BushingRecordVersion(
    int Version,
    string State,
    string Format,
    string Condition,
    string Signature,
    string Link,
    IReadOnlyDictionary<string, string> Content,
    string EndedBy,
    string EndedAt,
    string StateAtEnd,
    string WhyAtEnd);

public static class BushingCheckRules
{
    /// <summary>
    /// AsyncLocal scopes the override to the current async flow, so concurrent tests keep separate
    /// values.
    /// </summary>
    private static readonly AsyncLocal<int?> Override = new();

    public static int Current => Override.Value ?? 1;

    /// <summary>
    /// Disposing the result restores the prior value, so nested scopes unwind correctly.
    /// </summary>
    public static IDisposable UseForTests(int rule)
    {
        var before = Override.Value;
        Override.Value = rule;
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

public sealed record BushingChangeSet(
    IReadOnlyList<string> Keys,
    IReadOnlySet<string> Dependencies,
    bool Manufacturing)
{
    public bool Any => Keys.Count > 0;
    /// <summary>
    /// An empty key list gives false even when the manufacturing flag is false.
    /// </summary>
    public bool NonManufacturingOnly => Any && !Manufacturing;
}

public sealed record BushingTargetDevice(
    string Id,
    string ProcessId,
    string? SpaceOnlyWhy = null,
    string? Name = null);

public sealed record BushingProcessDevice(string Id, string How, string Why);
