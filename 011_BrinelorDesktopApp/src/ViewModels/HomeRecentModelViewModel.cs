using System.Security.Cryptography;
using System.Text;
using Avalonia.Media;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// One card of the home page's recent list. It wraps exactly one source (design project, slicing
/// project, recent model file or library item); the other three stay null.
/// </summary>
public sealed class HomeRecentModelViewModel
{
    private HomeRecentModelViewModel(string name, DateTimeOffset lastUsedUtc, string automationId)
    {
        Name = name;
        LastUsedUtc = lastUsedUtc;
        AutomationId = automationId;
    }

    public RecentCadDesignProject? CadProject { get; private init; }

    public RecentSlicingProject? SlicingProject { get; private init; }

    public RecentModelFile? RecentModel { get; private init; }

    public DesktopLibraryItem? LibraryItem { get; private init; }

    public string Name { get; }

    /// <summary>The wrapped source's file path.</summary>
    public string? Path => CadProject?.Path ?? SlicingProject?.Path ?? RecentModel?.Path ?? LibraryItem?.FullPath;

    public DateTimeOffset LastUsedUtc { get; }

    public string AutomationId { get; }

    /// <summary>First character of the trimmed name, uppercased; blank names show "◇".</summary>
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "◇" : Name.Trim()[..1].ToUpperInvariant();

    /// <summary>Only design projects carry a preview image.</summary>
    public byte[]? PreviewPng => CadProject?.PreviewPng;

    /// <summary>Design projects use their path-derived accent; other cards keep the theme's.</summary>
    public IBrush? AccentBrush => CadProject is { } project ? Brush.Parse(project.Accent) : null;

    public bool IsCloud => LibraryItem?.IsCloud == true;

    public static HomeRecentModelViewModel FromCadProject(RecentCadDesignProject project) =>
        new(project.Name, project.LastOpenedUtc, project.AutomationId) { CadProject = project };

    public static HomeRecentModelViewModel FromSlicingProject(RecentSlicingProject project) =>
        new(project.Name, project.LastOpenedUtc, project.AutomationId) { SlicingProject = project };

    public static HomeRecentModelViewModel FromRecentModel(RecentModelFile model) =>
        new(model.Name, model.LastOpenedUtc, model.AutomationId) { RecentModel = model };

    /// <summary>
    /// The id hashes the upper-cased path like the other recent sources, so it is stable across
    /// sessions and carries no raw path.
    /// </summary>
    public static HomeRecentModelViewModel FromLibraryItem(DesktopLibraryItem item) =>
        new(item.Name, item.ModifiedAt,
            "LibraryRecent_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.FullPath.ToUpperInvariant())))[..12])
        {
            LibraryItem = item
        };
}
