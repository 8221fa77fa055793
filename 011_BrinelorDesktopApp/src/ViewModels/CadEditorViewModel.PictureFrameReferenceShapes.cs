using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.PictureFrame;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The reference shapes of the picture-frame dimensions: the photo, sheet, screws, nuts, wall and desk
    /// drawn by PictureFrameOverlay (its style is the tone). The filled desk bump stands on the desk, not
    /// on the frame, so it counts as world-fixed and is never cut by a section plane.
    /// </summary>
    private static IEnumerable<(CadVector3[] Pts, bool Closed, string? Lbl, string? Tone, bool World)>
        PictureFrameReferenceShapes(PictureFrameModel model, string viewMode, int progress)
        => PictureFrameOverlay(model, viewMode, progress).Select(s => (s.Points, s.Closed, s.Label, s.Style, s.Fill));
}

/// <summary>Section-plane side test for drawing references in section view.</summary>
internal static class PictureFrameSectionPlaneSide
{
    /// <summary>
    /// True on the kept side: 016 PictureFrameGenerator.BuildSection cuts away the half-space on the
    /// negative side of the plane normal (normal · p &lt; D), so points with normal · p &gt;= D stay.
    /// </summary>
    public static bool Keep(this PictureFrameSectionPlane plane, CadVector3 point)
        => plane.Normal.X * point.X + plane.Normal.Y * point.Y + plane.Normal.Z * point.Z >= plane.D - PictureFrameReferences.Eps;
}
