/*
 * Edits one sketch node inside a program JSON document and writes the re-solved result back into
 * that document. The constructor finds the listed sketch and its node and keeps a copy of the
 * node's parameters. Each setter stages a draft (origin, rotation, pole coordinate, dimension or
 * constraint list) and then calls Resolve. Resolve rejects a node changed by someone else, drops
 * drafts that match the accepted sketch, and otherwise solves a revised definition. It checks the
 * whole program on a clone, writes the node, replaces Accepted and clears the drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Edits the parameters of one sketch node in a program document and re-solves its constraints.</summary>
public sealed class DesktopCadBrepSketchEdit
{
   private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
   private readonly JsonObject _source, _target;
   /// <summary>
   /// Copy of the parameters last read or written; Resolve compares the live node against it to
   /// detect outside edits.
   /// </summary>
   private JsonNode _written;
   private IReadOnlyList<CadSketchConstraint>? _constraints;
   private double[]? _origin, _rotation;
   /// <summary>
   /// Drafts keyed by pole index, each holding a full copy of the pole so an untouched axis keeps
   /// its accepted value.
   /// </summary>
   private readonly Dictionary<int, double[]> _points = [];
   private readonly Dictionary<Guid, double> _dimensions = [];
   public DesktopCadBrepSketchEdit(JsonObject source, string node)
   {
      _source = source;
      // SingleOrDefault also throws if the node is listed more than once.
      Accepted = DesktopCadBrepSketches.List(source).SingleOrDefault(s => s.Node == node) ?? throw new InvalidDataException("SKETCH_NOT_LISTED");
      _target = source["nodes"]!.AsArray().OfType<JsonObject>().Single(n => n["id"]!.GetValue<string>() == node);
      _written = _target["parameters"]!.DeepClone();
   }
   public DesktopCadBrepSketch Accepted { get; private set; }
   /// <summary>
   /// Drafts outlive a call only when Resolve throws, because a successful Resolve clears them all.
   /// </summary>
   public bool HasPending => _points.Count != 0 || _dimensions.Count != 0 || _constraints is not null || _origin is not null || _rotation is not null;
   /// <summary>
   /// True only when some version-2 sketchLoft or guidedSketchLoft node lists this sketch among its
   /// inputs.
   /// </summary>
   public bool AllowsRotation => _source["nodes"]!.AsArray().OfType<JsonObject>().Any(n =>
      n["kind"]!.GetValue<string>() is "sketchLoft" or "guidedSketchLoft" && n["version"]!.GetValue<int>() == 2 &&
      n["inputs"]!.AsArray().Any(input => input!.GetValue<string>() == Accepted.Node));
   public double Origin(int axis) => (_origin ?? Accepted.Definition.Origin)[axis];
   public void SetOrigin(int axis, double value)
   {
      if(axis is < 0 or > 2 || !double.IsFinite(value)) throw new InvalidDataException("SKETCH_FRAME_INVALID");
      // The no-change shortcut applies only with nothing pending, so repeating a value after a
      // failed Resolve retries the solve.
      if(Origin(axis) == value && !HasPending) return;
      _origin ??= Accepted.Definition.Origin.ToArray();
      _origin[axis] = value;
      Resolve();
   }
   public double Rotation(int axis) => axis is >= 0 and <= 2 ? (_rotation ?? ReadRotation())[axis] : throw new ArgumentOutOfRangeException(nameof(axis));
   public void SetRotation(int axis, double value)
   {
      // Roll (axis 0) and yaw (axis 2) must lie within ±180 degrees, and pitch (axis 1) within
      // ±90.
      if(axis is < 0 or > 2 || !double.IsFinite(value) || Math.Abs(value) > 180 || axis == 1 && Math.Abs(value) > 90) throw new InvalidDataException("SKETCH_FRAME_ROTATION_RANGE");
      if(Math.Abs(Rotation(axis) - value) <= 1e-10 && !HasPending) return;
      _rotation ??= ReadRotation();
      _rotation[axis] = value;
      Resolve();
   }
   /// <summary>
   /// Recovers roll, pitch and yaw in degrees from the frame axes, inverting the formula in
   /// Resolve; across is the z part of X×Y, equal to cos(roll)·cos(pitch). For example, X=(1,0,0)
   /// and Y=(0,1,0) give [0,0,0].
   /// </summary>
   private double[] ReadRotation()
   {
      var x = Accepted.Definition.XAxis; var y = Accepted.Definition.YAxis;
      var across = x[0] * y[1] - x[1] * y[0];
      var pitch = Math.Asin(Math.Clamp(-x[2], -1.0, 1.0));
      // At pitch ±90 degrees roll and yaw cannot be told apart, so yaw is set to 0 and roll is
      // read from Y alone.
      if(Math.Abs(Math.Cos(pitch)) < 1e-10)
         return [Math.Atan2(Math.Sign(pitch) * y[0], y[1]) * 180 / Math.PI, pitch * 180 / Math.PI, 0];
      return [Math.Atan2(y[2], across) * 180 / Math.PI, pitch * 180 / Math.PI, Math.Atan2(x[1], x[0]) * 180 / Math.PI];
   }
   public IReadOnlyList<CadSketchConstraint> Constraints => _constraints ?? Accepted.Definition.Constraints;
   public double Coordinate(int point, int axis) => _points.TryGetValue(point, out var draft) ? draft[axis] : Accepted.Definition.Poles[point][axis];
   public double Dimension(Guid constraint) => _dimensions.TryGetValue(constraint, out var value) ? value : Constraints.Single(c => c.Id == constraint).Value ?? throw new InvalidDataException("SKETCH_CONSTRAINT_HAS_NO_VALUE");
   public void SetCoordinate(int point, int axis, double value)
   {
      // Poles are planar, so only axes 0 and 1 are accepted.
      if(point < 0 || point >= Accepted.Definition.Poles.Count || axis is < 0 or > 1 || !double.IsFinite(value)) throw new InvalidDataException("SKETCH_DRIVING_POINT_INVALID");
      if(Coordinate(point, axis) == value && !HasPending) return;
      if(!_points.TryGetValue(point, out var draft)) _points.Add(point, draft = Accepted.Definition.Poles[point].ToArray());
      draft[axis] = value;
      Resolve();
   }
   public void SetDimension(Guid constraint, double value)
   {
      if(!Constraints.Any(c => c.Id == constraint) || !double.IsFinite(value)) throw new InvalidDataException("SKETCH_CONSTRAINT_NOT_LISTED");
      if(Dimension(constraint) == value && !HasPending) return;
      _dimensions[constraint] = value;
      Resolve();
   }
   public void DiscardPending()
   {
      _points.Clear(); _dimensions.Clear(); _constraints = null; _origin = null; _rotation = null;
   }
   public void AddConstraint(CadSketchConstraint constraint)
   {
      // Structural edits need a clean state; the revised list is validated before it is staged.
      if(HasPending) throw new InvalidOperationException("SKETCH_PENDING_INPUT");
      var revised = Accepted.Definition with { Constraints = [.. Constraints, constraint] };
      revised.Validate(); _constraints = revised.Constraints; Resolve();
   }
   public void RemoveConstraint(Guid constraint)
   {
      if(!Constraints.Any(c => c.Id == constraint)) throw new InvalidDataException("SKETCH_CONSTRAINT_NOT_LISTED");
      // Any staged dimension for the removed constraint is dropped so Resolve cannot apply it.
      _constraints = Constraints.Where(c => c.Id != constraint).ToArray(); _dimensions.Remove(constraint); Resolve();
   }
   private void Resolve()
   {
      // Throws if the node's parameters differ from what this editor last read or wrote.
      if(!JsonNode.DeepEquals(_written, _target["parameters"])) throw new InvalidOperationException("SKETCH_EDITOR_STALE");
      // If every draft equals the accepted sketch, the drafts are dropped without solving or
      // writing: origin and constraints must match exactly and rotation within 1e-10.
      if(_origin is null || _origin.SequenceEqual(Accepted.Definition.Origin))
      {
         if(_rotation is null || _rotation.Zip(ReadRotation()).All(p => Math.Abs(p.First - p.Second) <= 1e-10))
         if(Constraints.SequenceEqual(Accepted.Definition.Constraints) && _points.All(pair => Accepted.Definition.Poles[pair.Key].SequenceEqual(pair.Value)) &&
            _dimensions.All(pair => Accepted.Definition.Constraints.Single(c => c.Id == pair.Key).Value == pair.Value)) { DiscardPending(); return; }
      }
      var definition = Accepted.Definition with
      {
         Origin = _origin ?? Accepted.Definition.Origin,
         Constraints = Constraints.Select(c => _dimensions.TryGetValue(c.Id, out var value) ? c with { Value = value } : c).ToArray()
      };
      // Rebuilds X and Y from roll, pitch and yaw; for example, all zeros give X=(1,0,0) and
      // Y=(0,1,0).
      if(_rotation is not null)
      {
         var roll = _rotation[0] * Math.PI / 180; var pitch = _rotation[1] * Math.PI / 180; var yaw = _rotation[2] * Math.PI / 180;
         definition = definition with
         {
            XAxis = [Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), -Math.Sin(pitch)],
            YAxis = [Math.Sin(roll) * Math.Sin(pitch) * Math.Cos(yaw) - Math.Cos(roll) * Math.Sin(yaw), Math.Sin(roll) * Math.Sin(pitch) * Math.Sin(yaw) + Math.Cos(roll) * Math.Cos(yaw), Math.Sin(roll) * Math.Cos(pitch)]
         };
      }
      var solved = CadConstrainedSketchSolver.SolveWithPoints(definition, _points);
      var node = JsonSerializer.SerializeToNode(solved.Definition, Json)!;
      // The full program is checked on a deep clone, so a validation failure leaves the live node
      // and the drafts unchanged.
      var trial = _source.DeepClone().AsObject();
      trial["nodes"]!.AsArray().OfType<JsonObject>().Single(n => n["id"]!.GetValue<string>() == Accepted.Node)["parameters"] = node.DeepClone();
      JsonSerializer.Deserialize<CadBrepProgram>(trial.ToJsonString(Json), Json)!.Validate();
      _target["parameters"] = node;
      // A separate clone is stored so the next stale check compares against exactly what was
      // written.
      _written = node.DeepClone();
      Accepted = new(Accepted.Node, solved.Definition, solved.DegreesOfFreedom, solved.RedundantConstraints, solved.MaximumResidual);
      DiscardPending();
   }
}
/// <summary>Immutable decoded accepted sketch of one program node.</summary>
public sealed record DesktopCadBrepSketch(string Node, CadConstrainedSketchDefinition Definition, int DegreesOfFreedom, IReadOnlyList<Guid> RedundantConstraints, double MaximumResidual);
