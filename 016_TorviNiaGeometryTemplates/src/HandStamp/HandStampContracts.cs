/*
 * Describes a device with per-axis size limits, a culture-independent key and a tolerant fit
 * check, plus the inputs a stamp is built from: parameter values, raw strings and glyphs for two
 * text lines assembled from named outline slots. It also defines an issue record that fills its
 * level, tab/group placement, native code and message by lookups in the template definition and
 * phrase resolver.
 */
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>Устройство: идентификатор и предельные размеры по осям.</summary>
public sealed record HandStampDevice(
    string Id,
    double X,
    double Y,
    double Z)
{
    /// <summary>Устройство по умолчанию.</summary>
    public static HandStampDevice Default { get; } = new(
        "m100",
        100d,
        100d,
        100d);

    /// <summary>
    /// Joins Id and the three limits with '|' in invariant culture and round-trip format, so the
    /// same device gives the same string under any current culture; the default device yields
    /// "m100|100|100|100".
    /// </summary>
    public string Key => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{Id}|{X:R}|{Y:R}|{Z:R}");

    public bool Fits(IReadOnlyList<double> size)
    {
        ArgumentNullException.ThrowIfNull(size);
        // Only a three-value list can fit; two or four values return false rather than throwing.
        // Each axis allows 1E-9 slack, so 100.0000000005 still fits a 100 limit.
        return size.Count == 3 &&
               size[0] <= X + 1E-9 &&
               size[1] <= Y + 1E-9 &&
               size[2] <= Z + 1E-9;
    }
}

/// <summary>Входы печати: значения параметров, сырые строки и глифы обеих строк.</summary>
public sealed record HandStampInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    HandStampTextGlyphs? Line1 = null,
    HandStampTextGlyphs? Line2 = null)
{
    /// <summary>
    /// Set only through an initializer; neither the positional constructor nor FromOutlines assigns
    /// it, so it stays null unless a caller sets it.
    /// </summary>
    public int? Rule { get; init; }

    /// <summary>
    /// Any number other than 2, including 0 or 3, falls back to the first line.
    /// </summary>
    public HandStampTextGlyphs? Glyphs(int line) =>
        line == 2 ? Line2 : Line1;

    /// <summary>Входы с глифами строк, собранными из контуров текста.</summary>
    public static HandStampInputs FromOutlines(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw,
        IReadOnlyDictionary<string, TemplateTextOutline>? outlines)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A line exists only when its main slot outline is present; otherwise it is null even if
        // reference outlines exist.
        HandStampTextGlyphs? Line(int n)
        {
            if (outlines is null ||
                !outlines.TryGetValue(HandStampTemplateDefinition.MainSlot(n), out var main))
            {
                return null;
            }

            // TryGetValue leaves cjk and lat null when their reference slots are absent, so both
            // references are optional for FromOutline.
            outlines.TryGetValue(HandStampTemplateDefinition.ReferenceSlot(n, "cjk"), out var cjk);
            outlines.TryGetValue(HandStampTemplateDefinition.ReferenceSlot(n, "lat"), out var lat);
            return HandStampTextGlyphs.FromOutline(main, cjk, lat);
        }

        // Each line is resolved independently, so either one, or both, may be null.
        return new HandStampInputs(values, raw, Line(1), Line(2));
    }
}

/// <summary>Проблема печати: ошибка или предупреждение с местом в параметрах и фразой.</summary>
public sealed record HandStampIssue
{
    /// <summary>Полная проблема: код, классификация, вкладка/группа/поле, фраза.</summary>
    public static HandStampIssue Create(
        string code,
        string? phraseKey,
        string? field,
        IReadOnlyList<string> args,
        string? level = null,
        (string Tab, string Group)? place = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(args);

        var spec = HandStampTemplateDefinition.Issue(code);
        // Level precedence: explicit argument, then the definition's level for the code, then
        // "error" when the code has no definition.
        var resolved = level ?? spec?.Level ?? "error";
        // An explicit place skips the definition lookup of tab and group.
        var (tab, group) = place ?? HandStampTemplateDefinition.IssuePlace(code, field);
        // Without a phrase key the code itself is used as the phrase key.
        var key = phraseKey ?? code;
        // Empty args call the plain phrase overload; otherwise the args are spread into an array
        // for substitution.
        var message = args.Count == 0
            ? HandStampParameterResolver.Phrase(key)
            : HandStampParameterResolver.Phrase(key, [.. args]);

        return new HandStampIssue(
            code,
            HandStampTemplateDefinition.NativeCode(code, resolved),
            resolved,
            tab,
            group,
            field,
            key,
            args,
            message);
    }

    public HandStampIssue(
        string Code,
        string NativeCode,
        string Level,
        string Tab,
        string Group,
        string? Field,
        string PhraseKey,
        IReadOnlyList<string> Args,
        string Message)
    {
        this.Code = Code;
        this.NativeCode = NativeCode;
        this.Level = Level;
        this.Tab = Tab;
        this.Group = Group;
        this.Field = Field;
        this.PhraseKey = PhraseKey;
        this.Args = Args;
        this.Message = Message;
        // Parts starts empty, so it is never null after construction unless an initializer
        // overrides it.
        Parts = [];
    }

    /// <summary>Код проблемы.</summary>
    public string Code { get; init; }

    /// <summary>Native-код, выведенный из кода и уровня.</summary>
    public string NativeCode { get; init; }

    /// <summary>
    /// Only the exact string "error" makes IsError true; any other level counts as a non-error.
    /// </summary>
    public string Level { get; init; }

    /// <summary>Вкладка параметров, на которой показывается проблема.</summary>
    public string Tab { get; init; }

    public string Group { get; init; }

    /// <summary>Поле параметров; null, если проблему не на чем подсветить.</summary>
    public string? Field { get; init; }

    public string PhraseKey { get; init; }

    public IReadOnlyList<string> Args { get; init; }

    /// <summary>Текст фразы с подставленными аргументами.</summary>
    public string Message { get; init; }

    /// <summary>Точка для отметки проблемы на контуре.</summary>
    public CookieCutterPoint? At { get; init; }

    public string? Subject { get; init; }
    public double? Area { get; init; }
    public HandStampRelationObject? Target { get; init; }
    public IReadOnlyList<HandStampPart> Parts { get; init; }
    public string? ShortText { get; init; }
    public bool OnlyBorder { get; init; }
    public bool? FaceOver { get; init; }
    /// <summary>
    /// Recomputed from Message on each access, so an init change to Message also changes Head.
    /// </summary>
    public string Head => HandStampParameterResolver.Head(Message);
    public bool IsError => Level == "error";

    /// <summary>
    /// Returns the nine constructor values only; At, Parts and the other init-only properties are
    /// not part of deconstruction.
    /// </summary>
    public void Deconstruct(
        out string Code,
        out string NativeCode,
        out string Level,
        out string Tab,
        out string Group,
        out string? Field,
        out string PhraseKey,
        out IReadOnlyList<string> Args,
        out string Message)
    {
        Code = this.Code;
        NativeCode = this.NativeCode;
        Level = this.Level;
        Tab = this.Tab;
        Group = this.Group;
        Field = this.Field;
        PhraseKey = this.PhraseKey;
        Args = this.Args;
        Message = this.Message;
    }
}
