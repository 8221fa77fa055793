using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// The evaluated stroke: its runs, endpoint classes and poses, path alignment,
/// opening and the paper runs. Post-level data, no layer reference.
/// </summary>
public sealed record StencilStrokeResult(
    int Index,
    StencilPathStroke Stroke,
    StencilStrokeRuns Runs,
    StencilPenClass StartClass,
    StencilPenClass EndClass,
    StencilPenPose StartPose,
    StencilPenPose EndPose,
    StencilPathAlign Align,
    string Opening,
    IReadOnlyList<StencilPaperRun> Paper);
