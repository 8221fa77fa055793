namespace TorviNia.Core.Templates;

/// <summary>
/// The flower frog's review views, in the order the editor shows them as chips: in use, bare,
/// section, print path and print pose.
/// </summary>
public static class FlowerFrogReviewWorkspace
{
    public static IReadOnlyList<string> ViewModes { get; } = ["use", "bare", "section", "path", "print"];
}
