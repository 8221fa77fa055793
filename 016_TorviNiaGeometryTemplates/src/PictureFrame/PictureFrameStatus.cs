/*
 * Keeps a status table of named layers and builds display text for it from phrase lookups. It also
 * defines the record for one built member and an ambient test fixture. A layer shows in a status
 * line only after Set has stored it. Lines follow the order of the given key list and are joined
 * with " · ". The fixture lives in an AsyncLocal slot, and each Use scope restores the value it
 * replaced when disposed.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PictureFrame;

public sealed record PictureFrameStatusLayer(
	string State, string Why, string Word = "", string Lim = "");

public sealed class PictureFrameStatus
{
	readonly Dictionary<string, PictureFrameStatusLayer> _layers =
		new(StringComparer.Ordinal);

	/// <summary>
	/// An unset key yields a new "unknown" layer instead of throwing, so Word, Text and Limited can
	/// read any key.
	/// </summary>
	public PictureFrameStatusLayer this[string key] =>
		_layers.TryGetValue(key, out PictureFrameStatusLayer? layer)
			? layer : new PictureFrameStatusLayer("unknown", "");

	public bool Has(string key) => _layers.ContainsKey(key);

	internal void Set(string key, PictureFrameStatusLayer layer) =>
		_layers[key] = layer;

	public static IReadOnlyList<string> Keys { get; } =
		["geom", "fit", "hold", "path", "mount", "mfg", "real"];

	public static IReadOnlyList<string> LineKeys { get; } =
		["geom", "fit", "hold", "path", "mount"];

	public static IReadOnlyList<string> SummaryKeys { get; } =
		["geom", "fit", "hold", "path", "mount", "mfg"];

	public string Use { get; set; } = "desk";

	public string Name(string key)
	{
		// Any Use value other than "wall" gets the desk phrase.
		if (key == "mount")
		{
			return PictureFrameParameterResolver.Phrase(
				Use == "wall" ? "layer.mountWall" : "layer.mountDesk");
		}
		return PictureFrameParameterResolver.Phrase($"layer.{key}");
	}

	public string Word(string key)
	{
		// An explicit Word wins. An empty Word falls back to the phrase for the state, e.g. State
		// "ok" looks up "state.ok".
		string? word = this[key].Word;
		return word is { Length: > 0 } ? word
			: PictureFrameParameterResolver.Phrase($"state.{this[key].State}");
	}

	public string Text(string key)
	{
		PictureFrameStatusLayer layer = this[key];
		return layer.Lim.Length == 0 ? Word(key)
			: PictureFrameParameterResolver.Phrase(
				"status.lim", Word(key), layer.Lim);
	}

	static readonly string[] LimitedKeys = ["fit", "hold", "path", "mount"];

	/// <summary>
	/// Unset layers read as "unknown" and so count as limited. "geom" is not checked.
	/// </summary>
	public bool Limited => LimitedKeys.Any(k => this[k].State != "ok");

	public string Line(IReadOnlyList<string>? keys = null) =>
		string.Join(" · ", (keys ?? LineKeys)
			.Where(Has)
			.Select(k => PictureFrameParameterResolver.Phrase(
				"status.item", Name(k), Text(k))));
}

public sealed class PictureFrameMember
{
	public required string Role { get; init; }
	public required string Name { get; init; }
	public required PlanterSolid Solid { get; init; }
	public required CadMeshData Mesh { get; init; }
	public required string Fingerprint { get; init; }
	public required IReadOnlyList<double> Size { get; init; }
	public required string Pose { get; init; }
	public required IReadOnlyList<double> PrintSize { get; init; }
	public required CadRigidPose UsePose { get; init; }
	public double Volume => Solid.Volume;
	public int Components => Solid.Components;
}

public sealed class PictureFrameTestFixture
{
	/// <summary>
	/// The value follows the async flow that set it, including awaited continuations, so parallel
	/// flows each see their own fixture.
	/// </summary>
	static readonly AsyncLocal<PictureFrameTestFixture?> Slot = new();

	public static PictureFrameTestFixture? Current => Slot.Value;

	public (double X0, double Y0, double Z0, double X1, double Y1, double Z1)? Blob { get; init; }
	public (double X0, double Y0, double Z0, double X1, double Y1, double Z1)? Enclosure { get; init; }
	public bool InvertBounds { get; init; }
	public bool OpenGuard { get; init; }
	public Func<string, CadMeshData, CadMeshData>? Mesh { get; init; }
	public string Note { get; init; } = "";

	/// <summary>
	/// The Mesh function adds only a "mesh" marker, so two fixtures with different mesh callbacks
	/// but equal other fields get the same Key.
	/// </summary>
	public string Key =>
		string.Join("/", Blob?.ToString() ?? "", Enclosure?.ToString() ?? "",
			InvertBounds, OpenGuard, Mesh is null ? "" : "mesh", Note);

	/// <summary>
	/// Passing null clears the fixture for the scope. Nested scopes must be disposed innermost
	/// first to restore each earlier value correctly.
	/// </summary>
	public static IDisposable Use(PictureFrameTestFixture? fixture)
	{
		PictureFrameTestFixture? before = Slot.Value;
		Slot.Value = fixture;
		return new Scope(() => Slot.Value = before);
	}

	sealed class Scope(Action action) : IDisposable
	{
		public void Dispose() => action();
	}
}
