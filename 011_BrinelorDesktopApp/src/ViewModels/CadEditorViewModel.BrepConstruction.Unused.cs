/*
 * Builds a multi-line continuity summary from the current B-rep continuity report, or an empty
 * string when there is no report. The first line gives the sample count, bounds over every sample
 * for position, tangent angle and curvature, and an overall state. An optional distance line
 * follows, then one block per edge with its three check states and its G0, G1 and G2 levels.
 */
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using System.Numerics;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

// BrepContinuitySummary (moved unchanged from CadEditorViewModel.BrepConstruction.cs): read by no binding, view or code (CadEditorViewModel.BrepEngineering.cs only
// raised its change); written against another continuity report (edge.Samples/CertifiedContinuity/
// MaximumGeometricDistanceMillimeters, CadBrepBlendContinuity, lost helpers Bound/EdgeState/AppendEdgeLevel) that
// 023's DesktopCadBrepContinuityEdge (Points/Measurement) does not have.
public sealed partial class CadEditorViewModel : ObservableObject
{
    public string BrepContinuitySummary
    {
        get
        {
            if (CurrentBrepContinuity is not { } report)
            {
                return "";
            }
            var samples = report.Edges.SelectMany(edge => edge.Samples).Select(point => point.Sample).ToArray();
            // Failed wins if any sample fails any of the three checks, Proven needs every sample
            // to pass all three, and anything else is Unknown. Because All is true on empty
            // sequences, edges with no samples count as passing.
            var state = CadTexts[report.Edges.Any(edge => edge.Samples.Any(point => point.Sample.PositionState == CadSurfaceCheckState.Fail || point.Sample.TangentState == CadSurfaceCheckState.Fail || point.Sample.CurvatureState == CadSurfaceCheckState.Fail)) ? "Brep.Continuity.Failed"
                : report.Edges.All(edge => edge.Samples.All(point => point.Sample.PositionState == CadSurfaceCheckState.Pass && point.Sample.TangentState == CadSurfaceCheckState.Pass && point.Sample.CurvatureState == CadSurfaceCheckState.Pass)) ? "Brep.Continuity.Proven" : "Brep.Continuity.Unknown"];
            var summary = CadTexts.Format("Brep.Continuity.Summary",
                report.SamplesUsed,
                Bound(samples, sample => sample.PositionDeviationMillimeters),
                Bound(samples, sample => sample.TangentAngleDegrees),
                Bound(samples, sample => sample.CurvatureDeviationPerMillimeter),
                state);
            // This line is added only when every edge's certified continuity is below G0. It shows
            // the largest geometric distance across the edges, formatted as G6 in the current
            // culture.
            if (report.Edges.All(edge => edge.CertifiedContinuity < CadBrepBlendContinuity.G0))
            {
                summary += "\n" + CadTexts.Format("Brep.Continuity.Bound", report.Edges.Max(edge => edge.MaximumGeometricDistanceMillimeters).ToString("G6", System.Globalization.CultureInfo.CurrentCulture));
            }
            foreach (var edge in report.Edges)
            {
                // Single requires exactly one BrepEdges row for each report edge key; a missing or
                // duplicated key throws.
                var label = BrepEdges.Single(item => item.Edge.Key == edge.Key).Label;
                summary += "\n" + CadTexts.Format("Brep.Continuity.EdgeSamples", label,
                    EdgeState(edge, sample => sample.PositionState),
                    EdgeState(edge, sample => sample.TangentState),
                    EdgeState(edge, sample => sample.CurvatureState));
                // The levels are appended in G0, G1, G2 order, in millimetres, degrees and
                // per-millimetre.
                AppendEdgeLevel(ref summary, edge, "G0", "mm", sample => sample.PositionDeviationMillimeters);
                AppendEdgeLevel(ref summary, edge, "G1", "°", sample => sample.TangentAngleDegrees);
                AppendEdgeLevel(ref summary, edge, "G2", "mm⁻¹", sample => sample.CurvatureDeviationPerMillimeter);
            }
            return summary;
        }
    }
}
