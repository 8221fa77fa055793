/*
 * Immutable records for a bushing manifest: a bill of materials with structured and text lines,
 * install details and limits, and an issue whose unconfirmed flag can fall back to the template
 * definition.
 */
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.Bushing;

public sealed record BushingManifestBom(
    string Instance,
    string Name,
    IReadOnlyList<string> PrintedMembers,
    IReadOnlyList<EngineeringBomLine> Purchased,
    IReadOnlyList<EngineeringBomLine> References,
    IReadOnlyList<string> PurchasedText,
    IReadOnlyList<string> ReferenceText,
    string Product,
    string InstallPlan,
    string InstallResult,
    IReadOnlyList<string> Limits);

public sealed record BushingManifestIssue(
    string Code,
    string Level,
    string Message,
    bool? Unconfirmed = null)
{
    public bool IsUnconfirmed
    {
        get
        {
            // An explicit false also wins here; only null defers to the definition lookup by code.
            if (Unconfirmed is not null)
            {
                return Unconfirmed.Value;
            }

            var issue = BushingTemplateDefinition.Issue(Code);
            return issue?.Unconfirmed == true;
        }
    }
}
