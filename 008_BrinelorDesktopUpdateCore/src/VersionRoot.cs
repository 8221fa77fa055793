namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// Puts a finished staging folder in place of a version folder; an existing folder is moved aside
/// first and put back if the switch fails.
/// </summary>
internal static class VersionRoot
{
    public static Task SwitchAsync(string staging, string target, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(target))
        {
            Directory.Move(staging, target);
            return Task.CompletedTask;
        }
        var aside = target + ".old-" + Guid.NewGuid().ToString("N");
        Directory.Move(target, aside);
        try
        {
            Directory.Move(staging, target);
        }
        catch
        {
            Directory.Move(aside, target);
            throw;
        }
        try
        {
            Directory.Delete(aside, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover folder beside the target does no harm.
        }
        return Task.CompletedTask;
    }
}
