/*
 * Converts relation classes to short text tokens and back, ranks them by severity and supplies
 * Chinese display names. Token and TryParse round-trip each listed class; an enum value Token does
 * not list is written as "unres". Rank puts Unres at 3, between the contact group (Touch,
 * ThreadPart and Thread share 2) and Pen at 4, and Worse keeps the higher rank. Because ties keep
 * the first argument, Worse(Touch, Thread) returns Touch, so folding a list of results keeps the
 * earliest class within a tied group.
 */
namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>关系分类（可读词面 + 严格度排序 + 显示名）。</summary>
public static class SplitCollarRelationClasses
{
    /// <summary>词面。</summary>
    public static string Token(SplitCollarRelationClass cls) => cls switch
    {
        SplitCollarRelationClass.Off => "off",
        SplitCollarRelationClass.Sep => "sep",
        SplitCollarRelationClass.Near => "near",
        SplitCollarRelationClass.Touch => "touch",
        SplitCollarRelationClass.ThreadPart => "threadPart",
        SplitCollarRelationClass.Thread => "thread",
        SplitCollarRelationClass.Pen => "pen",
        _ => "unres",
    };

    /// <summary>词面入类。</summary>
    public static bool TryParse(string token, out SplitCollarRelationClass cls)
    {
        // Matching is exact and case-sensitive, so "Thread" or " thread" fails; a null token
        // reaches the default branch.
        switch (token)
        {
            case "off":
                cls = SplitCollarRelationClass.Off;
                return true;
            case "sep":
                cls = SplitCollarRelationClass.Sep;
                return true;
            case "near":
                cls = SplitCollarRelationClass.Near;
                return true;
            case "touch":
                cls = SplitCollarRelationClass.Touch;
                return true;
            case "threadPart":
                cls = SplitCollarRelationClass.ThreadPart;
                return true;
            case "thread":
                cls = SplitCollarRelationClass.Thread;
                return true;
            case "unres":
                cls = SplitCollarRelationClass.Unres;
                return true;
            case "pen":
                cls = SplitCollarRelationClass.Pen;
                return true;
            // The out value must be assigned on every path, so unknown text yields Unres too; only
            // the false return distinguishes it from a genuine "unres" token.
            default:
                cls = SplitCollarRelationClass.Unres;
                return false;
        }
    }

    /// <summary>严格度（off &lt; sep &lt; near &lt; (touch=threadPart=thread) &lt; unres &lt; pen）。</summary>
    public static int Rank(SplitCollarRelationClass cls) => cls switch
    {
        SplitCollarRelationClass.Off => -1,
        SplitCollarRelationClass.Sep => 0,
        SplitCollarRelationClass.Near => 1,
        SplitCollarRelationClass.Touch or SplitCollarRelationClass.ThreadPart or SplitCollarRelationClass.Thread => 2,
        SplitCollarRelationClass.Pen => 4,
        _ => 3,
    };

    /// <summary>取较严者（<see cref="Rank"/> 相等取 a）。</summary>
    public static SplitCollarRelationClass Worse(SplitCollarRelationClass a, SplitCollarRelationClass b) =>
        Rank(b) > Rank(a) ? b : a;

    /// <summary>用户可读显示名。</summary>
    public static string Name(SplitCollarRelationClass cls) => cls switch
    {
        SplitCollarRelationClass.Off => "未启用",
        SplitCollarRelationClass.Sep => "分离",
        SplitCollarRelationClass.Near => "近距",
        SplitCollarRelationClass.Touch => "名义接触",
        SplitCollarRelationClass.Thread => "名义结合区（完整覆盖螺母厚度）",
        SplitCollarRelationClass.ThreadPart => "名义部分结合（未覆盖整颗螺母）",
        SplitCollarRelationClass.Pen => "确定穿透",
        _ => "未解析",
    };
}
