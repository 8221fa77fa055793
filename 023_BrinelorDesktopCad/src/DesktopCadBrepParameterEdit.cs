/*
 * Holds a mutable program tree and writes parameter edits into it only after the whole set of
 * pending edits validates on a deep copy.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed class DesktopCadBrepParameterEdit(JsonObject source)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly JsonObject _source = source;
    /// <summary>
    /// Keyed by node id and path, so a second edit to the same field replaces the first.
    /// </summary>
    private readonly Dictionary<(string Node, string Path), double> _pending = [];
    public bool HasPending => _pending.Count != 0;
    public double Value(DesktopCadBrepParameter field) => _pending.GetValueOrDefault((field.Node, field.Path), field.Value);
    public void SetValue(string node, string path, double value)
    {
        if (!double.IsFinite(value) || !DesktopCadBrepParameters.List(_source).Any(field => field.Node == node && field.Path == path)) throw new InvalidDataException("BREP_PARAMETER_NOT_LISTED");
        _pending[(node, path)] = value;
        var candidate = (JsonObject)_source.DeepClone();
        // If deserializing or Validate throws here, the source stays untouched but the new entry
        // stays pending. Value then reports it, HasPending is true, and every later SetValue
        // retries it until DiscardPending clears it.
        foreach (var edit in _pending) DesktopCadBrepParameters.SetValue(candidate, edit.Key.Node, edit.Key.Path, edit.Value);
        JsonSerializer.Deserialize<CadBrepProgram>(candidate, Json)!.Validate();
        foreach (var edit in _pending) DesktopCadBrepParameters.SetValue(_source, edit.Key.Node, edit.Key.Path, edit.Value);
        _pending.Clear();
    }
    public void DiscardPending() => _pending.Clear();
}
