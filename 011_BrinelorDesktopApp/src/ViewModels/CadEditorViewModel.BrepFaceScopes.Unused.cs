// Left out of the build (011_remove.txt): decompiler closure class BrepEdgeVisualScope, moved unchanged from
// CadEditorViewModel.BrepFaceScopes.cs: named nowhere (e3c's decision-1 rule); it calls IsRoundPreviewEdge, which no part has.
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using DesktopCad = Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Holds the source, owning view model, transform and edge numbering that the per-edge
    /// callbacks share when they turn edge choice rows into selection visuals for one B-rep object.
    /// </summary>
    sealed class BrepEdgeVisualScope
    {
        public CadBrepObjectSource source;
        public CadEditorViewModel owner;
        public Matrix4x4 matrix;
        public Dictionary<string, int> numbers;
        public bool MatchesObject(TorviNia.Core.Models.CadObject x) => x.Id == source.ObjectId;
        public Brinelor.Desktop.App.Controls.BrepTopologySelectionVisual CreateEdgeVisual(BrepEdgeChoice row)
        {
            // An edge is drawn highlighted when its row is selected, or when it is a fillet or
            // round preview edge. Its display polyline is mapped through the matrix point by
            // point.
            var v = new Brinelor.Desktop.App.Controls.BrepTopologySelectionVisual(source.ObjectId, owner._brepSelection.SourceFingerprint, row.Edge.Key, row.Edge.DisplayPolyline.Select(TransformPoint).ToArray(), row.IsSelected || owner.IsFilletPreviewEdge(row.Edge.Key) || owner.IsRoundPreviewEdge(row.Edge))
            {
                Number = numbers.TryGetValue(row.Edge.Key, out var number)
                ? number
                : null,
                Label = owner.DescribeBrepEdgeForPick(row)
            };
            return v;
        }
        /// <summary>
        /// Coordinates are narrowed to float before the transform.
        /// </summary>
        public Vector3 TransformPoint(CadVector3 p) => Vector3.Transform(new Vector3((float)p.X, (float)p.Y, (float)p.Z), matrix);
    }
}
