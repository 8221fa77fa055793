using System.Text.RegularExpressions;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// Folder layout of one installation: state, recovery copies, downloads and one folder per
/// installed component version.
/// </summary>
public sealed partial class UpdatePaths
{
    public UpdatePaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }
    public string State => Path.Combine(Root, "state");
    public string Recovery => Path.Combine(Root, "recovery");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Versions => Path.Combine(Root, "versions");
    public string UpdateManagers => Path.Combine(Versions, UpdateComponentIds.UpdateManager);

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(State);
        Directory.CreateDirectory(Recovery);
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Versions);
    }

    /// <summary>
    /// Component ids and versions come from signed feeds and activation records; anything that
    /// could leave the versions folder is refused.
    /// </summary>
    public string GetVersionDirectory(string componentId, long releaseSequence, string version)
    {
        if (!UpdateComponentIds.Known.Contains(componentId) || releaseSequence <= 0 || !VersionText().IsMatch(version))
        {
            throw new InvalidDataException("组件版本目录无效：" + componentId);
        }
        return Path.Combine(Versions, componentId, releaseSequence.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + version);
    }

    [GeneratedRegex(@"\A[0-9A-Za-z][0-9A-Za-z.+\-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionText();
}
