namespace TorviNia.Core.Templates;

/// <summary>
/// Verdict before a batch commit: Ok, the rejection reason and message, the row to focus, and the
/// selected rows to commit.
/// </summary>
public sealed record BookmarkBatchCommitCheck(bool Ok, string Reason, string Message, string? FocusRid, IReadOnlyList<BookmarkBatchRow> Selected);
