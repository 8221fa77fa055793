/*
 * Records that hold the bounding boxes of a split collar's components, members and poses, plus the
 * result that bundles them with a size report and issues. The result derives its product size,
 * pass state and product part names from those stored lists and the product box rather than
 * storing them.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// One member part together with its swept mesh.
public sealed record SplitCollarEnvelopeMember(
    string Role,
    CadMeshData Mesh);

/// <summary>
/// InProduct decides whether this component's Name appears in the result's ProductParts.
/// </summary>
public sealed record SplitCollarEnvelopeComponent(
    string Key,
    string Name,
    CadPartPurpose Role,
    HandStampBox3 Box,
    bool InProduct);

public sealed record SplitCollarMemberEnvelope(
    string Role,
    HandStampBox3 Box)
{
    public IReadOnlyList<double> Size => Box.Size;
}

public sealed record SplitCollarPoseEnvelope(
    string Role,
    string PoseId,
    string PoseName,
    IReadOnlyList<double> Matrix,
    HandStampBox3 Box)
{
    public IReadOnlyList<double> Size => Box.Size;
}

/// The envelope: the per-component boxes, the product box, the per-member and
/// per-pose boxes, the size report and the issues found.
public sealed record SplitCollarEnvelopeResult(
    IReadOnlyList<SplitCollarEnvelopeComponent> Components,
    HandStampBox3? ProductBox,
    IReadOnlyList<SplitCollarMemberEnvelope> Members,
    IReadOnlyList<SplitCollarPoseEnvelope> Poses,
    EngineeringSizeReport Report,
    IReadOnlyList<SplitCollarIssue> Issues)
{
    /// <summary>
    /// With no product box, the size reads as three zeros instead of null.
    /// </summary>
    public IReadOnlyList<double> ProductSize => ProductBox?.Size ?? new[] { 0d, 0d, 0d };

    /// <summary>
    /// Only error issues fail the result, so warnings alone or an empty list still give true.
    /// </summary>
    public bool Ok => !Issues.Any(i => i.IsError);

    public IReadOnlyList<string> ProductParts
    {
        get
        {
            var parts = new List<string>();
            // Names keep component order, and duplicate names are kept.
            parts.AddRange(Components.Where(c => c.InProduct).Select(c => c.Name));
            return parts.AsReadOnly();
        }
    }
}
