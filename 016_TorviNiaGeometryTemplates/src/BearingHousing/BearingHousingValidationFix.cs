using System.Collections.Generic;
using TorviNia.Core.Templates;

/// Guided fixes for bearing housing validation.
namespace TorviNia.Geometry.Templates.BearingHousing;

/// One guided repair.
///
/// Label says what the repair does.  Set names the parameter keys and
/// the values this repair applies.
public sealed record BearingHousingFix(string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set)
{
    /// Keys written by this repair.
    public IReadOnlyList<string> Keys { get; init; } = [];

    /// Remaining count after this repair; -1 when not tracked.
    public int Rest { get; init; } = -1;

    /// Evidence a repair must still meet.
    /// Empty when there is none.
    public string Verify { get; init; } = "";
}

/// Evaluation beside edited content.
public sealed record BearingHousingFixCheck(bool Fixed,
    IReadOnlyList<BearingHousingIssue> NewErrors,
    int Rest, string Text, BearingHousingEvaluation After)
{
    /// Effective removal with no new errors.
    public bool Valid => Fixed && NewErrors.Count == 0;
}
