/*
 * Records for batch bookmark processing: an input row, a coded issue, and a per-row result
 * carrying height, envelope, errors, warnings, signature and fit outcome.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Core.Templates;


public sealed record BookmarkBatchRow(
    string Rid, int? Line, string Raw, string? Name, bool Selected);

public sealed record BookmarkBatchRowIssue(string Code, string Message);

public sealed record BookmarkBatchRowResult(
    bool Ok, double? Height, IReadOnlyList<double>? Envelope,
    IReadOnlyList<BookmarkBatchRowIssue> Errors, IReadOnlyList<string> Warnings,
    string? Signature, double? FitHeight, bool? FitOk);
