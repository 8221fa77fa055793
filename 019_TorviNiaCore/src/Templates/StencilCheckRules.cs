/*
 * Holds ambient rule numbers for stencil checks and stencil geometry, plus an immutable hole
 * record built over JSON fields. Both rule classes read an AsyncLocal override and fall back to
 * rule 1 when it is unset. UseForTests installs an override and returns a disposable that puts
 * back the earlier value, so nested scopes must be disposed innermost first. Each StencilHole
 * change returns a new hole whose typed properties are re-read from its field map.
 */
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static class StencilCheckRules
{
    public static int Current => Override.Value ?? 1;

    private static readonly AsyncLocal<int?> Override = new();

    public static IDisposable UseForTests(int rule)
    {
        // Saving the earlier value rather than clearing to null lets nested test scopes unwind
        // back to the outer override.
        var before = Override.Value;
        Override.Value = rule;
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

public sealed class StencilHole : CookieCutterJsonObject
{
    // Missing or unreadable numbers become NaN, missing text becomes empty.
    private StencilHole(IEnumerable<KeyValuePair<string, JsonElement>> source)
        : base(source)
    {
        Id = CookieCutterJson.ReadText(Get("id")) ?? "";
        Role = CookieCutterJson.ReadText(Get("role")) ?? "";
        Diameter = CookieCutterJson.ReadNumber(Get("d")) ?? double.NaN;
        X = CookieCutterJson.ReadNumber(Get("x")) ?? double.NaN;
        Y = CookieCutterJson.ReadNumber(Get("y")) ?? double.NaN;
    }

    public string Id { get; }
    public string Role { get; }
    public double Diameter { get; }
    public double X { get; }
    public double Y { get; }

    public static StencilHole? FromJson(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
            ? new(element.EnumerateObject().Select(p => new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())))
            : null;

    public static StencilHole Create(string id, string role, double diameter, double x, double y)
    {
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["id"] = CookieCutterJson.Text(id),
            ["role"] = CookieCutterJson.Text(role),
            ["d"] = CookieCutterJson.Number(diameter),
            ["x"] = CookieCutterJson.Number(x),
            ["y"] = CookieCutterJson.Number(y),
        };
        return new(fields);
    }

    public StencilHole With(string name, JsonElement value)
    {
        var fields = CopyFields();
        // Adds or replaces the field, and the constructor re-reads it, so With("d", ...) also
        // changes Diameter.
        fields[name] = value;
        return new(fields);
    }

    public StencilHole WithNumber(string name, double value) => With(name, CookieCutterJson.Number(value));

    // A numeric hole field stored as a string is promoted to a number when it parses as finite
    // and is left untouched otherwise.
    public StencilHole Canon()
    {
        var fields = CopyFields();
        foreach (var name in StencilTemplateDefinition.HoleFields)
        {
            // Only string-kind fields are candidates, so values already numeric or of other kinds
            // pass through unchanged.
            if (fields.TryGetValue(name, out var element) && element.ValueKind == JsonValueKind.String &&
                CookieCutterJson.ReadNumber(element) is { } number && double.IsFinite(number))
            {
                fields[name] = CookieCutterJson.Number(number);
            }
        }
        return new(fields);
    }
}

public static class StencilGeometryRules
{
    public static int Current => Override.Value?.Current ?? 1;

    /// <summary>
    /// With no override in the current flow, rule 1 is the only known rule.
    /// </summary>
    public static bool IsKnown(int rule) => Override.Value is { } t ? t.Known.Contains(rule) : rule == 1;

    /// <summary>
    /// Sorting the known set makes the epoch independent of the order rules were listed; string
    /// hashing is randomized per process, so an epoch only compares within one run.
    /// </summary>
    public static int Epoch => Override.Value is { } t ? HashCode.Combine(t.Current, string.Join(',', t.Known.Order())) : 0;

    public static IDisposable UseForTests(int current, IReadOnlyList<int> known)
    {
        ArgumentNullException.ThrowIfNull(known);
        var before = Override.Value;
        // Appending current keeps it in the known set, so UseForTests(3, [1, 2]) yields {1, 2, 3}
        // and IsKnown(3) is true.
        Override.Value = new(current, known.Append(current).ToHashSet());
        return new Restore(() => Override.Value = before);
    }

    private static readonly AsyncLocal<Table?> Override = new();

    private sealed record Table(int Current, IReadOnlySet<int> Known);

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
