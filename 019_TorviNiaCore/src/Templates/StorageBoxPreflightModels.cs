namespace TorviNia.Core.Templates;

/// <summary>
/// Reports how much of each exterior axis is required by authored storage and boundary material.
/// </summary>
/// <param name="Space">Authored interior plus wall and end-cap material on each axis.</param>
/// <param name="Gaps">Estimated print and assembly clearances on each axis.</param>
/// <param name="Envelope">Authored exterior size needed by material and clearance.</param>
/// <param name="Remaining">Unused exterior budget on each axis.</param>
/// <param name="Over">Whether each axis needs more exterior room than the limit.</param>
/// <param name="MaximumEnvelope">The exterior limit against which those budgets are measured.</param>
public sealed record StorageBoxSpaceBudget(
    double[] Space,
    double[] Gaps,
    double[] Envelope,
    double[] Remaining,
    bool[] Over,
    double[] MaximumEnvelope);

/// <summary>
/// Names a preflight finding and the authored region it concerns.
/// </summary>
public sealed record StorageBoxNote(string Field, string Code, string Message, string? Region = null);

/// <summary>
/// Names one correction admitted by a preflight result.
/// </summary>
public sealed record StorageBoxFix(
    string IssueCode,
    string Field,
    string Label,
    string Action,
    bool Complete,
    string Remaining);
