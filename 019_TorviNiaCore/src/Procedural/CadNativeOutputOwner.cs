namespace TorviNia.Core.Procedural;

/// <summary>
/// One distinct output identity (<see cref="ItemId"/>) a <see cref="CadFeatureNode"/> can emit, and which
/// node owns it. <see cref="NodeId"/> names the owning node; <see cref="Role"/> names the body's
/// structural role; <see cref="OutputReference"/> is the format-local identifier of the output.
/// </summary>
public sealed record CadNativeOutputOwner(
    string NodeId,
    string Role,
    string OutputReference,
    Guid ItemId);
