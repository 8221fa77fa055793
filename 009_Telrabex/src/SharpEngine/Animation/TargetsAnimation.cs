using System.Collections.ObjectModel;
using System.Text;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Animation;

/// <summary>
/// Base class for animations that update the properties of one or more object instances stored in a list.
/// </summary>
/// <typeparam name="T">Type of the object that will be added to the targets list. Suggested type is an interface or base class.</typeparam>
public abstract class TargetsAnimation<T> : Animation<T> where T : class
{
    protected Scene? scene;
    protected readonly List<T> targets;
    private readonly ReadOnlyCollection<T> readOnlyTargets;

    private bool _waitingForComponentToInitializeScene;

    /// <summary>
    /// Gets the list of targets that will be animated by the animation.
    /// </summary>
    public ReadOnlyCollection<T> Targets => readOnlyTargets;
    
    internal TargetsAnimation(Scene? scene, string? name)
    : base(name)
    {
        this.scene = scene;
        this.targets = new List<T>();
        this.readOnlyTargets = new ReadOnlyCollection<T>(targets);
    }

    /// <summary>
    /// Add a target object to the animation
    /// </summary>
    /// <param name="target">Target object</param>
    /// <exception cref="ArgumentNullException">Cannot add a null object to the targets list</exception>
    public void AddTarget(T target)
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));
        
        CheckIsRunning();

        CheckTargetScene(target);

        if (!targets.Contains(target))
            targets.Add(target);
    }

    /// <summary>
    /// Add a list of targets to the targets list. Duplicate items (objects that are already in the targets list) are ignored.
    /// </summary>
    /// <param name="targetsList">List of target objects</param>
    public void AddTargets(IEnumerable<T> targetsList)
    {
        CheckIsRunning();

        foreach (var target in targetsList)
        {
            if (!targets.Contains(target))
            {
                CheckTargetScene(target);
                targets.Add(target);
            }
        }
    }

    /// <summary>
    /// Removes an instance of the target from the animation target list.
    /// </summary>
    /// <param name="target">Target object to be removed</param>
    /// <exception cref="ArgumentNullException">Targets cannot be null</exception>
    public void RemoveTarget(T target)
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));
        
        CheckIsRunning();

        targets.Remove(target);
    }

    /// <summary>
    /// Removes a list of targets from the animation target list. Items that are not in the targets list are ignored.
    /// </summary>
    /// <param name="targetsList">List of target objects to be removed</param>
    public void RemoveTargets(IEnumerable<T> targetsList)
    {
        CheckIsRunning();

        foreach (var target in targetsList)
        {
            if (targets.Contains(target))
                targets.Remove(target);
        }
    }

    /// <summary>
    /// Removes all targets from the animation Targets list (RemoveAllTargets can be used to empty the list of targets and then use the AddTarget(s) methods to add new targets to the list).
    /// </summary>
    public void RemoveAllTargets()
    {
        CheckIsRunning();
        
        targets.Clear();
    }

    public override void Start()
    {
        if (scene == null)
            scene = GetSceneFromTargets();

        if (scene != null)
            base.Start();
        else
        {
            // Scene is still null -> wait for InitializedSceneComponent component to get scene
            foreach (var target in Targets)
            {
                if (target is InitializedSceneComponent initializedSceneComponent)
                {
                    initializedSceneComponent.SceneResourcesInitialized += OnInitializedSceneComponentOnComponentInitialized;
                    _waitingForComponentToInitializeScene = true;
                    break;
                }
            }
        }
    }

    public override void Stop()
    {
        _waitingForComponentToInitializeScene = false;

        base.Stop();
    }

    private void OnInitializedSceneComponentOnComponentInitialized(object? sender, EventArgs e)
    {
        var sceneComponent = sender as InitializedSceneComponent;
        if (sceneComponent != null)
        {
            sceneComponent.SceneResourcesInitialized -= OnInitializedSceneComponentOnComponentInitialized;
            scene = sceneComponent.Scene;

            if (_waitingForComponentToInitializeScene && scene != null)
                base.Start();

            _waitingForComponentToInitializeScene = false;
        }
    }

    protected override void RegisterAnimation()
    {
        if (scene != null)
            scene.AddAnimation(this);
    }
    protected override void UnRegisterAnimation()
    {
        if (scene != null)
            scene.RemoveAnimation(this);
    }

    protected override void AddTargetsInfoText(StringBuilder sb)
    {
        sb.AppendLine($"Targets: {targets.Count}");
        sb.AppendLine();

        foreach (var target in targets)
            sb.AppendLine(target.GetType().Name);
    }

    protected virtual Scene? GetSceneFromTargets()
    {
        foreach (var target in Targets)
        {
            if (target is InitializedSceneComponent initializedSceneComponent && initializedSceneComponent.Scene != null)
                return initializedSceneComponent.Scene;
        }

        return null;
    }

    protected virtual void CheckTargetScene(object target)
    {
        if (scene == null)
            return;

        var initializedSceneComponent = target as InitializedSceneComponent;
        if (initializedSceneComponent != null && initializedSceneComponent.Scene != null)
        {
            if (!ReferenceEquals(initializedSceneComponent.Scene, scene))
                throw new InvalidOperationException($"Target is from different scene: {target}");
        }
    }
}
