/*
 * Holds the state used to turn desk tray template points into viewport dimensions: each point goes
 * through map into world space, and linear dimensions, callouts and references are built from the
 * mapped points. map and items must be set before any Add or ToWorld call.
 */
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // The dimension state BuildDeskTrayDimensions (CadEditorViewModel.DeskTrayItemCard.cs) fills: template points go straight through the
    // world mapping (the tray has no member matrix, so reference and member points map alike), in the
    // KnobPullDimensionBuilder (CadEditorViewModel.KnobPullKeyboardSteps.cs) form; a callout is the leader-with-text (Diameter) item.
    private sealed class PpDesignDimensions
    {
        public string region = null!;
        public TemplateWorldMapping? map;
        public bool scaled;
        public List<ViewportDimension> items = null!;
        public double t;

        internal Vector3 WorldPoint((double X, double Y, double Z) p) => map!.Point(p.X, p.Y, p.Z);

        internal void AddLinear(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal, bool isReference)
        {
            var start = WorldPoint(a);
            var end = WorldPoint(b);
            // End points less than 0.0001 apart in world space add no dimension.
            if (Vector3.Distance(start, end) < 0.0001) return;
            // The offset is added to a before mapping, so the direction follows the world mapping
            // and not the template axes.
            var direction = WorldPoint((a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z)) - start;
            // The label shows the measured world length; when scaled is set, the nominal value is
            // appended through the scaled suffix.
            var label = name + " " + TrayMm(Vector3.Distance(start, end)) + " mm"
                + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", TrayMm(nominal)) : "");
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, direction, label, id));
        }

        /// <summary>
        /// A callout is a Diameter item running from at to toward, with a zero direction.
        /// </summary>
        internal void AddCallout(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward,
            string text, bool isReference) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, WorldPoint(at), WorldPoint(toward),
                Vector3.Zero, text, id));

        internal Vector3[] ToWorld(IEnumerable<(double X, double Y, double Z)> points) => points.Select(WorldPoint).ToArray();

        /// <summary>
        /// The ring is mapped point by point, keeping its closed flag and role.
        /// </summary>
        internal ViewportReference ToReference(((double X, double Y, double Z)[] Ring, bool Closed, string Role) reference) =>
            new(ToWorld(reference.Ring), reference.Closed, reference.Role);
    }
}
