/*
 * Named group of workspace objects, listing its members by object id.
 */
namespace Brinelor.Desktop.Workspace;

public sealed record WorkspaceObjectGroup(
    Guid Id,
    string Name,
    IReadOnlyList<Guid> MemberObjectIds);
