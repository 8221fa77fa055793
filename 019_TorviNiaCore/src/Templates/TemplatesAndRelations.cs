/*
 * Classifies relations between emboss-tool shapes and defines the small records the template code
 * passes around. The static helper turns each relation class into a key, a localized name looked
 * up through the parameter resolver, and a rank, and derives a class from a signed gap interval
 * with a 1e-7 tolerance. The records carry SVG sizing options, switch evaluation results,
 * per-field state, switch plans with their member changes, and basic issues.
 */
namespace TorviNia.Core.Templates;

public sealed record EmbossToolSvgRoleOptions(double TargetLongSide = 70,
    double? MillimetersPerUnit = null, double? FitShortSide = null);

public sealed record EmbossToolSwitchEvaluation(IReadOnlyList<double> Envelope,        IReadOnlyList<string> ErrorHeads)
{
    public double ClippedArea { get; init; }
}

public static class EmbossToolRelationClasses
{
    /// <summary>
    /// Any value without its own arm also maps to "heldPart".
    /// </summary>
    public static string Key(EmbossToolRelationClass c) => c switch
    {        EmbossToolRelationClass.Sep => "sep", EmbossToolRelationClass.Touch => "touch",
        EmbossToolRelationClass.PossTouch => "possTouch", EmbossToolRelationClass.Unconf => "unconf",        EmbossToolRelationClass.Pen => "pen", EmbossToolRelationClass.Unk => "unk", EmbossToolRelationClass.Off => "off",        EmbossToolRelationClass.Idle => "idle", EmbossToolRelationClass.Free => "free", EmbossToolRelationClass.Press => "press",
        EmbossToolRelationClass.Flush => "flush", EmbossToolRelationClass.Bg => "bg", EmbossToolRelationClass.Out => "out",        EmbossToolRelationClass.NoHold => "noHold", EmbossToolRelationClass.Held => "held",
        EmbossToolRelationClass.HeldPart => "heldPart", _ => "heldPart",
    };

    public static string Name(EmbossToolRelationClass c) =>
        EmbossToolParameterResolver.Phrase("cls." + Key(c));

    /// <summary>
    /// Pen and NoHold rank highest at 6; any class not listed here, such as Free or Press, ranks 0.
    /// </summary>
    public static int Rank(EmbossToolRelationClass c) => c switch        { EmbossToolRelationClass.Pen or EmbossToolRelationClass.NoHold => 6, EmbossToolRelationClass.Unconf => 5,
        EmbossToolRelationClass.Unk => 4, EmbossToolRelationClass.PossTouch or EmbossToolRelationClass.HeldPart
            => 3,        EmbossToolRelationClass.Touch => 2, EmbossToolRelationClass.Sep or EmbossToolRelationClass.Held => 1,
        _ => 0,
    };

    /// <summary>
    /// Checks run in order, so a wide interval spanning zero is Unconf. Examples: [0.2, 0.5] gives
    /// Sep, [-0.3, -0.1] Pen, [-0.1, 0.2] Unconf, [0, 0] Touch, [0, 0.3] PossTouch.
    /// </summary>
    public static EmbossToolRelationClass FromInterval(double lo, double hi) =>
        lo > 1e-7 ? EmbossToolRelationClass.Sep
        : hi < -1e-7 ? EmbossToolRelationClass.Pen
        : lo < -1e-7 ? EmbossToolRelationClass.Unconf
        : !(hi > 1e-7) ? EmbossToolRelationClass.Touch
        : EmbossToolRelationClass.PossTouch;

    /// <summary>
    /// Widens the gap by the error on both sides; gap 0.5 with error 0.2 becomes [0.3, 0.7], which
    /// is Sep.
    /// </summary>
    public static EmbossToolRelationClass FromGap(double gap, double error) => FromInterval(gap - error, gap + error);

    public static IReadOnlyList<EmbossToolRelationClass> All { get; } =
        Enum.GetValues<EmbossToolRelationClass>();
}

public sealed record EmbossToolFieldState(string Key, bool Active, string Dependency,        double Value, string Raw, string Error)
{
    /// <summary>
    /// True when an inactive field still holds an error.
    /// </summary>
    public bool DormantError => !Active && Error is not null;
}

public sealed record EmbossToolSwitchPlan(        string Key, string Title, IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,        IReadOnlyList<string> MembersBefore, IReadOnlyList<string> MembersAfter, bool Ok)
{
    /// <summary>
    /// Ordinal set difference, so results are distinct and case-sensitive.
    /// </summary>
    public IReadOnlyList<string> Added =>
        [.. MembersAfter.Except(MembersBefore, StringComparer.Ordinal)];

    public IReadOnlyList<string> Retired =>
        [.. MembersBefore.Except(MembersAfter, StringComparer.Ordinal)];
}

public sealed record EmbossToolBasicIssue(string Code, string Level, string Message, string Field,    string Tab, string Group)    {
    public string NativeCode => EmbossToolTemplateDefinition.NativeCode(Code);
}
