/*
 * Holds one resolved bookmark selection: the parsed values, the raw input strings, one spec per
 * section and the lists of field, dormant and content errors. The derived flags sort FieldErrors
 * by the dependency tag that BookmarkTemplateDefinition.FieldDependency returns ("geo", "ref" or
 * "chk") and scan Issues by code. Chain, chain input and radius errors are handed to
 * BookmarkParameterResolver, passing this record. Field merges these sources into a state for one
 * key.
 */
using System.Diagnostics.CodeAnalysis;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Templates;

/// <summary>
/// Bookmark 선택값의 순수 계층 판정 모델이다. 계산은 기존 chain.py 수식만 재표현하며, 여기서
/// DXF 엔티티나 view/check/link/preview 파일을 만들지는 않는다.
/// </summary>
public sealed record BookmarkSpec(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string> Raw,
    string Preset,
    string Style,
    BookmarkStyle StyleKind,
    IReadOnlyList<string> Members,
    double L,
    double Ts,
    double M,
    BookmarkSlipSpec Slip,
    BookmarkHeadSpec Head,
    BookmarkSlotSpec Slot,
    BookmarkReliefSpec Relief,
    BookmarkBorderSpec Border,
    BookmarkNameSpec Name,
    string Layout,
    BookmarkArtSpec Art,
    BookmarkPageSpec Page,
    BookmarkMotionSpec Motion,
    BookmarkOutputSpec Output,
    BookmarkTraceSpec Trace,
    IReadOnlyList<string> ActiveKeys,
    IReadOnlyList<(string Key, string Message)> FieldErrors,
    IReadOnlyList<(string Key, string Message)> DormantErrors,
    IReadOnlyList<(string Key, string Message)> ContentErrors,
    IReadOnlyList<BookmarkBasicIssue> Issues)
{
    public bool IsS01 => StyleKind == BookmarkStyle.S01;
    public bool IsS03 => StyleKind == BookmarkStyle.S03;
    /// <summary>
    /// Every style except S01 has a head.
    /// </summary>
    public bool HasHead => StyleKind != BookmarkStyle.S01;
    public bool Neg => Relief.Neg;
    public bool TextOn => Name.On;
    /// <summary>
    /// Content counts as on when any one of the name, art or border sections is on.
    /// </summary>
    public bool ContentOn => Name.On || Art.On || Border.On;
    public IReadOnlySet<string> TextSlots => Name.Slots;

    /// <summary>
    /// A03 chain 계산에 넘길 수치만 남긴 불변 스냅샷.
    /// </summary>
    public BookmarkChainInput ChainInput => BookmarkParameterResolver.ChainInput(this);
    /// <summary>
    /// These getters call the resolver again on every read, so cache the result when it is used
    /// repeatedly.
    /// </summary>
    public BookmarkChain Chain => BookmarkParameterResolver.Chain(this);
    public IReadOnlyList<BookmarkRadiusError> RadiusErrors =>
        BookmarkParameterResolver.RadiusErrors(this);

    /// <summary>
    /// A "range" issue blocks geometry only when its field is a content key. For example, a range
    /// issue on a key outside ContentKeys leaves this true.
    /// </summary>
    public bool GeometryReady =>
        !FieldErrors.Any(e => BookmarkTemplateDefinition.FieldDependency(e.Key) == "geo")
        && !Issues.Any(i => i.Code is "txtLong" or "textHOrder"
            or "thickOrder" or "rampOver" or "headNarrow" or "ovOver"
            or "stripNone" or "slotShort" or "slotRc" or "rcOver")
        && !Issues.Any(i => i.Code == "range" && i.Field is { } f
            && BookmarkTemplateDefinition.ContentKeys.Contains(f));

    public IReadOnlyList<string> ReferenceErrors =>
        FieldErrors.Where(e => BookmarkTemplateDefinition.FieldDependency(e.Key) == "ref")
            .Select(e => e.Key).ToList();
    public IReadOnlyList<string> ViewErrors => Motion.InputErrors;
    public IReadOnlyList<string> CheckErrors =>
        FieldErrors.Where(e => BookmarkTemplateDefinition.FieldDependency(e.Key) == "chk")
            .Select(e => e.Key).ToList();
    /// <summary>
    /// Shares Motion.InputErrors with ViewErrors, so any view input error also blocks the page.
    /// </summary>
    public bool PageReady => Page.Known && Motion.InputErrors.Count == 0;

    /// <summary>
    /// GeometryReady spells out its own code list, these eight plus txtLong and textHOrder, so
    /// editing this array does not change GeometryReady.
    /// </summary>
    public static IReadOnlyList<string> CombinationCodes { get; } =
        new[] { "thickOrder", "rampOver", "headNarrow", "ovOver", "stripNone", "slotShort", "slotRc", "rcOver" };

    public BookmarkFieldState Field(string key)
    {
        var raw = Raw.TryGetValue(key, out var value) ? value : null;
        // A missing key makes FirstOrDefault return a default tuple whose Message is null, so the
        // search falls through to DormantErrors; an active field error wins.
        var fieldError = FieldErrors.FirstOrDefault(e => e.Key == key).Message
            ?? DormantErrors.FirstOrDefault(e => e.Key == key).Message;
        // The raw string, when present, takes precedence over the parsed Values entry.
        var numeric = raw is null
            ? BookmarkParameterResolver.N(Values, key)
            : BookmarkParameterResolver.ParseNumber(raw);
        return new BookmarkFieldState(key, ActiveKeys.Contains(key),
            BookmarkTemplateDefinition.FieldDependency(key), numeric, raw, fieldError);
    }
}
