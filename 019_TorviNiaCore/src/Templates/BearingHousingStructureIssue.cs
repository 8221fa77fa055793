namespace TorviNia.Core.Templates;

/// <summary>
/// Nález profilu pro panel „Další varianta“. <see cref="Hard"/> označuje
/// blokující nález.
/// </summary>
public sealed record BearingHousingStructureIssue(
    string Code,
    string Message,
    bool Hard);
