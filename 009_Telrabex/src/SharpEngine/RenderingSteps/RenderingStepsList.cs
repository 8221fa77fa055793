using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;

namespace Telrabex.SharpEngine.RenderingSteps;

/// <summary>
/// List of <see cref="RenderingStep"/>s that are used by a <see cref="SceneView"/>.
/// </summary>
/// <remarks>
/// RenderingStepsList supports IEnumerator - foreach through all rendering steps and IEnumerable - CopyTo render steps to array.
/// </remarks>
public sealed class RenderingStepsList : ICollection<RenderingStep>, IEnumerable<RenderingStep>, ICollection
{
    private static readonly string TypeFullName = typeof(RenderingStepsList).FullName;

    private readonly SceneView _sceneView;
    private Scene _scene;
    internal int version;

    /// <summary>
    /// Gets the SceneView object that is used for the rendering steps.
    /// </summary>
    public SceneView SceneView { get { return _sceneView; } }

    /// <summary>
    /// Gets the number of the rendering steps that are currently added to the RenderingStepsList.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>
    /// Gets the first rendering step that was added to the RenderingStepsList.
    /// </summary>
    public RenderingStep? FirstRenderingStep { get; private set; }

    /// <summary>
    /// Gets the last rendering step that was added to the RenderingStepsList.
    /// </summary>
    public RenderingStep? LastRenderingStep { get; private set; }


    bool ICollection<RenderingStep>.IsReadOnly
    {
        get { return false; }
    }

    bool ICollection.IsSynchronized
    {
        get { return false; }
    }

    // can return this because the object itself is not in any internal collections
    object ICollection.SyncRoot
    {
        get { return this; }
    }

    /// <summary>
    /// Event that is raised when a rendering step is added, edited or removed from the list.
    /// </summary>
    public event EventHandler? RenderingStepsListChanged;

    /// <summary>
    /// RenderingStepsList constructor.
    /// </summary>
    /// <param name="sceneView">Reference to the SceneView object (that must have a valid scene reference - SceneView.Scene - that is not null).</param>
    /// <exception cref="InvalidOperationException">Thrown when the sceneView.Scene is null.</exception>
    public RenderingStepsList(SceneView sceneView)
    {
        _sceneView = sceneView;
        if (sceneView.Scene == null)
            throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ScenePropMustNotBeNull);
        _scene = sceneView.Scene;
    }

    // It does not check is sceneView and scene are not null.
    internal RenderingStepsList(SceneView sceneView, Scene scene)
    {
        _sceneView = sceneView;
        _scene = scene;
    }

    void ICollection<RenderingStep>.Add(RenderingStep renderingStep)
    {
        Add(renderingStep);
    }

    /// <summary>
    /// Method that adds a rendering step to the end of the RenderingStepsList.
    /// <para>
    /// Depending on the renderingStepToAdd, this method may throw ArgumentNullException or InvalidOperationException.
    /// </para>
    /// </summary>
    /// <param name="renderingStepToAdd">RenderingStep object to add to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when renderingStepToAdd is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when renderingStepToAdd is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void Add(RenderingStep renderingStepToAdd)
    {
        ValidateForAdd(renderingStepToAdd);

        if (Count == 0)
            AddToEmptyList(renderingStepToAdd);
        else
            InsertAfter(LastRenderingStep!, renderingStepToAdd);
    }


    /// <summary>
    /// Method that adds the renderingStepToAdd rendering step after the existingRenderingStep rendering step.
    /// </summary>
    /// <param name="existingRenderingStep">Existing rendering step in the list that the new rendering step will be added after it.</param>
    /// <param name="renderingStepToAdd">RenderingStep object to add to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when existingRenderingStep or renderingStepToAdd is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when existingRenderingStep is not in this list, or when renderingStepToAdd is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void AddAfter(RenderingStep existingRenderingStep, RenderingStep renderingStepToAdd)
    {
        ValidateAttached(existingRenderingStep);
        ValidateForAdd(renderingStepToAdd);

        InsertAfter(existingRenderingStep, renderingStepToAdd);
    }

    /// <summary>
    /// Method that adds the renderingStepToAdd rendering step before the existingRenderingStep rendering step.
    /// </summary>
    /// <param name="existingRenderingStep">Existing rendering step in the list that the new rendering step will be added before it.</param>
    /// <param name="renderingStepToAdd">RenderingStep object to add to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when existingRenderingStep or renderingStepToAdd is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when existingRenderingStep is not in this list, or when renderingStepToAdd is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void AddBefore(RenderingStep existingRenderingStep, RenderingStep renderingStepToAdd)
    {
        ValidateAttached(existingRenderingStep);
        ValidateForAdd(renderingStepToAdd);

        InsertAfter(existingRenderingStep.PreviousRenderingStep!, renderingStepToAdd);
    }


    /// <summary>
    /// Method that adds the renderingStepsToAdd rendering steps to the end of the RenderingStepsList in the order they are passed to the methods.
    /// </summary>
    /// <param name="renderingStepsToAdd">RenderingSteps that will be added to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when renderingStepsToAdd or any of the items is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when any of the renderingStep is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void Add(params RenderingStep[] renderingStepsToAdd)
    {
        if (renderingStepsToAdd == null)
            throw new ArgumentNullException(nameof(renderingStepsToAdd));

        foreach (var renderingStepToAdd in renderingStepsToAdd)
        {
            Add(renderingStepToAdd);
        }
    }

    /// <summary>
    /// Method that adds the renderingStepsToAdd collection rendering steps after the existingRenderingStep rendering step in the order they are passed to the method.
    /// </summary>
    /// <param name="existingRenderingStep">Existing rendering step in the list that the new rendering step will be added after it.</param>
    /// <param name="renderingStepsToAdd">RenderingSteps that will be added to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when existingRenderingStep, renderingStepsToAdd or any of the items is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when existingRenderingStep is not in this list, or when any of the renderingStep is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void AddAfter(RenderingStep existingRenderingStep, params RenderingStep[] renderingStepsToAdd)
    {
        if (existingRenderingStep == null)
            throw new ArgumentNullException(nameof(existingRenderingStep));
        if (renderingStepsToAdd == null)
            throw new ArgumentNullException(nameof(renderingStepsToAdd));

        ValidateAttached(existingRenderingStep);

        var previousRenderingStep = existingRenderingStep;

        foreach (var renderingStepToAdd in renderingStepsToAdd)
        {
            ValidateForAdd(renderingStepToAdd);
            InsertAfter(previousRenderingStep, renderingStepToAdd);

            previousRenderingStep = renderingStepToAdd;
        }
    }

    /// <summary>
    /// Method that adds the renderingStepsToAdd collection rendering steps before the existingRenderingStep rendering step in the order they are passed to the method.
    /// </summary>
    /// <param name="existingRenderingStep">Existing rendering step in the list that the new rendering step will be added before it.</param>
    /// <param name="renderingStepsToAdd">RenderingSteps that will be added to the list.</param>
    /// <exception cref="ArgumentNullException">Thrown when existingRenderingStep, renderingStepsToAdd or any of the items is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when existingRenderingStep is not in this list, or when any of the renderingStep is already member of any RenderingStepsList or is used in a different SceneView.</exception>
    public void AddBefore(RenderingStep existingRenderingStep, params RenderingStep[] renderingStepsToAdd)
    {
        if (existingRenderingStep == null)
            throw new ArgumentNullException(nameof(existingRenderingStep));
        if (renderingStepsToAdd == null)
            throw new ArgumentNullException(nameof(renderingStepsToAdd));

        ValidateAttached(existingRenderingStep);

        var previousRenderingStep = existingRenderingStep.PreviousRenderingStep;

        foreach (var renderingStepToAdd in renderingStepsToAdd)
        {
            ValidateForAdd(renderingStepToAdd);
            InsertAfter(previousRenderingStep!, renderingStepToAdd);

            previousRenderingStep = renderingStepToAdd;
        }
    }


    /// <summary>
    /// Method that removes all RenderingSteps from the RenderingStepsList.
    /// </summary>
    public void Clear()
    {
        var currentRenderingStep = FirstRenderingStep;
        while (currentRenderingStep != null)
        {
            var currentRenderingStepStored = currentRenderingStep;

            currentRenderingStep = currentRenderingStep.NextRenderingStep;

            currentRenderingStepStored.NextRenderingStep = null;
            currentRenderingStepStored.PreviousRenderingStep = null;

            currentRenderingStepStored.StepsList = null;
        }

        FirstRenderingStep = null;
        LastRenderingStep = null;

        Count = 0;
        version++;

        SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);

        NotifyRenderingStepsListChanged();
    }

    /// <summary>
    /// Gets a value that indicates whether the specified RenderingStep is in the RenderingStepsList. Returns true if found; otherwise, false.
    /// </summary>
    /// <param name="renderingStep">RenderingStep to search for.</param>
    /// <returns>Returns true if found; otherwise, false.</returns>
    public bool Contains(RenderingStep renderingStep)
    {
        return renderingStep.StepsList == this;
    }

    /// <summary>
    /// Method that removes the specified renderingStep.
    /// This method returns true when the rendering step was removed.
    /// </summary>
    /// <param name="renderingStep">Rendering step to remove from the collection.</param>
    /// <returns>true when the rendering step was removed.</returns>
    /// <exception cref="ArgumentNullException">Thrown when renderingStep is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the specified RenderingStep does not belong to this RenderingStepsList.</exception>
    public bool Remove(RenderingStep renderingStep)
    {
        ValidateAttached(renderingStep);

        RemoveStep(renderingStep);

        return true;
    }

    /// <summary>
    /// Method that removes the FirstRenderingStep in the list.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the RenderingStepsList is empty.</exception>
    public void RemoveFirst()
    {
        if (FirstRenderingStep == null)
            throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ItemsCollectionIsEmpty);

        RemoveStep(FirstRenderingStep);
    }

    /// <summary>
    /// Method that removes the LastRenderingStep in the list.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the RenderingStepsList is empty.</exception>
    public void RemoveLast()
    {
        if (LastRenderingStep == null)
            throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ItemsCollectionIsEmpty);

        RemoveStep(LastRenderingStep);
    }

    /// <summary>
    /// Method that copies the entire RenderingStepsList collection to a compatible one-dimensional Array, starting at the specified index of the target array.
    /// This method throws ArgumentNullException if renderingStepsArray is null.
    /// This method throws ArgumentException if the Count of the RenderingStepsList is greater than the available space from index to the end of the destination renderingStepsArray.
    /// </summary>
    /// <param name="renderingStepsArray">The one-dimensional Array that is the destination of the elements copied from RenderingStepsList. The Array must have zero-based indexing.</param>
    /// <param name="index">The zero-based index in renderingStepsArray at which copying begins.</param>
    /// <exception cref="ArgumentNullException">Thrown when renderingStepsArray is null.</exception>
    /// <exception cref="ArgumentException">
    /// Thrown when the Count of the RenderingStepsList is greater than the available space from index to the end of the destination renderingStepsArray
    /// </exception>
    public void CopyTo(RenderingStep?[] renderingStepsArray, int index = 0)
    {
        if (renderingStepsArray == null)
            throw new ArgumentNullException(nameof(renderingStepsArray));
        if (renderingStepsArray.Length - index < Count)
            throw new ArgumentException(SharpEngineResources.EngineStringResources.RenderingStepsList_CopyTo_IncompleteRelativeToTheDestinationArray + Environment.NewLine + SharpEngineResources.EngineStringResources.RenderingStepsList_CopyTo_IncompleteRelativeToTheDestinationArray_2);

        var current = FirstRenderingStep;
        if (current == null)
            return;

        do
        {
            renderingStepsArray[index++] = current;
        } while ((current = current.NextRenderingStep) != null);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the first rendering step with the specified name.
    /// </summary>
    /// <param name="renderingStepName">Rendering step name to find.</param>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>First rendering step with the specified name. If the rendering step is not found, the null value is returned.</returns>
    /// <exception cref="ArgumentNullException">Thrown when specified renderingStepName is null.</exception>
    public RenderingStep? FindFirst(string renderingStepName, bool searchInChildRenderingSteps = false)
    {
        if (renderingStepName == null)
            throw new ArgumentNullException(nameof(renderingStepName));

        return FindFirst<RenderingStep>(renderingStepName, searchInChildRenderingSteps);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the first rendering step with the specified type.
    /// </summary>
    /// <typeparam name="T">Rendering step type to find.</typeparam>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>First rendering step of the specified type. If the rendering step is not found, the null value is returned.</returns>
    public T? FindFirst<T>(bool searchInChildRenderingSteps = false) where T : RenderingStep
    {
        return FindFirst<T>(null, searchInChildRenderingSteps);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the first rendering step with the specified name and type.
    /// </summary>
    /// <typeparam name="T">Rendering step type to find.</typeparam>
    /// <param name="renderingStepName">Rendering step name to find. When set to null, all rendering steps are checked for type only.</param>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>First rendering step with the specified name and type. If the rendering step is not found, the null value is returned.</returns>
    public T? FindFirst<T>(string? renderingStepName, bool searchInChildRenderingSteps = false) where T : RenderingStep
    {
        for (var renderingStep = FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            var renderingStepAsT = renderingStep as T;

            if (renderingStepAsT != null)
            {
                if (renderingStepName == null || renderingStepName == renderingStepAsT.Name)
                    return renderingStepAsT;
            }

            if (searchInChildRenderingSteps)
            {
                var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                if (renderingStepsGroup != null)
                {
                    renderingStepAsT = renderingStepsGroup.Children.FindFirst<T>(renderingStepName, searchInChildRenderingSteps: true);
                    if (renderingStepAsT != null)
                        return renderingStepAsT;
                }
            }
        }

        // not found
        return default(T);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the last rendering step with the specified name.
    /// </summary>
    /// <param name="renderingStepName">Rendering step name to find.</param>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>Last rendering step with the specified name. If the rendering step is not found, the null value is returned.</returns>
    /// <exception cref="ArgumentNullException">Thrown when specified renderingStepName is null.</exception>
    public RenderingStep? FindLast(string renderingStepName, bool searchInChildRenderingSteps = false)
    {
        if (renderingStepName == null)
            throw new ArgumentNullException(nameof(renderingStepName));

        return FindLast<RenderingStep>(renderingStepName, searchInChildRenderingSteps);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the last rendering step with the specified type.
    /// </summary>
    /// <typeparam name="T">Rendering step type to find.</typeparam>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>Last rendering step of the specified type. If the rendering step is not found, the null value is returned.</returns>
    public T? FindLast<T>(bool searchInChildRenderingSteps = false) where T : RenderingStep
    {
        return FindLast<T>(null, searchInChildRenderingSteps);
    }

    /// <summary>
    /// Method that searches through all rendering steps and returns the last rendering step with the specified name and type.
    /// </summary>
    /// <typeparam name="T">Rendering step type to find.</typeparam>
    /// <param name="renderingStepName">Rendering step name to find. When set to null, all rendering steps are checked for type only.</param>
    /// <param name="searchInChildRenderingSteps">Set to true to also search in the child rendering steps of the RenderingStepsGroups (the Children property).</param>
    /// <returns>Last rendering step with the specified name and type. If the rendering step is not found, the null value is returned.</returns>
    public T? FindLast<T>(string? renderingStepName, bool searchInChildRenderingSteps = false) where T : RenderingStep
    {
        // From last to first
        for (var renderingStep = LastRenderingStep; renderingStep != null; renderingStep = renderingStep.PreviousRenderingStep)
        {
            var renderingStepAsT = renderingStep as T;

            if (renderingStepAsT != null)
            {
                if (renderingStepName == null || renderingStepName == renderingStepAsT.Name)
                    return renderingStepAsT;
            }

            if (searchInChildRenderingSteps)
            {
                var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                if (renderingStepsGroup != null)
                {
                    renderingStepAsT = renderingStepsGroup.Children.FindLast<T>(renderingStepName, searchInChildRenderingSteps: true);
                    if (renderingStepAsT != null)
                        return renderingStepAsT;
                }
            }
        }

        // not found
        return default(T);
    }

    /// <summary>
    /// Executes an action for each rendering step in the list.
    /// </summary>
    /// <param name="action">The action to execute for each element. Cannot be null.</param>
    /// <param name="executeForAllChildrenLevels">true to execute the action for all descendant child rendering steps;
    /// false to execute the action only for top-level rendering steps.</param>
    /// <exception cref="ArgumentNullException">Thrown when action is null.</exception>
    public void ForEach(Action<RenderingStep> action, bool executeForAllChildrenLevels = false)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));

        for (var renderingStep = FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            action(renderingStep);

            if (executeForAllChildrenLevels)
            {
                var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                if (renderingStepsGroup != null)
                    renderingStepsGroup.Children.ForEach(action: action, executeForAllChildrenLevels: true);
            }
        }
    }

    /// <summary>
    /// Executes an action for each rendering step in the list.
    /// </summary>
    /// <param name="action">The action to execute for each element. Cannot be null.</param>
    /// <param name="actionData">The object that is passed to the action method for each rendering step in the list.</param>
    /// <param name="executeForAllChildrenLevels">true to execute the action for all descendant child rendering steps;
    /// false to execute the action only for top-level rendering steps.</param>
    /// <exception cref="ArgumentNullException">Thrown when action is null.</exception>
    public void ForEach(Action<RenderingStep, object?> action, object? actionData, bool executeForAllChildrenLevels = false)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));

        for (var renderingStep = FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
        {
            action(renderingStep, actionData);

            if (executeForAllChildrenLevels)
            {
                var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                if (renderingStepsGroup != null)
                    renderingStepsGroup.Children.ForEach(action: action, actionData: actionData, executeForAllChildrenLevels: true);
            }
        }
    }


    private void InsertAfter(RenderingStep existingRenderingStep, RenderingStep renderingStepToAdd)
    {
        if (existingRenderingStep == null) // Add to the start
        {
            renderingStepToAdd.PreviousRenderingStep = null; // At the start the previous is always null
            renderingStepToAdd.NextRenderingStep = FirstRenderingStep; // The rest is stored in the NextRenderingStep
            if (FirstRenderingStep != null)
                FirstRenderingStep.PreviousRenderingStep = renderingStepToAdd;

            FirstRenderingStep = renderingStepToAdd;
        }
        else
        {
            renderingStepToAdd.NextRenderingStep = existingRenderingStep.NextRenderingStep;
            renderingStepToAdd.PreviousRenderingStep = existingRenderingStep;
            if (existingRenderingStep.NextRenderingStep != null)
                existingRenderingStep.NextRenderingStep.PreviousRenderingStep = renderingStepToAdd;

            existingRenderingStep.NextRenderingStep = renderingStepToAdd;

            if (existingRenderingStep == LastRenderingStep)
                LastRenderingStep = renderingStepToAdd;
        }

        renderingStepToAdd.StepsList = this;

        version++;
        Count++;

        renderingStepToAdd.OnAddedToRenderingStepsList();

        SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);

        NotifyRenderingStepsListChanged();
    }

    private void AddToEmptyList(RenderingStep renderingStepToAdd)
    {
        // List is empty
        FirstRenderingStep = renderingStepToAdd;
        LastRenderingStep = renderingStepToAdd;

        renderingStepToAdd.StepsList = this;

        version++;
        Count++;

        renderingStepToAdd.OnAddedToRenderingStepsList();

        SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);

        NotifyRenderingStepsListChanged();
    }

    internal void RemoveStep(RenderingStep renderingStepToRemove)
    {
        if (FirstRenderingStep == renderingStepToRemove)
            FirstRenderingStep = renderingStepToRemove.NextRenderingStep;

        if (LastRenderingStep == renderingStepToRemove)
            LastRenderingStep = renderingStepToRemove.PreviousRenderingStep;

        if (renderingStepToRemove.NextRenderingStep != null)
            renderingStepToRemove.NextRenderingStep.PreviousRenderingStep = renderingStepToRemove.PreviousRenderingStep;

        if (renderingStepToRemove.PreviousRenderingStep != null)
            renderingStepToRemove.PreviousRenderingStep.NextRenderingStep = renderingStepToRemove.NextRenderingStep;

        renderingStepToRemove.StepsList = null;
        renderingStepToRemove.NextRenderingStep = null;
        renderingStepToRemove.PreviousRenderingStep = null;

        Count--;

        version++;

        if (!renderingStepToRemove.IsDisposed && !renderingStepToRemove.IsDisposing && _scene.GpuDevice != null)
        {
            // After the change is rendered, the resources of the removed rendering step are released.
            _scene.GpuDevice.ExecuteOnMainThreadAfterFrameRendered(() =>
            {
                if (!renderingStepToRemove.IsDisposed && !renderingStepToRemove.IsDisposing && renderingStepToRemove.StepsList == null) // we should check StepsList == null because the rendering step can already be added to another list before this is executed
                    renderingStepToRemove.ReleaseResources();
            });
        }

        renderingStepToRemove.OnRemovedFromRenderingStepsList();

        SceneView.NotifyChange(SceneViewDirtyFlags.RenderingStepsChanged);

        NotifyRenderingStepsListChanged();
    }

    internal void ValidateForAdd(RenderingStep renderingStepToAdd)
    {
        if (renderingStepToAdd == null)
            throw new ArgumentNullException(nameof(renderingStepToAdd));

        if (renderingStepToAdd.SceneView != this.SceneView)
            throw new InvalidOperationException($"Cannot add rendering step {renderingStepToAdd.Name} ({renderingStepToAdd.GetType()}) to SceneView {this.SceneView.Name}. It is used in a different SceneView (SceneView {renderingStepToAdd.SceneView?.Name}).");

        if (renderingStepToAdd.StepsList == this)
            throw new InvalidOperationException($"Cannot add rendering step {renderingStepToAdd.Name} to RenderingStepsList because this rendering step is already a member of the RenderingStepsList.");

        if (renderingStepToAdd.StepsList != null)
            throw new InvalidOperationException(SharpEngineResources.EngineStringResources.GetString(SharpEngineResources.EngineStringResources.CannotAddRenderingStepBecauseItAlreadyBelongsToAnotherRenderingStepList, renderingStepToAdd.Name, renderingStepToAdd.GetType().Name));
    }

    internal void ValidateAttached(RenderingStep renderingStepToRemove)
    {
        if (renderingStepToRemove == null)
            throw new ArgumentNullException(nameof(renderingStepToRemove));

        if (renderingStepToRemove.StepsList != this)
            throw new InvalidOperationException($"Cannot remove rendering step {renderingStepToRemove.Name} from RenderingStepsList because this rendering step is not a member of the RenderingStepsList.");
    }

    #region CopyTo (ICollection implementation)

    void ICollection.CopyTo(Array renderingStepsArray, int index)
    {
        if (renderingStepsArray == null)
            throw new ArgumentNullException(nameof(renderingStepsArray));

        var typedArray = renderingStepsArray as RenderingStep[];
        if (typedArray == null)
            throw new ArgumentException(SharpEngineResources.EngineStringResources.RenderingStepsList_CopyTo_TheArrayMustBeOfTypeRenderingStepArray, nameof(renderingStepsArray));

        CopyTo(typedArray, index);
    }

    #endregion


    #region NotifyRenderingStepsListChanged
    private void NotifyRenderingStepsListChanged()
    {
        RenderingStepsListChanged?.Invoke(this, EventArgs.Empty);
    }
    #endregion


    #region GetEnumerator (for both IEnumerable<RenderingStep> and IEnumerable)

    /// <summary>
    /// Supports a simple iteration over a collection.
    /// </summary>
    public struct Enumerator : IEnumerator<RenderingStep>
    {
        private readonly RenderingStepsList _stepsList;
        private readonly int _version;
        private RenderingStep? _current;
        private int _index;

        /// <summary>
        /// Gets the element in the collection at the current location of the enumerator.
        /// </summary>
        public RenderingStep Current
        {
            get { return _current ?? throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ReadonlyMustNotBeNull); }
        }

        object? IEnumerator.Current
        {
            get { if ((_index < 0) || (_index >= _stepsList.Count)) throw new InvalidOperationException(); return _current; }
        }

        internal Enumerator(RenderingStepsList stepsList)
        {
            _stepsList = stepsList;
            _version = stepsList.version;
            _current = null;
            _index = -1;
        }

        /// <summary>
        /// Advances the enumerator to the next rendering step of the RenderingStepsList collection.
        /// </summary>
        /// <returns>True if the enumerator was successfully advanced to the next rendering step; false if the enumerator has passed the end of the collection.</returns>
        /// <exception cref="InvalidOperationException">Thrown when the enumerator is invalid.</exception>
        public bool MoveNext()
        {
            if (_version != _stepsList.version)
                throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ListChangedDuringEnumeration);

            _index++; // It was originally set to -1 and now we increase it to 0

            if (_index == 0) // First call
                _current = _stepsList.FirstRenderingStep;
            else
            {
                if (_current == null)
                    throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_EnumerationContainsUnexpectedNull); // Never happens

                _current = _current.NextRenderingStep;
            }

            return _current != null;
        }

        void IEnumerator.Reset()
        {
            if (_version != _stepsList.version)
                throw new InvalidOperationException(SharpEngineResources.EngineStringResources.RenderingStepsList_ListChangedDuringEnumeration);

            _current = null;
            _index = -1;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
        }

    } // #Enumerator

    IEnumerator<RenderingStep> IEnumerable<RenderingStep>.GetEnumerator()
    {
        return new Enumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return new Enumerator(this);
    }

    #endregion // GetEnumerator (for both IEnumerable<RenderingStep> and IEnumerable)


    /// <summary>
    /// Returns a string that represents all rendering steps in the list.
    /// </summary>
    /// <returns>String that represents all rendering steps in the list.</returns>
    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.AppendFormat("RenderingStepsList with {0} rendering steps:", Count);

        var currentNode = FirstRenderingStep;
        if (currentNode != null)
        {
            sb.Append("\r\n  ");
            while (currentNode != null)
            {
                sb.Append(currentNode.GetType().Name).Append(", ");
                currentNode = currentNode.NextRenderingStep;
            }

            sb.Remove(sb.Length - 2, 2); // remove last ", "
            sb.Append("\r\n");
        }

        return sb.ToString();
    }
}
