namespace TorviNia.Core.Templates;

/// <summary>구성원 수의 변화와 구성원마다의 앞뒤 값.</summary>
public sealed record HolidayPendantVersionPlan(int InstanceFrom, int InstanceTo, IReadOnlyDictionary<string, (int Before, int After, bool HasModule)> Members);

/// <summary>파일 한 개에 적용할 이름·규칙 옮김.</summary>
public sealed record HolidayPendantMigration(string At, string How, int? RuleFrom, int RuleTo, int InstanceFrom, int InstanceTo, IReadOnlyDictionary<string, (string? Old, string New, bool HasModule, int Before, int After)> Members);
