/*
 * Base class for one step of a scene view's rendering pipeline. Steps are linked through
 * PreviousRenderingStep, NextRenderingStep and StepsList, whose setters are internal to the
 * assembly, and setting StepsList fires OnLoaded or OnUnloaded. Run skips a disabled step, raises
 * BeforeRunningStep, marks itself as the context's current step around the subclass's OnRun,
 * raises AfterRunningStep, and returns OnRun's result so the caller knows whether to go on.
 * Disposing takes the step out of its list.
 */
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;

namespace Telrabex.SharpEngine.RenderingSteps;

public abstract class RenderingStep : ComponentBase, IDisposable
{
    public SceneView SceneView { get; }

    // used by RenderingStepsList to set the list when this step is added to the list
    internal RenderingStepsList? StepsList
    {
        get => _renderingStepsList;
        set
        {
            // Assigning the same list returns early, so the hooks fire only on a change; moving
            // straight from one list to another calls OnLoaded without OnUnloaded.
            if (_renderingStepsList == value)
                return;

            _renderingStepsList = value;
            
            if (value != null)
                OnLoaded();
            else
                OnUnloaded();
        }
    }


    // IsEnabled - if false then this RenderingStep is skipped
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // OnIsEnabledChanged runs only when the value actually flips.
            if (_isEnabled == value)
                return;

            _isEnabled = value;
            OnIsEnabledChanged();
        }
    }


    // Read only string that can give some additional information about this rendering step
    public string? Description => _description;


    public RenderingStep? PreviousRenderingStep
    {
        get => _previousRenderingStep;
        internal set => _previousRenderingStep = value;
    }

    public RenderingStep? NextRenderingStep
    {
        get => _nextRenderingStep;
        internal set => _nextRenderingStep = value;
    }


    private RenderingStepsList? _renderingStepsList;
    private bool _isEnabled;
    private readonly string? _description;
    private RenderingStep? _previousRenderingStep, _nextRenderingStep;

    protected RenderingStep(SceneView sceneView, string name, string? description = null) : base(name)
    {
        // The step needs a scene view that exists and is not disposed.
        if (sceneView == null)
            throw new ArgumentNullException(nameof(sceneView));

        if (sceneView.IsDisposed)
            throw new ObjectDisposedException(nameof(sceneView));

        SceneView = sceneView;

        // A null name falls back to the runtime type name, for example "InitializeRenderingStep".
        if (name == null)
            Name = this.GetType().Name;
        else
            Name = name;

        _description = description;
        _isEnabled   = true; // Enabled by default
    }


    protected internal virtual void OnAddedToRenderingStepsList()
    {
    }


    protected internal virtual void OnRemovedFromRenderingStepsList()
    {
    }


    protected abstract bool OnRun(RenderingContext renderingContext);

    // Result - return false to cancel rendering loop
    // to continue rendering loop return true
    public bool Run(RenderingContext renderingContext)
    {
        // A disabled step reports true so the loop goes on, and it raises no events.
        if (!IsEnabled)
            return true;

        // Raise BeforeRunningStep event
        OnBeforeRunningStep(renderingContext);

        // If OnRun throws, the lines after it don't run, so the context keeps this step as current
        // and AfterRunningStep is not raised.
        renderingContext.CurrentRenderingStep = this;

        var continueRendering = OnRun(renderingContext);

        renderingContext.CurrentRenderingStep = null;

        // Raise AfterRunningStep event
        OnAfterRunningStep(renderingContext);

        return continueRendering;
    }
    
    private RenderingEventHandler? _beforeRunningStepEventHandlers;
    public event RenderingEventHandler BeforeRunningStep
    {
        add
        {
            // The lock serializes adding and removing handlers; delegates are immutable, so an
            // invoke uses whichever combined delegate was stored last.
            lock (this)
            {
                _beforeRunningStepEventHandlers += value;
            }
        }
        remove
        {
            lock (this)
            {
                _beforeRunningStepEventHandlers -= value;
            }
        }
    }

    private RenderingEventHandler? _afterRunningStepEventHandlers;
    public event RenderingEventHandler AfterRunningStep
    {
        add
        {
            lock (this)
            {
                _afterRunningStepEventHandlers += value;
            }
        }
        remove
        {
            lock (this)
            {
                _afterRunningStepEventHandlers -= value;
            }
        }
    }


    protected void OnBeforeRunningStep(RenderingContext renderingContext)
    {
        // With no subscribers the field is null and nothing is allocated; otherwise new event args
        // are built on every call.
        _beforeRunningStepEventHandlers?.Invoke(this, new RenderingEventArgs(renderingContext));
    }

    protected void OnAfterRunningStep(RenderingContext renderingContext)
    {
        _afterRunningStepEventHandlers?.Invoke(this, new RenderingEventArgs(renderingContext));
    }


    protected virtual void OnIsEnabledChanged()
    {
    }

    protected virtual void OnLoaded()
    {
        // Called when StepsList property is set
    }

    protected virtual void OnUnloaded()
    {
        // Called when StepsList property is cleared
    }

    public virtual void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
    {
    }

    public override string ToString()
    {
        // For example, a disabled step gives InitializeRenderingStep: "InitializeRenderingStep" -
        // disabled.
        var result = string.Format("{0}: \"{1}\"", GetType().Name, Name);

        if (!IsEnabled)
            result += " - disabled";

        return result;
    }

    protected override void Dispose(bool disposing)
    {
        // On the finalizer path (disposing false) the step stays in its list.
        if (disposing)
        {
            if (StepsList != null)
                StepsList.Remove(this);
        }
    }

    internal void ReleaseResources()
    {
        // Gives assembly code, such as RenderingStepsGroup, the same disposal route as the public
        // Dispose.
        base.CheckAndDispose(disposing: true);
    }

    // Make Dispose public
    public void Dispose()
    {
        base.CheckAndDispose(disposing: true);
    }
}
