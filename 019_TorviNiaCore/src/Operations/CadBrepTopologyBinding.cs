/*
 * Identifies where a topology element came from and binds its member list to one project item
 * revision and confirmation.
 */
namespace TorviNia.Core.Operations;

public sealed record CadBrepTopologyOrigin(
    string NodeId,
    Guid InstanceId,
    string OutputRole,
    string ElementRole);

public sealed record CadBrepTopologyBinding(
    Guid ProjectId,
    Guid ItemId,
    long Revision,
    CadBrepTopologyOrigin Origin,
    IReadOnlyList<string> Members,
    Guid ConfirmationId);
