namespace TorviNia.Core.Templates;

/// <summary>What will happen to make the pipe's compiled state match the flower's own schema.</summary>
public sealed record FlowerFrogVersionPlan(
  int InstanceFrom,
  int InstanceTo,
  IReadOnlyDictionary<string, (int From, int To, bool Added)> Members);

/// <summary>The goal for one gap in a chain of grow rules — legible without reading the pipe source.</summary>
public sealed record FlowerFrogMigration(
  string At,
  string How,
  int? RuleFrom,
  int RuleTo,
  int InstanceFrom,
  int InstanceTo,
  IReadOnlyDictionary<string, (string From, string To, bool Same, int Floor, int Instance)> Members);
