using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>Results of the fit, process and reference stages, with the issues they collected.</summary>
public sealed record PhotoPlaqueRelationResult(
	PhotoPlaqueFitResult? Fit,
	PhotoPlaquePathResult? Path,
	PhotoPlaqueRefsResult Refs,
	IReadOnlyList<PhotoPlaqueRelationIssue> Issues)
{
}

/// <summary>Runs the relation stages of a photo plaque assembly.</summary>
public static class PhotoPlaqueRelations
{
	/// <summary>Process stages run when the assembly has support boxes, when the <c>ob</c> or
	/// <c>lt</c> template ref is on, or when the current test fixture sets obstacle 2.1.</summary>
	public static bool HasProcess(
		PhotoPlaqueAssembly g,
		IReadOnlyDictionary<string, TemplateParameterValue> values)
	{
		// Both arguments are checked before any of them is read, so a null fails before the
		// fixture is consulted.
		ArgumentNullException.ThrowIfNull(g);
		ArgumentNullException.ThrowIfNull(values);
		// Short-circuits in order, so the test fixture is read only when no box or ref has already
		// turned process on.
		return g.SupportBoxes is not null ||
			PhotoPlaqueParameterResolver.RefOn(values, "ob") ||
			PhotoPlaqueParameterResolver.RefOn(values, "lt") is var lt && lt ||
			PhotoPlaqueTestFixtures.Current?.Obstacle21 == true;
	}

	/// <param name="refBad">Template refs that already have a message.</param>
	public static PhotoPlaqueRelationResult Evaluate(
		PhotoPlaqueAssembly g,
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		IReadOnlyCollection<string> refBad)
	{
		// All three are checked up front, so no stage runs and no issue is added on null input.
		ArgumentNullException.ThrowIfNull(g);
		ArgumentNullException.ThrowIfNull(values);
		ArgumentNullException.ThrowIfNull(refBad);
		// One list is shared by every stage, so issues appear in stage order: fit first, then
		// process, then references.
		var issues = new List<PhotoPlaqueRelationIssue>();
		// Without boxes there are no fit boxes to evaluate.
		var fit = g.SupportBoxes is { } boxes
			? PhotoPlaqueFit.Evaluate(g.Pieces, boxes, issues) : null;
		// Process gets refBad so it can skip refs that already have a message.
		var path = HasProcess(g, values)
			? PhotoPlaqueProcess.Evaluate(g, values, refBad, issues) : null;
		// References run on every call, even when fit and process were skipped, so the Refs result
		// is never null.
		var refs = PhotoPlaqueReferences.Evaluate(g, values, refBad, issues);
		return new PhotoPlaqueRelationResult(fit, path, refs, issues);
	}
}

/// <summary>One evaluated rule result.</summary>
public sealed record PhotoPlaqueIssue(string Level, string Proto, string Code, string Message,
	string Field, string Tab, string Group, string Dependency = "", bool Dormant = false,
	bool Fixture = false)
{
	/// <summary>
	/// Subject is set only by initializer, so it is not part of the positional parameters.
	/// </summary>
	public string? Subject { get; init; }

	/// <summary>Message head as resolved by the parameter resolver.</summary>
	public string Head => PhotoPlaqueParameterResolver.Head(Message);
}

/// <summary>One device identity by its body envelope.</summary>
public sealed record PhotoPlaqueDevice(string Name, double X, double Y, double Z)
{
	/// <summary>Default device with a 100 × 100 × 100 envelope.</summary>
	public static PhotoPlaqueDevice Default { get; } = new(
		PhotoPlaqueParameterResolver.Phrase("device.name", "100", "100", "100"), 100, 100, 100);

	/// <summary>Identity made of the name and the envelope.</summary>
	public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";

	/// <summary>Hard envelope: every axis is a ceiling, none is optional, within <c>1e-9</c>.</summary>
	public bool Fits(IReadOnlyList<double> size) =>
		size.Count == 3 && size[0] <= X + 1e-9 && size[1] <= Y + 1e-9 && size[2] <= Z + 1e-9;
}

/// <summary>One declared source for the selected image slot.</summary>
public sealed record PhotoPlaqueSource(string Kind, PhotoPlaqueImageRef? Image,
	PhotoPlaqueDecodedImage? Decoded, PhotoPlaqueStoredField? Field, string? Problem = null)
{
	/// <summary>Only the <c>orig</c> and <c>decoding</c> kinds are editable.</summary>
	public bool Editable => Kind is "orig" or "decoding";

	/// <summary>Kind, image hash or id, field id, decoded flag and problem, joined by colons.</summary>
	public string Key => $"{Kind}:{(Image?.Sha is { Length: > 0 } s ? s : Image?.Id ?? "-")}:" +
		$"{Field?.ComputeId() ?? "-"}:{(Decoded is null ? "0" : "1")}:{Problem}";

	/// <summary>
	/// A missing source keeps the image ref but has no decoded image or field, so its Key ends in
	/// "-:0:" and it is not editable.
	/// </summary>
	public static PhotoPlaqueSource Missing(PhotoPlaqueImageRef? image) => new(
		"missing", image, null, null);
}
