namespace TorviNia.Core.Templates;

/// <summary>
/// Результат dry-run валидации смены типа: ключ, заголовок, строки для человека и черновик значений.
/// <see cref="DormantRaw"/> и <see cref="ReplacedRaw"/> по умолчанию пусты.
/// </summary>
public sealed record BushingSwitchPlan(
    string Key,
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft)
{
    /// <summary>
    /// Starts true, so a plan built without setting Ok counts as passing; only an explicit init to
    /// false marks the dry run as failed.
    /// </summary>
    public bool Ok { get; init; } = true;

    /// <summary>
    /// Empty by default rather than null, so readers can enumerate DormantRaw without a null check.
    /// </summary>
    public IReadOnlyList<string> DormantRaw { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Same empty default as DormantRaw, so ReplacedRaw is never null unless set to null
    /// explicitly.
    /// </summary>
    public IReadOnlyList<string> ReplacedRaw { get; init; } = Array.Empty<string>();

    /// <summary>Члены шаблона (<see cref="BushingTemplateDefinition.Members"/>).</summary>
    public static IReadOnlyList<string> Members => BushingTemplateDefinition.Members;
}

/// <summary>
/// Итог пробного обхода: <see cref="Envelope"/> — габарит, <see cref="ErrorCount"/> — сколько
/// вариантов не собралось.
/// </summary>
public sealed record BushingSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    int ErrorCount);

/// <summary>
/// Структурная проблема выбранной версии. Коды <c>structBad</c>, <c>srcModel</c> и
/// <c>srcMissing</c> закрывают врата (<see cref="Gate"/>).
/// </summary>
public sealed record BushingStructureIssue(
    string Code,
    string Message,
    string Field,
    bool Hard = true)
{
    /// <summary>Проблема из тех, что закрывают врата.</summary>
    public bool Gate => Code is "structBad" or "srcModel" or "srcMissing";
}

/// <summary>
/// Одна проваленная ячейка версии.
/// </summary>
public sealed record BushingFieldError(
    string Key,
    string Layer,
    string Reason,
    string Message,
    string Raw)
{
    /// <summary>
    /// Constant shared by every field error, unlike BushingStructureIssue, where the code varies
    /// per instance and decides Gate.
    /// </summary>
    public const string Code = "range";

    /// <summary>Слой зависимости поля по его ключу.</summary>
    public string Dependency => BushingTemplateDefinition.FieldDependency(Key);

    /// <summary>Проваленное поле геометрии (<c>"geo"</c>) останавливает построение.</summary>
    public bool StopsGeometry => Dependency == "geo";
}
