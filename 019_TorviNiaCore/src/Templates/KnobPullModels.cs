using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// Status of a knob-pull shape. Fit, Chain, Path and Grip each carry a list
/// of reasons for their value.
/// </summary>
public sealed record KnobPullStatus(
	string Structure,
	string Fit,        IReadOnlyList<string> FitWhy,
	string Chain,      IReadOnlyList<string> ChainWhy,
	string Path,       IReadOnlyList<string> PathWhy,
	string Grip,       IReadOnlyList<string> GripWhy,
	string Real);


/// <summary>
/// One parameter whose value changed, given as a change from one value to
/// another.
/// </summary>
public sealed record KnobPullEvidenceChange(string Key, string Name, string Group, string From, string To);

/// <summary>
/// A knob-pull shape's evidence: its state, the changed parameters, the
/// missing parameters with their key, name and group, and what is broken.
/// </summary>
public sealed record KnobPullEvidence(
	string State,
	IReadOnlyList<KnobPullEvidenceChange> Changes,
	IReadOnlyList<(string Key, string Name, string Group)> Missing,
	string Broken,
	string Link);

/// <summary>
/// A conflict the knob-pull shape reports, identified by its tag.
/// </summary>
public sealed record KnobPullConflict(string Tag, string Position = null, string Key = null, string Part = null);
