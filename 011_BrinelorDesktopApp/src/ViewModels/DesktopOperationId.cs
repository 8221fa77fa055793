namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Ids of desktop-started device operations: the operation kind followed by a fresh
/// 32-digit GUID, so log lines and device replies of one operation can be matched.
/// </summary>
internal static class DesktopOperationId
{
    public static string New(string kind) => $"{kind}-{Guid.NewGuid():N}";
}
