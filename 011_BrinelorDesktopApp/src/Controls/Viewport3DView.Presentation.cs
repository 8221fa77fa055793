/*
 * Fades the rendered nodes under a root group by moving them onto the scene's background rendering
 * layer and scaling material opacity or line alpha. Each change records an undo action so Restore
 * can put everything back. Apply and Restore share the undo list and current opacity, and Apply
 * restores before fading again, so fades never compound.
 */
namespace Brinelor.Desktop.App.Controls;

internal sealed class RotationPlatePresentation
{
    private readonly Telrabex.SharpEngine.Scene _scene;
    private readonly Telrabex.SharpEngine.SceneNodes.GroupNode _root;
    /// <summary>
    /// Undo actions, one per changed property, replayed in insertion order by Restore.
    /// </summary>
    private readonly List<Action> _restore = new();
    /// <summary>
    /// Opacity currently applied; 1.0 means nothing is faded.
    /// </summary>
    private double _opacity = 1.0;

    public RotationPlatePresentation(Telrabex.SharpEngine.Scene scene, Telrabex.SharpEngine.SceneNodes.GroupNode root)
    {
        _scene = scene;
        _root = root;
    }

    internal void Apply(double opacity)
    {
        var backgroundLayer = _scene.BackgroundRenderingLayer;
        if (backgroundLayer is null)
        {
            return;
        }

        // Same value is a no-op; otherwise earlier changes are undone first so scaling starts from
        // original values, e.g. 0.5 then 0.25 gives original×0.25, not 0.125.
        if (_opacity == opacity)
        {
            return;
        }

        Restore();
        // Opacity of 1.0 or more just leaves the originals restored.
        if (opacity >= 1.0)
        {
            return;
        }

        _opacity = opacity;
        var originalClear = backgroundLayer.ClearDepthStencilBufferAfterRendering;
        _restore.Add(() => backgroundLayer.ClearDepthStencilBufferAfterRendering = originalClear);
        backgroundLayer.ClearDepthStencilBufferAfterRendering = true;

        // Materials already faded, since nodes may share one; without this a shared material at
        // 0.5 would drop to 0.25 and its second undo entry would put back the faded value.
        var materials = new HashSet<Telrabex.SharpEngine.Materials.Material>();
        foreach (var node in _root.GetAllChildren<Telrabex.SharpEngine.SceneNodes.RenderedNode>())
        {
            var originalLayer = node.CustomRenderingLayer;
            _restore.Add(() => node.CustomRenderingLayer = originalLayer);
            node.CustomRenderingLayer = backgroundLayer;

            if (node is Telrabex.SharpEngine.SceneNodes.ModelNode model)
            {
                FadeSceneMaterial(model.Material);
                FadeSceneMaterial(model.BackMaterial);
            }
            else if (node is Telrabex.SharpEngine.SceneNodes.LineBaseNode line)
            {
                FadeSceneMaterial(line.Material);
            }
        }

        void FadeSceneMaterial(Telrabex.SharpEngine.Materials.Material? material)
        {
            if (material is null || !materials.Add(material))
            {
                return;
            }

            if (material is Telrabex.SharpEngine.Materials.IDiffuseMaterial diffuse)
            {
                var original = diffuse.Opacity;
                _restore.Add(() => diffuse.Opacity = original);
                diffuse.Opacity = original * (float)opacity;
                return;
            }

            if (material is Telrabex.SharpEngine.Materials.LineBaseMaterial line)
            {
                var original = line.LineColor;
                _restore.Add(() => line.LineColor = original);
                var color = original;
                color.Alpha *= (float)opacity;
                line.LineColor = color;
            }
        }
    }

    internal void Restore()
    {
        foreach (var restore in _restore)
        {
            restore();
        }

        _restore.Clear();
        // Resets so the next Apply with any value below 1.0 is not skipped as unchanged.
        _opacity = 1.0;
    }
}
