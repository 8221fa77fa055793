namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The dimension group of an edited field (ToothbrushRackFieldGroup form), after the groups
    /// BuildKnobPullDimensions (CadEditorViewModel.KnobPullDimensions.cs) draws: head/bridge fields the shape, pitch/feet/offset,
    /// nut pocket and board the mount, the screw stack the chain, tools/space/finger the process.
    /// </summary>
    private static string KnobPullFieldGroup(string field, string current) => field switch
    {
        "style" => "overall",
        "u.P" or "u.fx" or "u.fz" or "u.yu" => "mount",
        _ when field.StartsWith("k.", StringComparison.Ordinal) || field.StartsWith("u.", StringComparison.Ordinal) => "shape",
        _ when field.StartsWith("n.", StringComparison.Ordinal) || field.StartsWith("b.", StringComparison.Ordinal) => "mount",
        _ when field.StartsWith("h.", StringComparison.Ordinal) => "chain",
        _ when field.StartsWith("t.", StringComparison.Ordinal) || field.StartsWith("e.", StringComparison.Ordinal)
            || field.StartsWith("f.", StringComparison.Ordinal) => "process",
        _ => current,
    };
}
