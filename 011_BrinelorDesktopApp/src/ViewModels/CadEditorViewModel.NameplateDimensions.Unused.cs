// Left out of the build (011_remove.txt): members moved unchanged from CadEditorViewModel.NameplateDimensions.cs. They are
// called nowhere and take `ref` closure structs (LightHookBuildState, NapkinRingArgs, PathVizState,
// NapkinRingTextLocaleCandidate, PcoDebounce, CoasterFeedbackEntry, PatternCoasterParseState,
// PenHolderBuildState, PlaqueBuildState, PhotoPlaqueChips) that no part has.
namespace Brinelor.Desktop.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

public sealed partial class CadEditorViewModel : ObservableObject {
	/// <summary>Formats one stored light-hook value in millimeters, or the localized
	/// unknown text when the value is not known.</summary>
	string LightHookValue(string key, ref LightHookBuildState state) =>
		!LightHookParameterResolver.Known(state.values, key)
			? CadTexts["LightHook.Body.Unknown"]
			: LhkMm(LightHookParameterResolver.N(state.values, key));

	/// <summary>True when a queued wave no longer matches the open session, settings
	/// panel and generation.</summary>
	bool IsStaleNapkinRingWave(ref NapkinRingArgs a) =>
		!ReferenceEquals(a.edit, _nkrEdit) || !ReferenceEquals(a.vm, _nkrPanel) ||
		a.generation != _nkrQueueGeneration;

	static string NapkinRingEntryString(string name, ref PathVizState a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.String
				? v.GetString() ?? ""
				: "";

	/// <summary>
	/// Returns null for a missing value, a non-number, a value outside the int range, or a value
	/// below min.
	/// </summary>
	static int? NapkinRingEntryInt(string name, int min, ref PathVizState a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.Number
			&& v.TryGetInt32(out int n) && n >= min
				? n
				: null;

	static void KeepBestNapkinRingText(string? text, ref NapkinRingTextLocaleCandidate a) {
		if (text is null) return;
		// Only a candidate with strictly fewer residual Han characters replaces the best, so on a
		// tie the earliest candidate is kept.
		int left = NapkinRingResidualHan(text);
		if (left >= a.left) return;
		a.best = text;
		a.left = left;
	}

	/// <summary>True when a queued request no longer matches the open session, its
	/// panel and the latest generation.</summary>
	bool IsStalePatternCoasterQueue(ref PcoDebounce a) =>
		!ReferenceEquals(a.edit, _pcoEdit) || !ReferenceEquals(a.vm, _pcoPanel) ||
		a.generation != _pcoQueueGeneration;

	static string CoasterEntryString(string name, ref CoasterFeedbackEntry a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.String
				? v.GetString() ?? ""
				: "";

	static int? CoasterEntryInt(string name, int min, ref CoasterFeedbackEntry a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.Number
			&& v.TryGetInt32(out int n) && n >= min
				? n
				: null;

	/// <summary>Joins a merged split when one exists, otherwise the parts' values when
	/// every part is keyed; a non-canonical join may be kept as the fallback.</summary>
	static string? PatternCoasterJoin(string[] parts, string? sep,
		Func<string[], string> join, bool fallback, ref PatternCoasterParseState a) {
		// null means no join; a single part or a null array never joins.
		if (parts is not { Length: > 1 }) return null;
		if (sep is not null && PatternCoasterMergedSplit(parts, sep) is { } rest)
			return join(rest);
		(string Value, bool Keyed, bool Canonical)[] items = parts.Select(PatternCoasterPart).ToArray();
		if (!items.All(i => i.Keyed))
			return null;
		string value = join(items.Select(i => i.Value).ToArray());
		// A non-canonical join is returned only through a.fallback, and only the first such value
		// is kept.
		if (items.All(i => i.Canonical)) return value;
		if (fallback && a.fallback is null) a.fallback = value;
		return null;
	}

	bool IsStalePenHolderQueue(ref PenHolderBuildState a) =>
		!ReferenceEquals(a.edit, _penEdit) || !ReferenceEquals(a.vm, _penPanel) ||
		a.generation != _penQueueGeneration;

	bool IsStalePhotoPlaqueQueue(ref PlaqueBuildState a) =>
		!ReferenceEquals(a.edit, _plqEdit) || !ReferenceEquals(a.vm, _plqPanel) ||
		a.generation != _plqQueueGeneration;

	static string PlaqueEntryString(string name, ref PhotoPlaqueChips a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.String
				? v.GetString() ?? ""
				: "";

	static int? PlaqueEntryInt(string name, int min, ref PhotoPlaqueChips a) =>
		a.entry.TryGetProperty(name, out JsonElement v)
			&& v.ValueKind == JsonValueKind.Number
			&& v.TryGetInt32(out int n) && n >= min
				? n
				: null;
}
