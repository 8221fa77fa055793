/*
 * Converts between a printer build volume and the reference-workspace snapshot kept in a CAD
 * project, and formats the volume for display.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

internal static class AiCadBuildSpaces
{
    public static CadReferenceWorkspaceSnapshot Workspace(CadBuildSpace space)
    {
        space.Validate();
        // Validate runs first, so only a checked space becomes a printer-profile workspace; the
        // last two fields stay null.
        return new(CadReferenceWorkspaceMode.PrinterProfile, space.Name, space.Width, space.Depth, space.Height, null, null);
    }

    public static CadBuildSpace? FromSnapshot(CadProjectSnapshot? snapshot)
    {
        CadReferenceWorkspaceSnapshot? workspace = snapshot?.AuthoringContext.ReferenceWorkspace;
        // A missing snapshot or an unbounded workspace yields null.
        return workspace is { IsBounded: true }
            ? new(workspace.DisplayName, workspace.Width!.Value, workspace.Depth!.Value, workspace.Height!.Value)
            : null;
    }

    /// <summary>
    /// For example, Mini with 180, 180 and 200 gives "Mini · 180 × 180 × 200 mm".
    /// </summary>
    public static string Label(CadBuildSpace space) =>
        $"{space.Name} · {space.Width:g} × {space.Depth:g} × {space.Height:g} mm";
}
