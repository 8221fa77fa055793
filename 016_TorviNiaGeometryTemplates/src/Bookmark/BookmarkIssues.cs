/*
 * Holds the issue code strings of the bookmark checks as constants, so the checks and the
 * registration share one spelling. Codes are compared as plain, case-sensitive strings, so
 * changing a value changes the code that issues report.
 */
namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// Issue codes of the bookmark checks, as registered in BookmarkTemplateDefinition.Issues.
/// </summary>
public static class BookmarkIssues
{
    public const string ContentOut = "contentOut";
    public const string ContentRod = "contentRod";
    public const string HeadNarrow = "headNarrow";
    public const string HoleHit = "holeHit";
    public const string HoleOut = "holeOut";
    public const string LineThin = "lineThin";
    public const string OvOver = "ovOver";
    public const string PgHit = "pgHit";
    public const string PgPoss = "pgPoss";
    public const string PosZone = "posZone";
    public const string RampOver = "rampOver";
    public const string Range = "range";
    public const string RcOver = "rcOver";
    public const string ResidLow = "residLow";
    public const string ResidThrough = "residThrough";
    public const string ResidZero = "residZero";
    public const string RootCut = "rootCut";
    public const string RootGap = "rootGap";
    public const string RootNarrow = "rootNarrow";
    public const string RootTangent = "rootTangent";
    public const string SlotOver = "slotOver";
    public const string SlotRc = "slotRc";
    public const string SlotShort = "slotShort";
    public const string StripNone = "stripNone";
    public const string StripThin = "stripThin";
    public const string TailThin = "tailThin";
    public const string TextFit = "textFit";
    public const string TextHOrder = "textHOrder";
    public const string TextOut = "textOut";
    public const string ThickOrder = "thickOrder";
}
