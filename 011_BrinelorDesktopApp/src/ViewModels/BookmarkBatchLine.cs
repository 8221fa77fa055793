using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One line of a bookmark batch: its text, its notice kind, whether it is a notice, and an optional automation id.</summary>
public sealed record BookmarkBatchLine(string Text, PpNoticeKind Kind, bool IsNotice, string? AutomationId);
