/*
 * Immutable record for one split-collar output member. Its required init properties must all be
 * set in the object initializer. Name is derived from Role through RoleName, and Envelope and
 * Direction are read from Placement and Transform.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarOutputMember
{
    public required string Role { get; init; }
    public string Name => SplitCollarTemplateDefinition.RoleName(Role);
    public Guid? ItemId { get; init; }
    public int? MemberVersion { get; init; }
    public required string Signature { get; init; }
    public required IReadOnlyList<double> MemberEnvelope { get; init; }
    public required SplitCollarOutputTransform Transform { get; init; }
    public required SplitCollarOutputPlacement Placement { get; init; }
    public required SplitCollarProductCheck Product { get; init; }
    public required SplitCollarDeviceEligibility Eligibility { get; init; }
    public required SplitCollarOutputCondition Condition { get; init; }
    public required string OutputPoseFingerprint { get; init; }
    public required string ProjectPoseFingerprint { get; init; }
    /// <summary>
    /// Reads the placement's envelope, not MemberEnvelope, and yields null if Placement was
    /// initialized to null.
    /// </summary>
    public IReadOnlyList<double> Envelope => Placement?.Envelope;
    public string Direction => Transform.Direction;
}
