/*
 * Builds the text comparing what the selected B-rep node is bound to in the source program with
 * what is selected now, labelled as revision R going to R+1. Face-based kinds (faceFillet,
 * fullRound, cornerSetback) compare faces, and every other kind compares edges. A controlledFillet
 * also adds its stop edges and the fillet preview text, and a variableFillet adds its start face.
 * The result is an empty string unless the rebinding scope is current, a source exists and a
 * rebind query is set.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Update.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using SkiaSharp;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

// BrepRebindingComparison (moved unchanged from CadEditorViewModel.BrepRebinding.cs): read by no binding, view or code (CadEditorViewModel.BrepRebinding.cs only
// raised its change); it needs lost local helpers DescribeFaceRole/DescribeEdgeRole and edge Instance/Role members
// that 023's DesktopCadBrepEdge (Key/Faces/...) does not have.
public sealed partial class CadEditorViewModel : ObservableObject
{
    public string BrepRebindingComparison
    {
        get
        {
            if (!RebindingScopeCurrent || CurrentBrepSource is not { } source || _brepRebindQuery is null)
            {
                return "";
            }

            var program = source.ReadProgram();
            // Single throws unless exactly one program node has the selected id.
            var target = program.Nodes.Single(x => x.Id == SelectedBrepNode.Value);
            var current = JsonSerializer.Deserialize<CadBrepProgram>(source.BuiltSourceJson, BrepOptions);
            // Maps each instance to a node id, with the last node per instance winning; program
            // nodes come after the built ones, so their ids override.
            var names = current.Nodes.Concat(program.Nodes)
                .GroupBy(x => x.Instance).ToDictionary(x => x.Key, x => x.Last().Id);
            if (target.Kind is "faceFillet" or "fullRound"
                or "cornerSetback")
            {
                // Old faces come from the node's faces parameter in stored order, and new faces
                // from the current round-face selection; both are joined with arrows.
                var oldFaces = string.Join(" → ",
                    target.Parameters.GetProperty("faces").EnumerateArray().Select(face =>
                        DescribeFaceRole(face.GetProperty("instance").GetGuid(),
                            face.GetProperty("role").GetString())));
                var newFaces = string.Join(" → ",
                    SelectedBrepRoundFaces.Select(face => DescribeFaceRole(face.Instance, face.Role)));
                // Face comparisons label the node by its bare id, while edge comparisons use
                // DescribeBrepNode.
                return CadTexts.Format("Brep.Rebind.Comparison", target.Id,
                    program.Revision, program.Revision + 1, oldFaces,
                    newFaces.Length == 0 ? CadTexts["Brep.Rebind.None"] : newFaces);
            }
            // Old edges are read from the edges parameter, and new edges from the selected rows in
            // row order.
            var oldEdges = string.Join("; ",
                target.Parameters.GetProperty("edges").EnumerateArray().Select(edge =>
                    DescribeEdgeRole(edge.GetProperty("instance").GetGuid(),
                        edge.GetProperty("role").GetString())));
            var newEdges = BrepEdges.Where(x => x.IsSelected)
                .Select(x => DescribeEdgeRole(x.Edge.Instance, x.Edge.Role)).ToArray();
            // An empty new selection shows the None text; the old side is shown as joined, even
            // when empty.
            var comparison = CadTexts.Format("Brep.Rebind.Comparison", DescribeBrepNode(target.Id, target.Kind),
                program.Revision, program.Revision + 1, oldEdges,
                newEdges.Length == 0 ? CadTexts["Brep.Rebind.None"] : string.Join("; ", newEdges));
            if (target.Kind == "controlledFillet")
            {
                // Here both sides of the stop list fall back to None when empty, and the fillet
                // preview text follows on its own line.
                var oldStops = string.Join("; ",
                    target.Parameters.GetProperty("stopEdges").EnumerateArray().Select(edge =>
                        DescribeEdgeRole(edge.GetProperty("instance").GetGuid(),
                            edge.GetProperty("role").GetString())));
                var newStops = string.Join("; ", BrepFilletStops.Where(x => x.IsStop).Select(x => x.Label));
                comparison += "\n" + CadTexts["Brep.Fillet.Stops"] + ": "
                    + (oldStops.Length == 0 ? CadTexts["Brep.Rebind.None"] : oldStops) + " → "
                    + (newStops.Length == 0 ? CadTexts["Brep.Rebind.None"] : newStops)
                    + "\n" + BrepFilletPreviewText;
            }
            if (target.Kind == "variableFillet")
            {
                // The old start face is read from startFace; with no current start, None is shown.
                var oldStart = target.Parameters.GetProperty("startFace");
                comparison += "\n" + CadTexts["Brep.Variable.Start"] + ": "
                    + DescribeFaceRole(
                        oldStart.GetProperty("instance").GetGuid(),
                        oldStart.GetProperty("role").GetString())
                    + " → " + (SelectedBrepVariableStart?.Label
                        ?? CadTexts["Brep.Rebind.None"]);
            }
            return comparison;
        }
    }
}
