namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// Output context of the split collar. The local fit trial J01 is not connected in this round, so
/// its state and reason are fixed texts.
/// </summary>
public sealed class SplitCollarOutputContext
{
    public static string JState => SplitCollarGeometryText.T("scc.j.state");

    public static string JWhy => SplitCollarGeometryText.T("scc.j.why");
}
