/*
 * Holds one warning record plus a static evaluator. MeshFailureSourceKey chooses a message key
 * that names the origin of the visible solid meshes. Evaluate turns print issues into warning
 * findings.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One human-safe warning derived from a canonical CAD issue.</summary>
public sealed record CadOutputFinding(
    PrintIssueKind Kind,
    CadOutputFindingSeverity Severity,
    string Message);

/// <summary>Presentation-independent interpretation of promoted CAD checks.</summary>
public static class CadOutputPolicyEvaluator
{
    /// <summary>Names the evidenced origin of the mesh under CAD print validation.</summary>
    public static string MeshFailureSourceKey(CadDocument document)
    {
        // Only visible solids are weighed, so hidden solids and holes never affect the chosen key.
        var generated = document.Objects
            .Where(o => o.IsVisible && o.Role == CadObjectRole.Solid)
            .ToArray();
        // When DesignData is null the set is empty. Only templates whose catalog key starts with
        // "builtin:" count.
        var templateIds = document.DesignData?.DesignSemantics.Templates
            .Where(t => t.CatalogKey.StartsWith("builtin:", StringComparison.Ordinal))
            .SelectMany(t => t.ObjectIds)
            .ToHashSet() ?? [];
        // The template test runs first, so solids listed both in templates and in imports report
        // as template. With no visible solids, neither test passes and the generated key is
        // returned.
        if (generated.Length > 0 && generated.All(o => templateIds.Contains(o.Id)))
            return "Cad.Error.TemplateMeshSource";
        var importedIds = document.DesignData?.DesignSemantics.Imports
            .SelectMany(i => i.ObjectIds).ToHashSet() ?? [];
        return generated.Length > 0 && generated.All(o => importedIds.Contains(o.Id))
            ? "Cad.Error.ImportedMeshSource"
            : "Cad.Error.GeneratedMeshSource";
    }

    public static IReadOnlyList<CadOutputFinding> Evaluate(
        CadOutputIntent intent,
        IEnumerable<PrintIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // The intent is only validated. Every issue becomes a Warning finding, in input order,
        // whatever the intent.
        if (!Enum.IsDefined(intent)) throw new ArgumentOutOfRangeException(nameof(intent));
        return issues
            .Select(issue => new CadOutputFinding(issue.Kind, CadOutputFindingSeverity.Warning, issue.Message))
            .ToArray();
    }
}
