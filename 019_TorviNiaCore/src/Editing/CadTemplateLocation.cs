using TorviNia.Core.Templates;

namespace TorviNia.Core.Editing;

/// <summary>
/// Where a template instance sits in the procedural program: its node and the objects it outputs
/// by role.
/// </summary>
public sealed record CadTemplateLocation(
    string NodeId,
    Guid InstanceId,
    string TemplateId,
    CadTemplateInstance? Template,
    CadPartSetTemplateInstance? PartSet,
    IReadOnlyDictionary<string, Guid> ObjectIds);
