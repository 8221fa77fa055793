/*
 * Records for batch napkin-ring rows: input rows, per-row issues with code and message, and
 * per-row results carrying errors, warnings and fit data.
 */
namespace TorviNia.Core.Templates;

public sealed record NapkinRingBatchRow(string Rid, int? Line, string Raw, string Name, bool Selected);

public sealed record NapkinRingBatchRowIssue(string Code, string Message);

public sealed record NapkinRingBatchRowResult(
    bool Ok, double? Height, IReadOnlyList<double> Envelope,
    IReadOnlyList<NapkinRingBatchRowIssue> Errors, IReadOnlyList<string> Warnings,
    string Signature, double? FitHeight, bool? FitOk);
