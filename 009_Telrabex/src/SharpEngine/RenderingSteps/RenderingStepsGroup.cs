/*
 * A step that owns a child RenderingStepsList on the same SceneView; its own OnRun does nothing
 * and returns true. The two Raise methods let other code in the assembly fire the group's Before
 * and After events. Add and remove notifications and ToString walk the children through their
 * NextRenderingStep links, and disposal releases each direct child before the base disposal.
 */
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.RenderingSteps;

public class RenderingStepsGroup : RenderingStep
{
    public RenderingStepsList Children { get; private set; }


    public RenderingStepsGroup(RenderingStepsList parentRenderingStepsList, string name, string? description = null)
        : base(parentRenderingStepsList.SceneView, name, description)
    {
        Children = new RenderingStepsList(parentRenderingStepsList.SceneView);
    }

    protected override bool OnRun(RenderingContext renderingContext)
    {
        return true;
    }

    internal void RaiseBeforeRunningStep(RenderingContext context)
    {
        OnBeforeRunningStep(context);
    }

    internal void RaiseAfterRunningStep(RenderingContext context)
    {
        OnAfterRunningStep(context);
    }

    

    protected internal override void OnAddedToRenderingStepsList()
    {
        // We need to call all children OnAddedToRenderingStepsList
        for (var renderingStep = Children.FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            // Forwards the notification so steps inside the group hear it just as top-level steps
            // do.
            renderingStep.OnAddedToRenderingStepsList();
        }
    }

    protected internal override void OnRemovedFromRenderingStepsList()
    {
        for (var renderingStep = Children.FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            renderingStep.OnRemovedFromRenderingStepsList();
        }
    }
    
    public override string ToString()
    {
        var result = base.ToString();

        for (var renderingStep = Children.FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            result += ", " + renderingStep;

            // A child that is enabled inside a disabled group is marked too, for example:
            // RenderingStepsGroup: "G" - disabled, X: "A" - disabled.
            if (renderingStep.IsEnabled && !IsEnabled)
                result += " - disabled";
        }

        return result;
    }

    protected override void Dispose(bool disposing)
    {
        // Only direct children are released, and this happens whatever the value of disposing; a
        // nested group releases its own children in its own Dispose.
        Children.ForEach(renderingStep => renderingStep.ReleaseResources(), executeForAllChildrenLevels: false);
        base.Dispose(disposing);
    }
}
