namespace TorviNia.Core.Templates;

/// <summary>План перехода между версиями: экземпляр и член «откуда» и «куда».</summary>
/// <param name="IdentityOnly">Переход только тождественный.</param>
public sealed record BushingVersionPlan(
    int InstanceFrom,
    int InstanceTo,
    int MemberFrom,
    int MemberTo,
    bool IdentityOnly)
{
    /// <summary>Сменился экземпляр или член.</summary>
    public bool Changed => InstanceTo != InstanceFrom || MemberTo != MemberFrom;

    /// <summary>Сменился член (<c>MemberFrom != MemberTo</c>).</summary>
    public bool MemberChanged => MemberTo != MemberFrom;
}

/// <summary>Результат мягкого переноса значений между версиями одного класса.</summary>
/// <param name="Values">Перенесённые значения.</param>
/// <param name="Changed">Был ли реальный переход.</param>
/// <param name="Notes">Сводка «что перешло впрямую, что по умолчанию».</param>
public sealed record BushingMigration(
    Dictionary<string, TemplateParameterValue> Values,
    bool Changed,
    IReadOnlyList<string> Notes);
