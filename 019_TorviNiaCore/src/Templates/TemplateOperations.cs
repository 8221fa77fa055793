using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

/// One changed value inside an attachment option (for the mechanical preview).
public sealed record CableOrganizerValueChange(string Field, double From, double To);

/// One attachment D mode of a catalogue part, blocks expanded to member indices.
public sealed record CableOrganizerDModeOption(
    string Code,
    Dictionary<string, TemplateParameterValue> Values,
    IReadOnlyList<int> Indices,
    CableOrganizerSlot Source,
    IReadOnlyList<(int Index, IReadOnlyList<CableOrganizerValueChange> Values)> Affected);

/// The lettered menu that comes with an attachment to a D-mode strip: the mode options to pick
/// from, and the dormant tails of the losing modes. A choice is needed only when there is more
/// than one option.
public sealed record CableOrganizerDModeSwitch(
    string To,
    IReadOnlyList<CableOrganizerDModeOption> Options,
    IReadOnlyList<(int Index, IReadOnlyList<CableOrganizerValueChange> Values)> Dormant)
{
    /// <summary>
    /// A single option applies without asking; an empty Options list also needs no choice, so
    /// callers must handle zero options separately.
    /// </summary>
    public bool NeedsChoice => Options.Count > 1;
}

/// The basis switch of an autoranging part: moves a field from one basis to another, carrying
/// the set values over. It is blocked unless Same holds; the reasons list the issues found.
public sealed record CableOrganizerBasisSwitch
{
    public required string Field { get; init; }

    public required string From { get; init; }

    public required string To { get; init; }

    public bool Same { get; init; }

    public bool DraftInvalid { get; init; }

    /// <summary>
    /// Empty by default; only Same decides blocking.
    /// </summary>
    public string BlockKind { get; init; } = "";

    /// <summary>
    /// Defaults to an empty dictionary rather than null, so readers can enumerate Set, Xs and
    /// Reasons without null checks when an initializer omits them.
    /// </summary>
    public IReadOnlyDictionary<string, double> Set { get; init; } = new Dictionary<string, double>();

    public Dictionary<string, TemplateParameterValue> Values { get; init; } = [];

    public double W { get; init; }

    public IReadOnlyList<double> Xs { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Null means no value was given, which is distinct from zero.
    /// </summary>
    public double? Xm { get; init; }

    public double EndActual { get; init; }

    public int Count { get; init; }

    public IReadOnlyList<TemplateValidationIssue> Reasons { get; init; } = Array.Empty<TemplateValidationIssue>();

    /// <summary>
    /// Derived only from Same: DraftInvalid, BlockKind and Reasons do not affect it, so a switch
    /// with Same true reads as unblocked even when Reasons is non-empty.
    /// </summary>
    public bool Blocked => !Same;
}

/// The lettered switch menu of a counted-range entry toggle: one option per entry, each carrying
/// the full value set with the count value substituted; the shared values ride along.
public sealed record CableOrganizerEntrySwitch(
    string To,
    IReadOnlyList<(string Code, double Count)> Entries,
    Dictionary<string, TemplateParameterValue> Values);
