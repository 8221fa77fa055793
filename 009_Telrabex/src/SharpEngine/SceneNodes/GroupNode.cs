using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// GroupNode is a base class for grouping other scene nodes into a group.<br />
/// GroupNode can have any number of child scene nodes (see <see cref="SceneNode"/>).<br />
/// </summary>
public class GroupNode : SceneNode, IList<SceneNode>, IList
{
    private static readonly string _logSource = typeof(GroupNode).FullName!;

    /// <summary>
    /// This list is owned by the group. Changes should go through AddChildNode and
    /// RemoveChildNodeAt so that Parent, the bounding box, Version, dirty flags and events stay
    /// consistent.
    /// </summary>
    private readonly List<SceneNode> _children;

    // Use int to store ManagedThreadId so it takes just 4 bytes of memory instead of 8 bytes for long.
    private readonly int? _initializedOnThreadId;


    /// <summary>
    /// Number of child SceneNode objects
    /// </summary>
    public int Count { get { return _children.Count; } }

    /// <summary>
    /// Exposes the raw list. Changes made through it bypass the lock and thread checks, events,
    /// Version and the bounding-box update.
    /// </summary>
    internal IList<SceneNode> ChildList { get { return _children;} }

    /// <summary>
    /// Gets or sets a SceneNode object at the specified index.
    /// </summary>
    /// <param name="index">index</param>
    /// <returns>SceneNode object</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
    public SceneNode this[int index]
    {
        get
        {
            return _children[index];
        }
        set
        {
            SetChildAt(index, value);
        }
    }
    
    /// <summary>
    /// Adds a SceneNode to the GroupNode.
    /// </summary>
    /// <param name="sceneNode">SceneNode object</param>
    /// <exception cref="ArgumentNullException">ArgumentNullException is thrown when sceneNode is null.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when the specifiedSceneNode is already added as a child node or when the SceneNode is from another Scene.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to add a child from another scene.</exception>
    public void Add(SceneNode sceneNode)
    {
        AddChildNode(sceneNode);
    }

    /// <summary>
    /// Adds SceneNode objects from the content of the specified collection.
    /// <para>
    /// This method is faster then calling Add for each SceneNode object.
    /// </para>
    /// </summary>
    /// <param name="sceneNodes">Collection of SceneNode objects</param>
    /// <exception cref="ArgumentNullException">ArgumentNullException is thrown when sceneNode is null.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when the specifiedSceneNode is already added as a child node or when the SceneNode is from another Scene.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to add a child from another scene.</exception>
    public void AddRange(IEnumerable<SceneNode> sceneNodes)
    {
        // Each node is checked and added on its own. If a later node is rejected, the earlier ones
        // stay added. A null collection fails at the foreach itself.
        foreach (var childSceneNode in sceneNodes) 
            AddChildNode(childSceneNode);

        // Recomputes the box from all children after the loop.
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Removes all child SceneNode objects from the Children collection.
    /// </summary>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    public void Clear()
    {
        ClearChildNodes();
    }

    /// <summary>
    /// Copy child SceneNode objects to the specified array.
    /// </summary>
    /// <param name="array">Target array</param>
    /// <param name="index">Index at which to start inserting in the array</param>
    public void CopyTo(SceneNode[] array, int index)
    {
        _children.CopyTo(array, index);
    }

    /// <summary>
    /// Returns true if the child SceneNode is added to the Children collection; otherwise false.
    /// </summary>
    /// <param name="sceneNode"></param>
    /// <returns></returns>
    public bool Contains(SceneNode sceneNode)
    {
        return _children.Contains(sceneNode);
    }

    /// <summary>
    /// Returns an enumerator that iterates through all child SceneNode objects.
    /// </summary>
    /// <returns>Enumerator for child SceneNode objects.</returns>
    public IEnumerator<SceneNode> GetEnumerator()
    {
        return _children.GetEnumerator();
    }

    /// <summary>
    /// Searches for the specified SceneNode and returns the zero-based index.
    /// </summary>
    /// <param name="sceneNode">SceneNode to search for.</param>
    /// <returns>Value that represents zero-based index or -1 if item was not found.</returns>
    public int IndexOf(SceneNode sceneNode)
    {
        return _children.IndexOf(sceneNode);
    }

    /// <summary>
    /// Inserts a SceneNode to the Children collection at the specified index.
    /// </summary>
    /// <param name="index">Zero-based index at which SceneNode should be inserted.</param>
    /// <param name="sceneNode">SceneNode to insert.</param>
    /// <exception cref="ArgumentNullException">ArgumentNullException is thrown when sceneNode is null.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when the specifiedSceneNode is already added as a child node or when the SceneNode is from another Scene.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to add a child from another scene.</exception>
    public void Insert(int index, SceneNode sceneNode)
    {
        // If index if less than Count, then the new SceneNode will be inserted before the existing object at that index
        // If index is equal to Count, than the SceneNode will be added at the end of the Children collection
        AddChildNode(sceneNode, insertAtIndex: index);
    }

    /// <summary>
    /// Removes the first occurrence of a specific SceneNode from the Children collection.<br />
    /// </summary>
    /// <param name="sceneNode">SceneNode to remove</param>
    /// <returns>
    /// Value that is true when SceneNode is found in the Children collection and removed;
    /// otherwise value that is false when the specified SceneNode was not found and therefore not removed.
    /// </returns>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to remove a child from another GroupNode.</exception>
    public bool Remove(SceneNode sceneNode)
    {
        // An absent node returns false before any lock or thread check, so calling this on a
        // locked group with a foreign node does not throw.
        var index = _children.IndexOf(sceneNode);
        if (index < 0)
            return false;

        RemoveChildNodeAt(index, removeFromList: true, updateLocalBoundingBox: true);
        return true;
    }

    /// <summary>
    /// Removes the first occurrence of a specific SceneNode from the Children collection.<br />
    /// </summary>
    /// <param name="sceneNode">SceneNode to remove</param>
    /// <param name="updateBoundingBox">
    /// Specify false when you plan to remove multiple items, so that the bounding box will be updated only once.
    /// <para>
    /// In this case make sure to call <see cref="UpdateBoundingBox"/> when changes are finished.
    /// </para>
    /// </param>
    /// <returns>
    /// Value that is true when SceneNode is found in the Children collection and removed;
    /// otherwise value that is false when the specified SceneNode was not found and therefore not removed.
    /// </returns>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to remove a child from another GroupNode.</exception>
    public bool Remove(SceneNode sceneNode, bool updateBoundingBox)
    {
        var index = _children.IndexOf(sceneNode);
        if (index < 0)
            return false;

        // With updateBoundingBox false, localBoundingBox still covers the removed node until
        // UpdateBoundingBox is called.
        RemoveChildNodeAt(index, removeFromList: true, updateLocalBoundingBox: updateBoundingBox);
        return true;
    }

    /// <summary>
    /// Removes the SceneNode from the Children collection at the specified index.
    /// </summary>
    /// <param name="index"></param>
    /// <exception cref="ArgumentOutOfRangeException">ArgumentOutOfRangeException is thrown when index is out of range.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to remove a child from another GroupNode.</exception>
    public void RemoveAt(int index)
    {
        RemoveChildNodeAt(index, removeFromList: true, updateLocalBoundingBox: true);
    }

    /// <summary>
    /// Removes the SceneNode from the Children collection at the specified index.
    /// </summary>
    /// <param name="index"></param>
    /// <exception cref="ArgumentOutOfRangeException">ArgumentOutOfRangeException is thrown when index is out of range.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when GroupNode is locked or when trying to add a node on different thread.</exception>
    /// <exception cref="InvalidOperationException">InvalidOperationException is thrown when you are trying to remove a child from another GroupNode.</exception>
    /// <param name="updateBoundingBox">
    /// Specify false when you plan to remove multiple items, so that the bounding box will be updated only once.
    /// <para>
    /// In this case make sure to call <see cref="UpdateBoundingBox"/> when changes are finished.
    /// </para>
    /// </param>
    public void RemoveAt(int index, bool updateBoundingBox)
    {
        RemoveChildNodeAt(index, removeFromList: true, updateLocalBoundingBox: updateBoundingBox);
    }

    /// <summary>
    /// Reports the lock state, so callers see the list as read-only exactly while add, remove and
    /// replace would throw.
    /// </summary>
    bool ICollection<SceneNode>.IsReadOnly { get { return ChildrenLocked; } }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _children.GetEnumerator();
    }
    
    /// <summary>
    /// No locking is done by this class. Thread rules are enforced by CheckThread instead.
    /// </summary>
    bool ICollection.IsSynchronized { get { return false; } }
    object ICollection.SyncRoot
    {
        get
        {
            // List<T> implements ICollection, so its SyncRoot is returned. this is only the
            // fallback.
            var secColl = _children as ICollection;
            return secColl == null ? this : secColl.SyncRoot;
        }
    }
    
    /// <summary>
    /// Follows the ICollection.CopyTo contract: it accepts only one-dimensional, zero-based arrays
    /// with enough room after index.
    /// </summary>
    void ICollection.CopyTo(Array array, int index)
    {
        if (array == null)
            throw new ArgumentNullException(nameof(array));

        if (array.Rank != 1)
            throw new ArgumentException("Unsupported number of dimensions", nameof(array));

        if (array.GetLowerBound(0) != 0)
            throw new ArgumentException("Non zero lower bounds", nameof(array));

        if (index < 0)
            throw new ArgumentOutOfRangeException(nameof(index));

        // Example: Length 5, index 3 and Count 3 leave room for only 2 items, so this throws.
        if (array.Length - index < Count)
            throw new ArgumentOutOfRangeException(nameof(index));

        var sceneNodeTypeArray = array as SceneNode[];
        if (sceneNodeTypeArray != null)
        {
            _children.CopyTo(sceneNodeTypeArray, index);
        }
        else
        {
            var arrayElementType = array.GetType().GetElementType();
            var parameterType = typeof(SceneNode);
            // The element type must be related to SceneNode in one direction, for example
            // object[], SceneNode[] or an array of a type that derives from SceneNode.
            if (arrayElementType == null || (!arrayElementType.IsAssignableFrom(parameterType) && !parameterType.IsAssignableFrom(arrayElementType)))
                throw new ArgumentException("Invalid array type", nameof(array));

            // Reference-type arrays pass this test through array covariance. Value-type arrays are
            // rejected here.
            if (array is not object[] objectArray)
                throw new ArgumentException("Invalid array type", nameof(array));

            var count = _children.Count;
            for (var i = 0; i < count; i++)
                objectArray[index++] = _children[i];
        }
    }

    object? IList.this[int index]
    {
        get
        {
            return _children[index];
        }
        set
        {
            // null is not a SceneNode here, so a null value gives ArgumentException rather than
            // ArgumentNullException.
            if (value is not SceneNode sceneNode)
                throw new ArgumentException("value is not SceneNode");

            SetChildAt(index, sceneNode);
        }
    }

    bool IList.IsReadOnly { get { return ChildrenLocked; } }
    bool IList.IsFixedSize { get { return ChildrenLocked; } }
    int IList.Add(object? value)
    {
        if (value is not SceneNode sceneNode)
            throw new ArgumentException("value is not SceneNode");

        AddChildNode(sceneNode);
        // The node was appended, so its index is Count - 1 right after the add.
        return Count - 1;
    }

    bool IList.Contains(object? value)
    {
        // null and non-SceneNode values yield false instead of throwing.
        return value is SceneNode && Contains((SceneNode)value);
    }

    int IList.IndexOf(object? value)
    {
        var sceneNode = value as SceneNode;
        if (sceneNode == null)
            return -1;

        return IndexOf(sceneNode);
    }

    void IList.Insert(int index, object? value)
    {
        if (value is not SceneNode sceneNode)
            throw new ArgumentException("value is not SceneNode");

        // A negative index appends instead of inserting.
        AddChildNode(sceneNode, index);
    }

    void IList.Remove(object? value)
    {
        if (value is not SceneNode sceneNode)
            throw new ArgumentException("value is not SceneNode");

        // The bool result is dropped, so a value that is not a child is ignored silently.
        Remove(sceneNode);
    }


    /// <summary>
    /// Value that (if true) denotes that the Children collection is locked and cannot be changed.<br />
    /// You can add, remove or replace SceneNodes only when the Children collection is not locked; otherwise an exception is thrown.<br />
    /// </summary>
    public bool ChildrenLocked { get; private set; }

    /// <summary>
    /// Gets a version value that is increased any time that the children collection changes (SceneNode is added, removed or replaced).<br />
    /// This can be used to determine if the properties that are calculated from the Children collection need to be updated.
    /// </summary>
    public int Version { get; private set; }

    
    /// <summary>
    /// Event that is raised when the children SceneNode objects are changed.<br />
    /// NotifyCollectionChangedAction can be Add, Remove or Reset.<br />
    /// </summary>
    /// <remarks>
    /// arguments.NewItems contains the SceneNode object that was added to the GroupNode.<br />
    /// arguments.OldItems contains the SceneNode object that was removed from the GroupNode.<br />
    /// When Action is Reset, than NewItems and OldItems are null.<br />
    /// </remarks>
    public event NotifyCollectionChangedEventHandler? ChildrenChanged;


    /// <summary>
    /// Initializes a new instance of the <see cref="GroupNode" /> class.
    /// </summary>
    /// <param name="name">name</param>
    public GroupNode(string? name = null)
    : base(name)
    {
        _children = new List<SceneNode>();

        // Records the creating thread for CheckThread, which uses it while no GpuDevice-backed
        // Scene is attached.
        _initializedOnThreadId = Environment.CurrentManagedThreadId;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GroupNode"/> class with the provided <paramref name="sceneNodes"/>.
    /// </summary>
    /// <param name="sceneNodes">enumerable collection of scene nodes</param>
    /// <param name="name">name</param>
    public GroupNode(IEnumerable<SceneNode> sceneNodes, string? name = null)
    : base(name)
    {
        // This must be assigned before the Add loop below, because each Add runs CheckThread
        // against this id.
        _initializedOnThreadId = Environment.CurrentManagedThreadId;

        // The capacity starts at 4 for sequences whose size is unknown. For an IList, its Count is
        // used so that the list is allocated once.
        var initialCapacity = 4;

        if (sceneNodes is IList<SceneNode> list)
            initialCapacity = list.Count;
        else if (sceneNodes is SceneNode[] array)
            initialCapacity = array.Length;

        _children = new List<SceneNode>(initialCapacity);

        // Each node goes through the full Add checks, so an invalid node throws from the
        // constructor after the earlier nodes were already added.
        foreach (var sceneNode in sceneNodes)
            Add(sceneNode);
    }


    /// <summary>
    /// The OnInitializeSceneResources method initializes the child SceneNode objects that are not yet initialized.<br />
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="gpuDevice">GpuDevice</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Only children that are not yet initialized get resources, and this happens before the
        // base initialization of this node. Count is re-read each iteration.
        var actualChildrenList = ChildList;

        for (var i = 0; i < actualChildrenList.Count; i++)
        {
            if (!actualChildrenList[i].IsInitialized)
                actualChildrenList[i].InitializeSceneResources(scene);
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// The CollectRenderingItems method collects all rendering items from its child scene nodes.
    /// </summary>
    /// <param name="renderingContext">The rendering context contains resources that are used when collecting rendering items / or when rendering is made.</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
        // Evaluated once per call and used for every child.
        var shouldDisposeAllRenderingItems = renderingContext.ShouldDisposeAllRenderingItems();

        var actualChildrenList = ChildList;

        // fast track when standard validation is not enabled and rendering items do not need to be disposed
        if (!renderingContext.IsStandardValidationEnabled && !shouldDisposeAllRenderingItems)
        {
            for (var i = 0; i < actualChildrenList.Count; i++)
            {
                // Each child is guarded separately, so one child that throws is logged and the
                // remaining siblings still collect their items.
                try
                {
                    actualChildrenList[i].CollectRenderingItems(renderingContext);
                }
                catch (Exception ex)
                {
                    // The error writer is null when that log level is disabled, so the message is
                    // not built in that case.
                    Log.Error?.Write(_logSource, Id, $"Exception calling CollectRenderingItems for child node with index {i}: {actualChildrenList[i]}", ex);
                }
            }

            // The fast path skips both the disposal step and the dirty-flag diagnostics.
            return;
        }

        for (var i = 0; i < actualChildrenList.Count; i++)
        {
            try
            {
                var child = actualChildrenList[i];

                // Dispose previous rendering items before collecting new ones
                if (shouldDisposeAllRenderingItems)
                    child.DisposeRenderingItems();

                child.CollectRenderingItems(renderingContext);

                // A child still dirty after collecting only produces a warning. Collection is not
                // aborted.
                if (child.DirtyFlags != 0)
                    DumpChildDirty(child);
            }
            catch (Exception ex)
            {
                Log.Error?.Write(_logSource, Id, $"Exception calling CollectRenderingItems and disposing previous RenderingItems for child node with index {i}: {actualChildrenList[i]}", ex);
            }
        }
    }

    /// <summary>
    /// Kept out of line so that the warning's string formatting does not enlarge the hot collection
    /// loop.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DumpChildDirty(SceneNode child)
    {
        Log.Warn?.Write($"SceneNode.DirtyFlags is {child.DirtyFlags} and not None after calling CollectRenderingItems for SceneNode Id: {child.Id}. All changes should be done in the Update phase and no state change should happen when collecting RenderingItems.");
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void AddChildNode(SceneNode childNode, int insertAtIndex = -1)
    {
        if (childNode == null)
            throw new ArgumentNullException(nameof(childNode));

        // Only a non-negative index inserts. The default -1, and any other negative value, appends
        // at the end.
        var isInsertAtIndex = insertAtIndex >= 0;

        if (childNode.IsDisposed || childNode.IsDisposing)
            throw new InvalidOperationException("Cannot add a disposed " + childNode.GetType().Name + " to GroupNode.");

        // This also rejects adding the same node twice to this group, because its Parent is
        // already this group.
        if (childNode.Parent != null)
            throw new InvalidOperationException("Cannot add the SceneNode to a GroupNode because it is already a child node of another GroupNode");

        // Scenes are compared only when both are set. A node that has not been initialized with
        // any Scene can be added to any group.
        if (childNode.Scene != null && Scene != null && !ReferenceEquals(childNode.Scene, Scene))
            throw new InvalidOperationException("Cannot add SceneNode that was initialized with another Scene object.");

        // The lock and thread checks come after the argument checks, so a null or disposed node
        // reports that error first, even on a locked group.
        CheckAreChildrenLocked();
        CheckThread();


        // For an index greater than Count, List.Insert throws ArgumentOutOfRangeException here. At
        // that point no parent, box or Version change has happened yet.
        if (isInsertAtIndex)
            _children.Insert(insertAtIndex, childNode);
        else
            _children.Add(childNode);

        // The parent is set only after the node is in the list, so Parent and list membership
        // agree from this line on.
        childNode.SetParent(this, true);

        // Resources are initialized here only when the child has no Scene yet and this group's
        // Scene has a GpuDevice. Otherwise the child stays uninitialized at this point, and
        // OnInitializeSceneResources later picks up children whose IsInitialized is false.
        if (childNode.Scene == null && Scene != null)
        {
            if (Scene.GpuDevice != null)
            {
                // We need to use GpuDevice below so that the initialized SceneNode will have the GpuDevice property assigned.
                childNode.InitializeResources(Scene, false);
            }
        }

        var childLocalBoundingBox = childNode.localBoundingBox;

        BoundingBox newBoundingBox;

        // The child's box is first passed through this node's Transform. When the group's box is
        // still undefined, that box is taken as it is. Otherwise it is merged into the existing
        // box.
        if (localBoundingBox.IsUndefined)
        {
            if (Transform != null && !Transform.IsIdentity)
                childLocalBoundingBox.Transform(Transform);

            newBoundingBox = childLocalBoundingBox;
        }
        else
        {
            newBoundingBox = localBoundingBox;

            if (Transform != null && !Transform.IsIdentity)
                childLocalBoundingBox.Transform(Transform);

            newBoundingBox.Add(childLocalBoundingBox);
        }

        // LocalBoundingBoxChanged is raised here only when the box actually changed. The combined
        // flags below are raised on every add regardless.
        if (localBoundingBox != newBoundingBox)
        {
            localBoundingBox = newBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }

        Version++;

        NotifyChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        // Ancestors are marked ChildBoundingBoxChanged, so their cached boxes are recomputed on
        // the next update.
        NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged, updateOnlyUntilSetFlag: true);

        // The event is raised last, so handlers already see the new list entry, Parent, bounding
        // box and Version.
        OnChildrenChanged(NotifyCollectionChangedAction.Add, childNode);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void RemoveChildNodeAt(int index, bool removeFromList, bool updateLocalBoundingBox)
    {
        if (index < 0 || index >= _children.Count)
            throw new ArgumentOutOfRangeException("index");

        var childNode = _children[index];

        // A child whose Parent is already null returns here silently. It stays in the list, and no
        // event is raised and no Version change happens.
        if (childNode.Parent == null)
            return;

        // While this group or the child is being disposed, the lock and thread checks are skipped,
        // so disposal can detach children on a locked group or from another thread.
        if (!IsDisposing && !childNode.IsDisposing)
        {
            CheckAreChildrenLocked();
            CheckThread();
        }

        // This check runs after the lock and thread checks. When it throws, the node is still in
        // this list and nothing has been changed.
        if (!ReferenceEquals(childNode.Parent, this))
            throw new InvalidOperationException($"Cannot remove SceneNode (id: {childNode.Id}) from GroupNode (id: {Id}) because it is added to a different GroupNode (id: {childNode.Parent.Id})");

        childNode.SetParent(null, true);

        NotifyChange(SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged, updateOnlyUntilSetFlag: true);

        // ClearChildNodes passes false here so that the indexes of the remaining children stay
        // valid while it walks backwards. It removes them all at once afterwards.
        if (removeFromList)
            _children.RemoveAt(index);

        // The box is recomputed only after the list removal, so the removed child's box is no
        // longer included. When false is passed, localBoundingBox keeps the old extent until
        // UpdateLocalBoundingBox runs.
        if (updateLocalBoundingBox)
            UpdateLocalBoundingBox();

        Version++;

        OnChildrenChanged(NotifyCollectionChangedAction.Remove, childNode);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void SetChildAt(int index, SceneNode value)
    {
        // Replacement is a remove followed by an insert at the same index. Both the Remove and the
        // Add event fire, and Version rises by two. If AddChildNode then throws, for example
        // because the value is null, already has a parent, or the group is locked, the old child
        // has already been removed and Count is one lower.
        RemoveChildNodeAt(index, removeFromList: true, updateLocalBoundingBox: false);

        AddChildNode(childNode: value, insertAtIndex: index); 
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void ClearChildNodes()
    {
        // An empty group returns without raising Reset and without changing Version.
        if (_children.Count == 0)
            return;
    
        // Walks from the last index to the first. Each call detaches one child and raises its own
        // Remove event, but nothing leaves the list until the single Clear below. Listeners
        // therefore get one Remove event per child followed by one Reset event.
        for (var i = _children.Count - 1; i >= 0; i--)
            RemoveChildNodeAt(i, removeFromList: false, updateLocalBoundingBox: false);

        _children.Clear();

        // One bounding-box recomputation for the whole clear. It yields BoundingBox.Undefined
        // because no children remain.
        UpdateLocalBoundingBox();
        Version++;

        // Reset carries no item list, so listeners that need the removed nodes must take them from
        // the Remove events raised above.
        OnChildrenChanged(NotifyCollectionChangedAction.Reset, (IList<SceneNode>?)null); // Notify that items were removed
    }

    /// <summary>
    /// The GetChild method is used to get a child SceneNode object at specified index.
    /// </summary>
    /// <param name="index"></param>
    /// <returns>child SceneNode object</returns>
    /// <exception cref="ArgumentOutOfRangeException">ArgumentOutOfRangeException is thrown when index is out of range.</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public SceneNode GetChild(int index)
    {
        // This is the same range rule as the indexer, but it is checked here so that the parameter
        // is named "index".
        if (index < 0 || index >= _children.Count)
            throw new ArgumentOutOfRangeException("index");

        return _children[index];
    }

    /// <summary>
    /// Returns first mesh of type T on first ModelNode child with a mesh of typ T.<br />
    /// This method also searches all of its child nodes.<br />
    /// If there is no such mesh the method returns null.
    /// </summary>
    /// <returns>first mesh of type T</returns>
    public T? GetFirstMesh<T>() where T: Mesh
    {
        // ForEachChild visits every ModelNode even after a match. "First" follows the search
        // order, with direct children before descendants.
        T? firstMesh = null;

        ForEachChild<ModelNode>(modelNode =>
        {
            if (firstMesh == null)
            {
                var returnMesh = modelNode.GetMesh() as T;
                if (returnMesh != null)
                    firstMesh = returnMesh;
            }
        });

        return firstMesh;
    }

    /// <summary>
    /// Returns first StandardMesh on first ModelNode child with a mesh of typ StandardMesh.<br />
    /// This method also searches all of its child nodes.<br />
    /// If there is no such mesh the method returns null.
    /// </summary>
    /// <returns>first StandardMesh</returns>
    public StandardMesh? GetFirstStandardMesh() => GetFirstMesh<StandardMesh>();

    /// <summary>
    /// Returns first ModelNode child node.<br />
    /// This method also searches all of its child nodes.<br />
    /// If there is no such ModelNode we return null.
    /// </summary>
    /// <returns>first ModelNode</returns>
    public ModelNode? GetFirstModelNode()
    {
        // Every ModelNode is still visited after the first one is found. The callback only ignores
        // the later ones.
        ModelNode? firstModelNode = null;

        ForEachChild<ModelNode>(modelNode =>
        {
            if (firstModelNode == null)
                firstModelNode = modelNode;
        });

        return firstModelNode;
    }

    /// <summary>
    /// Returns first MeshModelNode child node.<br />
    /// This method also searches all of its child nodes.<br />
    /// If there is no such MeshModelNode we return null.
    /// </summary>
    /// <returns>first MeshModelNode</returns>
    public MeshModelNode? GetFirstMeshModelNode()
    {
        MeshModelNode? firstMeshModelNode = null;

        ForEachChild<MeshModelNode>(meshModelNode =>
        {
            if (firstMeshModelNode == null)
                firstMeshModelNode = meshModelNode;
        });

        return firstMeshModelNode;
    }

    /// <summary>
    /// Locks the Children collection (child SceneNodes cannot be added, removed or replaced after the Children collection was locked)<br />
    /// </summary>
    protected void LockChildren()
    {
        // Only add, remove and replace through CheckAreChildrenLocked are blocked. Removal during
        // disposal skips that check.
        ChildrenLocked = true;
    }

    /// <summary>
    /// Unlocks the Children collection
    /// </summary>
    protected internal void UnlockChildren()
    {
        // Unlocking an unlocked group is a no-op.
        if (!ChildrenLocked)
            return;
        
        ChildrenLocked = false;
    }

    /// <summary>
    /// Checks if Children collection is locked.<br />
    /// If the collection is locked (children SceneNodes cannot be added, removed or replaced)
    /// the method throws an <see cref="InvalidOperationException" />.<br />
    /// </summary>
    protected void CheckAreChildrenLocked()
    {
        if (ChildrenLocked)
            throw new InvalidOperationException("Cannot change GroupNode.Children because the Children collection was locked by the " + GetType().Name);
    }

    /// <summary>
    /// Throws an InvalidOperationException when the children are changed on a wrong thread.<br />
    /// When the GroupNode belongs to a Scene with an initialized GpuDevice, the children can be changed only on the GpuDevice's main thread;
    /// otherwise the children can be changed only on the thread that created the GroupNode.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the children are changed on a wrong thread.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected void CheckThread()
    {
        // Once the group belongs to a Scene with a GpuDevice, only the device's main thread counts
        // and the creating thread no longer matters. Before that, only the thread that ran the
        // constructor may change the children.
        if (Scene != null && Scene.GpuDevice != null)
        {
            // The GroupNode and its children can be changed only on GpuDevice's main thread
            if (!Scene.GpuDevice.IsOnMainThread())
                throw new InvalidOperationException("If GroupNode was created on another thread (thread that is different from the thread that was used to create GpuDevice), then after the GroupNode was initialized the children can be changed only on the GpuDevice's thread.");
        }
        else
        {
            // The GroupNode and its children can be changed only on the thread on which the GroupNode was created
            if (Environment.CurrentManagedThreadId != _initializedOnThreadId)
                throw new InvalidOperationException("It is not allowed to change the children of GroupNode on a thread that is different from the thread that was used to create the GroupNode.");
        }
    }

    /// <summary>
    /// The GetLocalBoundingBox method returns a BoundingBox around the content of this GroupNode (it contains all the children SceneNodes).
    /// <para>
    /// If there is no content, the returned BoundingBox has IsUndefined property set to true.
    /// </para>
    /// </summary>
    /// <param name="updateIfDirty">
    /// A Value that specify if the bounding box should be updated first.
    /// </param>
    /// <returns>BoundingBox structure</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override BoundingBox GetLocalBoundingBox(bool updateIfDirty = true)
    {
        // Children whose mesh is dirty are updated first, so that their localBoundingBox includes
        // meshes created during initialization before the group's box is rebuilt.
        if (updateIfDirty)
        {
            foreach (var child in _children)
            {
                if ((child.DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
                {
                    // We cannot use child.BoundingBox directly because if during initialization a child mesh was created, this mesh was not included into BoundingBox 
                    child.Update();
                }
            }

            UpdateLocalBoundingBox();
        }

        return localBoundingBox;
    }

    /// <summary>
    /// The UpdateBoundingBox method is used to force the update of GroupNode's bounding box.
    /// </summary>
    public void UpdateBoundingBox()
    {
        UpdateLocalBoundingBox();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void UpdateLocalBoundingBox()
    {
        // The box is the merge of all the children's local boxes, with this node's Transform
        // applied once to the result.
        var childrenCount = Count;

        BoundingBox updatedBoundingBox;

        if (childrenCount == 0)
        {
            // With no children the box is BoundingBox.Undefined, which is what AddChildNode tests
            // for before adding the first child.
            updatedBoundingBox = BoundingBox.Undefined;
        }
        else
        {
            updatedBoundingBox = _children[0].localBoundingBox;
            for (int i = 1; i < childrenCount; i++)
                updatedBoundingBox.Add(_children[i].localBoundingBox);

            if (Transform != null && !Transform.IsIdentity)
                updatedBoundingBox.Transform(Transform);
        }

        // LocalBoundingBoxChanged is raised only when the value differs, so repeated calls without
        // changes do not dirty the node.
        if (localBoundingBox != updatedBoundingBox)
        {
            localBoundingBox = updatedBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }

        // The base implementation is called on every path, even when the box did not change.
        base.UpdateLocalBoundingBox();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void OnIsVisibleChanged(bool newIsVisible)
    {
        // Children recompute their visibility before the base notification for this node runs.
        var childrenCount = _children.Count;
        for (var i = 0; i < childrenCount; i++)
            _children[i].UpdateIsVisible();

        base.OnIsVisibleChanged(newIsVisible);
    }

    /// <summary>
    /// The NotifyAllChildSceneNodesChange method sets changeType in DirtyFlags for all child SceneNode objects.
    /// </summary>
    /// <param name="changeType">
    /// Value that specifies what type of change occurred (for example setting this value to SceneNodeDirtyFlags.UpdateRenderingItems will signal that the CollectRenderingItems should be called for this node and all of its child SceneNodes in the next rendering round)
    /// </param>
    /// <param name="updateOnlyUntilSetFlag">
    /// Optional parameter that specifies to stop setting the NotifyFlags if one of the child SceneNode has already this flag set.
    /// Default value is true.
    /// </param>
    /// <param name="updateTopLevelChildrenOnly">
    /// Optional parameter that specifies to update only top level children SceneNodes of this GroupNode (not its children)
    /// </param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags changeType, bool updateOnlyUntilSetFlag = true, bool updateTopLevelChildrenOnly = false)
    {
        var childrenCount = _children.Count;

        for (var i = 0; i < childrenCount; i++)
        {
            var childSceneNode = _children[i];

            // The test is for any bit of changeType. A child that already has one of them is
            // skipped together with its whole subtree, on the assumption that its descendants were
            // flagged when it was.
            if (updateOnlyUntilSetFlag && (childSceneNode.DirtyFlags & changeType) != 0)
                continue;

            childSceneNode.AddDirtyFlags(changeType);

            if (!updateTopLevelChildrenOnly)
            {
                var childGroupNode = childSceneNode as GroupNode;
                // Recursion happens only into groups that have children, which saves calls on
                // empty groups.
                if (childGroupNode != null && childGroupNode._children.Count > 0)
                {
                    childGroupNode.NotifyAllChildSceneNodesChange(changeType, updateOnlyUntilSetFlag, updateTopLevelChildrenOnly);
                }
            }
        }
    }

    /// <summary>
    /// Method that raises the <see cref="ChildrenChanged"/> event.
    /// </summary>
    /// <param name="action">NotifyCollectionChangedAction</param>
    /// <param name="changeSceneNodes">list with changed SceneNode objects</param>
    protected void OnChildrenChanged(NotifyCollectionChangedAction action, IList<SceneNode>? changeSceneNodes)
    {
        // With no subscriber, the null-conditional call skips the argument allocation.
        ChildrenChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changeSceneNodes));
    }

    /// <summary>
    /// Overloaded version of <see cref="OnChildrenChanged(NotifyCollectionChangedAction, IList{SceneNode})"/>.
    /// </summary>
    /// <param name="action">NotifyCollectionChangedAction</param>
    /// <param name="changeSceneNode">changed SceneNode</param>
    protected void OnChildrenChanged(NotifyCollectionChangedAction action, SceneNode? changeSceneNode)
    {
        ChildrenChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changeSceneNode));
    }


    /// <summary>
    /// DumpHierarchy method formats all the visual tree of this node and its children and writes it to the debug output.
    /// <para>
    /// The following information is written for each child SceneNode:
    /// <list type="number">
    ///   <item>Type of the SceneNode (with indentation)</item>
    ///   <item>Child index (if <paramref name="showChildNodeIndex"/> is specified as true)</item>
    ///   <item>GPU handles for MeshModelNode (if <paramref name="showGpuHandles"/> is specified as true)</item>
    ///   <item>BoundingBox (if <paramref name="showWorldBoundingBox" /> is specified as true)</item>
    ///   <item>Mesh bounding box (if <paramref name="showLocalBoundingBox" /> is specified as true)</item>
    ///   <item>Mesh (type and local and world Material bounding box) (if <paramref name="showMeshInfo"/> is specified as true)</item>
    ///   <item>Material (if <paramref name="showMaterialInfo"/> is specified as true)</item>
    ///   <item>Transform (if <paramref name="showTransform"/> is specified as true)</item>
    ///   <item>Dirty flags (if <paramref name="showDirtyFlags"/> is specified as true)</item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="showChildNodeIndex">
    /// Specify if the index of the child SceneNode should be written (show also how deep in visual tree the node is located with the indentation before the index).
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showWorldBoundingBox">
    /// Specify if the world bounding box coordinates for each child SceneNode should be written.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showMeshInfo">
    /// Specify if the info about Mesh (type and bounding box) should be written for MeshModelNode objects.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showLocalBoundingBox">
    /// Specify if the local (mesh) bounding box coordinates should be written.
    /// <para>
    /// Default value is false.
    /// </para>
    /// </param>
    /// <param name="showMaterialInfo">
    /// Specify if the info about Material (type, world material bounding box and mesh bounding box) should be written for MeshModelNode, ModelNode and LineModelNode objects.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showTransform">
    /// Specify if the coordinates of the transform matrix for each child SceneNode should be written.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showDirtyFlags">
    /// Specify if the flag that marks SceneNode as dirty should be written.
    /// <para>
    /// Default value is true.
    /// </para>
    /// </param>
    /// <param name="showLastFrameDirtyFlags">
    /// Specify if the flag that marked SceneNode as dirty in the last rendered frame should be written.
    /// <para>
    /// Default value is false.
    /// </para>
    /// </param>
    /// <param name="showGpuHandles">
    /// Specify if the MeshModelNode should output the mesh GPU buffers and material shader IDs.
    /// <para>
    /// Default value is false.
    /// </para>
    /// </param>
    public void DumpHierarchy(bool showChildNodeIndex = true,
        bool showWorldBoundingBox = true,
        bool showMeshInfo = true,
        bool showLocalBoundingBox = false,
        bool showMaterialInfo = true,
        bool showTransform = true,
        bool showDirtyFlags = true,
        bool showLastFrameDirtyFlags = false,
        bool showGpuHandles = false)
    {
        // GetHierarchyText takes showLocalBoundingBox before showMeshInfo, the reverse of this
        // method's order. The arguments are passed in that order.
        var hierarchyText = GetHierarchyText(showChildNodeIndex, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showTransform, showDirtyFlags, showLastFrameDirtyFlags, showGpuHandles);

        DebugLogger.WriteDebugLine(hierarchyText);
    }

    /// <summary>
    /// Similar method to <see cref="DumpHierarchy"/>, but it returns the text instead of writing it.
    /// </summary>
    public string GetHierarchyText(bool showChildNodeIndex = true,
        bool showWorldBoundingBox = true,
        bool showLocalBoundingBox = false,
        bool showMeshInfo = true,
        bool showMaterialInfo = true,
        bool showTransform = true,
        bool showDirtyFlags = true,
        bool showLastFrameDirtyFlags = false,
        bool showGpuHandles = false)
    {
        var sb = new StringBuilder();

        DumpHierarchy(0, this, 0, sb, showChildNodeIndex, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showTransform, showDirtyFlags, showLastFrameDirtyFlags, showGpuHandles);

        return sb.ToString();
    }

    /// <summary>
    /// Each level is indented by 4 more spaces than its parent. The root (this) gets no index
    /// prefix.
    /// </summary>
    private void DumpHierarchy(int childIndex, SceneNode node, int level, StringBuilder sb, bool showChildNodeIndex, bool showWorldBoundingBox, bool showLocalBoundingBox, bool showMeshInfo, bool showMaterialInfo, bool showTransform, bool showDirtyFlags, bool showLastFrameDirtyFlags, bool showGpuHandles = false)
    {
        // Show node indentation
        sb.Append(' ', level);

        // Show child node index
        if (showChildNodeIndex && !ReferenceEquals(node, this)) // Do not show index for first (this) node
            sb.AppendFormat("[{0}] ", childIndex);


        // The matrix index is always hidden in hierarchy dumps, whatever the caller asks for.
        node.GetOverviewText(sb, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showMatrixIndex: false, showTransform: showTransform, showDirtyFlags: showDirtyFlags, showLastFrameDirtyFlags: showLastFrameDirtyFlags, showGpuHandles: showGpuHandles);

        sb.AppendLine();

        // Any GroupNode in the tree is expanded through its indexer, in list order.
        if (node is GroupNode groupNode)
        {
            for (var i = 0; i < groupNode.Count; i++)
            {
                var childNode = groupNode[i];

                DumpHierarchy(i, childNode, level + 4, sb, showChildNodeIndex, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showTransform, showDirtyFlags, showLastFrameDirtyFlags, showGpuHandles);
            }
        }
    }

    /// <summary>
    /// Overrides the <see cref="SceneNode.GetOverviewText"/> method to include additional information specific to the <see cref="GroupNode"/>.
    /// </summary>
    /// <param name="sb">The <see cref="StringBuilder"/> object to which the overview text is appended.</param>
    /// <param name="showWorldBoundingBox">Indicates whether to show the world bounding box information.</param>
    /// <param name="showLocalBoundingBox">Indicates whether to show the local bounding box information.</param>
    /// <param name="showMeshInfo">Indicates whether to show mesh information.</param>
    /// <param name="showMaterialInfo">Indicates whether to show material information.</param>
    /// <param name="showMatrixIndex">Indicates whether to show the matrix index.</param>
    /// <param name="showTransform">Indicates whether to show the transform information.</param>
    /// <param name="showDirtyFlags">Indicates whether to show the dirty flags information.</param>
    /// <param name="showLastFrameDirtyFlags">Indicates whether to show the dirty flags from the last frame.</param>
    /// <param name="showGpuHandles">Indicates whether to show GPU handles.</param>
    /// <remarks>
    /// This method extends the base <see cref="SceneNode.GetOverviewText"/> method by appending information about the number of child nodes that belong to the group.
    /// </remarks>
    public override void GetOverviewText(StringBuilder sb,
        bool showWorldBoundingBox = true,
        bool showLocalBoundingBox = false,
        bool showMeshInfo = true,
        bool showMaterialInfo = true,
        bool showMatrixIndex = true,
        bool showTransform = true,
        bool showDirtyFlags = true,
        bool showLastFrameDirtyFlags = false,
        bool showGpuHandles = false)
    {
        // Position where this node's text starts. The search below looks only at text written
        // after it.
        var sbLength = sb.Length;
        base.GetOverviewText(sb, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showMatrixIndex: false, showTransform: showTransform, showDirtyFlags: showDirtyFlags, showLastFrameDirtyFlags: showLastFrameDirtyFlags, showGpuHandles: showGpuHandles);

        // The child count is inserted before the first double space of this node's text. For
        // example, "A  B" becomes "A  ChildrenCount: 3  B". Without a double space it is appended
        // at the end. ToString copies the whole builder on each call.
        var newLine2 = sb.ToString().IndexOf("  ", sbLength + 1, StringComparison.OrdinalIgnoreCase);
        if (newLine2 != -1)
            sb.Insert(newLine2, $"  ChildrenCount: {_children.Count}");
        else
            sb.AppendFormat("  ChildrenCount: {0}", _children.Count);
    }


    /// <summary>
    /// Removes the specified child SceneNode from the children list when this GroupNode is not being disposed.
    /// </summary>
    internal void RemoveChildFromList(SceneNode childNode)
    {
        // While this group is disposing, DisposeChildren owns the list and clears it itself, so
        // individual removals are skipped.
        if (IsDisposed || IsDisposing)
            return;

        // This is a raw list removal. It does not change Parent, does not raise events or dirty
        // flags, does not increase Version and does not update the bounding box.
        ChildList.Remove(childNode);
    }

    /// <summary>
    /// Allows an object to try to free resources and perform other cleanup operations before it is reclaimed by garbage collection.
    /// </summary>
    /// <param name="disposing">Specify true if Dispose method was called manually; false when called from finalizer</param>
    protected override void Dispose(bool disposing)
    {
        // Children are disposed only on the explicit Dispose path. From a finalizer, other managed
        // objects are not touched.
        if (disposing)
        {
            DisposeChildren(null, useCustomDisposeSettings: false);
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// This method disposes all child SceneNode objects
    /// </summary>
    /// <param name="disposeMeshes"></param>
    /// <param name="disposeMaterials"></param>
    /// <param name="disposeTextures">Specify if all the textures created for materials should also be disposed. Default value is true.</param>
    /// <param name="runSceneCleanup">Set tot true to also run the Scene.Cleanup method to dispose also the shared resources (shaders, materials or meshes) that are no longer used in any SceneNode</param>
    public void DisposeAllChildren(bool disposeMeshes, bool disposeMaterials, bool disposeTextures = true, bool runSceneCleanup = false)
    {
        // StartIndex and ItemCount of 0 are placeholders here, because useCustomDisposeSettings is
        // false and the full list is disposed. The group itself stays alive and can take new
        // children.
        var customDisposeSettings = new CustomDisposeSettings(0, 0, disposeMeshes, disposeMaterials, disposeTextures);
        DisposeChildren(customDisposeSettings, useCustomDisposeSettings: false);

        if (runSceneCleanup && Scene != null)
            Scene.Cleanup(false, false, false, false, true);
    }

    /// <summary>
    /// DisposeWithAllChildren method calls Dispose first for all of the child SceneNodes. Then it calls this.Dispose method to dispose this GroupNode.
    /// </summary>
    /// <param name="disposeMeshes"></param>
    /// <param name="disposeMaterials"></param>
    /// <param name="disposeTextures">Specify if all the textures created for materials should also be disposed. Default value is true.</param>
    /// <param name="runSceneCleanup">Set tot true to also run the Scene.Cleanup method to dispose also the shared resources (shaders, materials or meshes) that are no longer used in any SceneNode</param>
    public void DisposeWithAllChildren(bool disposeMeshes, bool disposeMaterials, bool disposeTextures = true, bool runSceneCleanup = false)
    {
        // Children are disposed first with the requested mesh and material settings. The later
        // Dispose() then finds an empty child list, so its own DisposeChildren call has nothing
        // left to do.
        var customDisposeSettings = new CustomDisposeSettings(0, 0, disposeMeshes, disposeMaterials, disposeTextures);
        DisposeChildren(customDisposeSettings, useCustomDisposeSettings: false);

        Dispose();

        if (runSceneCleanup && Scene != null)
            Scene.Cleanup(false, false, false, false, true);
    }

    /// <summary>
    /// This methods disposes the child SceneNode objects beginning at child index startIndex and disposes count child SceneNode objects.
    /// </summary>
    /// <param name="startIndex"></param>
    /// <param name="count"></param>
    /// <param name="disposeMeshes"></param>
    /// <param name="disposeMaterials"></param>
    /// <param name="disposeTextures">Specify if all the textures created for materials should also be disposed. Default value is true.</param>
    /// <param name="runSceneCleanup">Set tot true to also run the Scene.Cleanup method to dispose also the shared resources (shaders, materials or meshes) that are no longer used in any SceneNode</param>
    public void DisposeChildren(int startIndex, int count, bool disposeMeshes, bool disposeMaterials, bool disposeTextures = true, bool runSceneCleanup = false)
    {
        // startIndex may equal Count only together with count 0, which disposes nothing. With
        // Count 5, (5, 0) passes, and (3, 3) throws for count because 3 + 3 > 5.
        if (startIndex < 0 || startIndex > Count)
            throw new ArgumentOutOfRangeException("startIndex");
        if (count < 0 || startIndex + count > Count)
            throw new ArgumentOutOfRangeException("count");


        var customDisposeSettings = new CustomDisposeSettings(startIndex, count, disposeMeshes, disposeMaterials, disposeTextures);
        DisposeChildren(customDisposeSettings, useCustomDisposeSettings: true);

        if (runSceneCleanup && Scene != null)
            Scene.Cleanup(false, false, false, false, true);
    }

    
    private void DisposeChildren(CustomDisposeSettings? customDisposeSettings, bool useCustomDisposeSettings)
    {
        var sceneNodes = ChildList;
        var count = sceneNodes.Count;

        SceneNode childSceneNode;
        if (customDisposeSettings == null)
        {
            // Plain disposal with no settings. Children are detached and disposed from last to
            // first, and then the list is cleared once. No ChildrenChanged events are raised and
            // Version does not change.
            for (var i = count - 1; i >= 0; i--)
            {
                childSceneNode = sceneNodes[i];

                childSceneNode.SetParent(null, false);

                if (!childSceneNode.IsDisposed)
                    childSceneNode.Dispose();
            }

            sceneNodes.Clear();
        }
        else
        {
            int startIndex, stopIndex;
            if (useCustomDisposeSettings)
            {
                startIndex = customDisposeSettings.StartIndex;
                stopIndex = customDisposeSettings.StartIndex + customDisposeSettings.ItemCount;
            }
            else
            {
                startIndex = 0;
                stopIndex = Count;
            }

            // Walks from the last index down to startIndex, and stopIndex is exclusive.
            // DisposeChildren(2, 3, ...) disposes indexes 4, 3 and 2, and then RemoveRange(2, 3)
            // takes them out. When useCustomDisposeSettings is false, the whole list from 0 to
            // Count is covered and StartIndex and ItemCount are ignored.
            for (var i = stopIndex - 1; i >= startIndex; i--)
            {
                childSceneNode = sceneNodes[i];

                childSceneNode.SetParent(null, false);

                MeshModelNode? childMeshModelNode;
                ModelNode? childModelNode;
                LineBaseNode? childLineBaseNode;
                GroupNode? childGroupNode;

                // The first matching type wins. A node that matches several of these type tests
                // gets only the first branch's mesh and material handling.
                if ((childMeshModelNode = childSceneNode as MeshModelNode) != null)
                {
                    // DisposeMeshes takes the material and texture flags along. When only
                    // DisposeMaterials is set, the mesh is left alone.
                    if (customDisposeSettings.DisposeMeshes)
                        childMeshModelNode.DisposeWithMeshAndMaterial(customDisposeSettings.DisposeMaterials, customDisposeSettings.DisposeTextures);
                    else if (customDisposeSettings.DisposeMaterials)
                        childMeshModelNode.DisposeWithMaterial(customDisposeSettings.DisposeTextures);
                }
                else if ((childModelNode = childSceneNode as ModelNode) != null)
                {
                    if (customDisposeSettings.DisposeMaterials)
                        childModelNode.DisposeWithMaterial(customDisposeSettings.DisposeTextures);
                }
                else if ((childLineBaseNode = childSceneNode as LineBaseNode) != null)
                {
                    if (customDisposeSettings.DisposeMaterials)
                        childLineBaseNode.DisposeWithMaterial();
                }
                else if ((childGroupNode = childSceneNode as GroupNode) != null)
                {
                    // A nested group disposes its entire child list with the same flags,
                    // regardless of the range given for this level.
                    childGroupNode.DisposeChildren(customDisposeSettings, useCustomDisposeSettings: false);
                }

                // Dispose is called after the resource-specific disposal above, and it is skipped
                // for nodes that are already disposed.
                if (!childSceneNode.IsDisposed)
                    childSceneNode.Dispose();
            }

            // No events are raised and Version is not changed for children removed by disposal.
            if (startIndex == 0 && stopIndex == Count)
                _children.Clear();
            else
                _children.RemoveRange(startIndex, (stopIndex - startIndex));
        }
    }

    /// <summary>
    /// StartIndex and ItemCount are read only when DisposeChildren is called with
    /// useCustomDisposeSettings set to true.
    /// </summary>
    private record class CustomDisposeSettings(int StartIndex, int ItemCount, bool DisposeMeshes, bool DisposeMaterials, bool DisposeTextures);


    /// <summary>
    /// The GetById method returns a child SceneNode by the specified id (child nodes of this nodes are searched too).
    /// <para>
    /// If SceneNode is not found, then the method returns null.
    /// </para>
    /// </summary>
    /// <param name="sceneNodeId">SceneNode ID</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetById method should search (GroupNode child nodes are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <returns>SceneNode instance or null</returns>
    public T? GetById<T>(int sceneNodeId, int searchDepth = int.MaxValue) where T : SceneNode
    {
        // The depth follows the remainingDepth rule: 0 searches direct children only and 1 also
        // searches grandchildren.
        return GetChildById<T>(sceneNodeId, searchDepth);
    }

    /// <summary>
    /// The GetById method returns a child SceneNode by the specified id (child nodes of this nodes are searched too).
    /// <para>
    /// If SceneNode is not found, then the method returns null.
    /// </para>
    /// </summary>
    /// <param name="sceneNodeId">SceneNode ID</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetById method should search (GroupNode child nodes are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <returns>SceneNode instance or null</returns>
    public SceneNode? GetById(int sceneNodeId, int searchDepth = int.MaxValue)
    {
        return GetChildById<SceneNode>(sceneNodeId, searchDepth);
    }

    /// <summary>
    /// The GetChild method returns a child SceneNode by the specified name (child nodes of this nodes are searched too).
    /// <para>
    /// The name can contain a wildcard * character before the beginning, at the end or at both the beginning and the end of the name.<br />
    /// For example a name of "Box*" would return the first SceneNode/MeshModelNode whose name contains "Box" at the begging like "Box01", "BoxFromNode3",
    /// while using *XZY* would return the first child whose name contains the text "XZY": "XZY500", "NameXZYThing", "999XZYAdd" ...
    /// </para>
    /// <para>
    /// If SceneNode with provided name is not found, then the method returns null.
    /// </para>
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <returns>SceneNode instance or null</returns>
    public SceneNode? GetChild(string name, int searchDepth = int.MaxValue)
    {
        // A null name returns null here, whereas GetChild<T>(null) returns the first child of type
        // T.
        if (name == null)
            return null;

        return GetChild<SceneNode>(null, name, searchDepth);
    }

    /// <summary>
    /// The GetChild method returns a child node of requested type and with the specified name (child nodes of this nodes are searched too).
    /// <para>
    /// Type can be any type that inherits from SceneNode (for example ModelNode, GroupNode, MeshModelNode, PointLightNode, DirectionalLightNode, SpotLightNode).
    /// </para>
    /// <para>
    /// The name can contain a wildcard * character before the beginning, at the end or at both the beginning and the end of the name.<br />
    /// For example a name of "Box*" would return the first GroupNode/ModelNode/MeshModelNode whose name contains "Box" at the begging like "Box01", "BoxFromNode3",
    /// while using *XZY* would return the first GroupNode/ModelNode/MeshModelNode whose name contains the text "XZY": "XZY500", "NameXZYThing", "999XZYAdd" ...
    /// </para>
    /// <para>If name or type cannot be found, null is returned.</para>
    /// <para>GetChild also searches for all child GroupNodes and their children falling back down the visual tree until the searchdepth reaches zero.</para>
    /// </summary>
    /// <param name="name">Element(s) name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <returns>A node with the corresponding name and type, or null if not found.</returns>
    public T? GetChild<T>(string? name = null, int searchDepth = int.MaxValue) where T : SceneNode
    {
        // A null name matches any child of type T.
        return GetChild<T>(null, name, searchDepth);
    }


    /// <summary>
    /// The GetAllChildren method returns all child SceneNode with the specified name (child nodes of this nodes are searched too).
    /// <para>
    /// The difference from enumerating the GroupNode is that this method also returns child nodes of child GroupNodes.
    /// </para>
    /// <para>
    /// The name can contain a wildcard * character before the beginning, at the end or at both the beginning and the end of the name.<br />
    /// For example a name of "Box*" would return all SceneNode/ModelNode/MeshModelNode whose names contain "Box" at the begging like "Box01", "BoxFromNode3",
    /// while using *XZY* would return all SceneNode/ModelNode/MeshModelNode whose names contain the text "XZY": "XZY500", "NameXZYThing", "999XZYAdd" ...
    /// </para>
    /// <para>GetAllChildren also searches all child GroupNodes and their children falling back down the visual tree until the searchdepth reaches zero.</para>
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetAllChildren method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <returns>List with found SceneNode objects.</returns>
    public List<SceneNode> GetAllChildren(string? name = null, int searchDepth = int.MaxValue)
    {
        var list = new List<SceneNode>();
        // A list is passed, so every match is collected. The returned single node is ignored.
        GetChild<SceneNode>(list, name, searchDepth);
        return list;
    }

    /// <summary>
    /// The GetAllChildren method returns the children with the provided type T (child nodes of this nodes are searched too).
    /// </summary>
    /// <typeparam name="T">T == SceneNode, ModelNode, MeshModelNode, LightNode ...</typeparam>
    /// <param name="name">SceneNode name. null means no name check. If the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the GetAllChildren method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <returns>List with found child nodes.</returns>
    public List<T> GetAllChildren<T>(string? name = null, int searchDepth = int.MaxValue) where T : SceneNode
    {
        var list = new List<T>();
        GetChild<T>(list, name, searchDepth);
        return list;
    }



    /// <summary>
    /// The CollectAllChildren method is similar to GetAllChildren method, but it adds the found child nodes to the specified list.
    /// <para>
    /// The name can contain a wildcard * character before the beginning, at the end or at both the beginning and the end of the name.<br />
    /// For example a name of "Box*" would return all SceneNode/ModelNode/MeshModelNode whose names contain "Box" at the begging like "Box01", "BoxFromNode3",
    /// while using *XZY* would return all SceneNode/ModelNode/MeshModelNode whose names contain the text "XZY": "XZY500", "NameXZYThing", "999XZYAdd" ...
    /// </para>
    /// <para>CollectAllChildren also searches all child GroupNodes and their children falling back down the visual tree until the searchdepth reaches zero.</para>
    /// </summary>
    /// <param name="children">List that will be filled with child nodes</param>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the CollectAllChildren method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <exception cref="ArgumentNullException">ArgumentNullException is thrown when children list is null.</exception>
    public void CollectAllChildren<T>(List<T> children, string? name = null, int searchDepth = int.MaxValue) where T : SceneNode
    {
        // An explicit check, because the private GetChild treats a null list as "return the first
        // match".
        if (children == null)
            throw new ArgumentNullException(nameof(children));

        GetChild<T>(children, name, searchDepth);
    }

    private T? GetChild<T>(List<T>? list, string? name = null, int searchDepth = int.MaxValue) where T : SceneNode
    {
        // A null name means no name filter, so only the type decides.
        if (name == null)
        {
            // Name is not set - return first child that is of type T
            return GetAnyChild<T>(list, searchDepth);
        }

        // Only the position of the first '*' is used. Patterns with more '*' characters are
        // validated in GetStringParts.
        var firstWildcardIndex = name.IndexOf('*', StringComparison.Ordinal);
        if (firstWildcardIndex != -1)    // Check if there is an '*' in the name
        {
            var length = name.Length;
            // A single "*" matches every name, so it takes the same path as a null name.
            if (length == 1)
            {
                // name == "*" --> return any child
                return GetAnyChild<T>(list, searchDepth);
            }

            GetStringParts(name, firstWildcardIndex, out var namePrefix, out var nameSuffix, out var nameContains);
            return FindChildByNameParts(list, namePrefix, nameSuffix, nameContains, searchDepth);
        }

        // "Normal" search - no wildcards - use name to search
        return FindChildByName<T>(list, name, searchDepth);
    }


    /// <summary>
    /// An enumerator of all child nodes of this GroupNode and all child nodes of child GroupNodes, grandchild GroupNodes and so on.
    /// <para>Note that the following methods should not be called while enumerating the child nodes:</para>
    /// <list type="bullet">
    ///   <item><see cref="Add(SceneNode)"/></item>
    ///   <item><see cref="Clear()"/></item>
    ///   <item><see cref="Remove(SceneNode)"/></item>
    ///   <item><see cref="RemoveAt(int)"/></item>
    ///   <item><see cref="Insert"/></item>
    /// </list>
    /// </summary>
    /// <returns>IEnumerable of SceneNode objects</returns>
    public IEnumerable<SceneNode> GetEachChild()
    {
        // The enumerator is lazy and yields in the same order as the search helpers. First come
        // all direct children, then the contents of each child GroupNode in list order. For
        // children [A, G1(x, y), B, G2(z)] it yields A, G1, B, G2, x, y, z. There is no depth
        // limit and no Version check here, and _children.Count is re-read on every step. Changing
        // the children while enumerating can therefore skip or repeat nodes instead of throwing.
        var goDownTheTree = -1;

        for (var i = 0; i < _children.Count; i++)
        {
            var childSceneNode = _children[i];
            yield return childSceneNode;

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childSceneNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    foreach (var item in childGroupNode.GetEachChild())   // Go recursively through all the levels
                        yield return item;
                }
            }
        }
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <param name="childNodeAction">Action that will be executed for each child SceneNode</param>
    public void ForEachChild(Action<SceneNode> childNodeAction)
    {
        ForEachChild<SceneNode>(name: null, searchDepth: int.MaxValue, childNodeAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action with a name filter for each child SceneNodes in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(string? name, Action<SceneNode> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth: int.MaxValue, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action with a name filter for each child SceneNodes in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <br />
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(string? name, int searchDepth, Action<SceneNode> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(Action<T> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name: null, searchDepth: int.MaxValue, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T with specified name in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, Action<T> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name, searchDepth: int.MaxValue, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T with specified name in this ModelNode (child nodes of this ModelNode are also included and returned)
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, int searchDepth, Action<T> childNodeFoundAction) where T : SceneNode
    {
        // The dispatch matches GetChild: null or "*" visits every child of type T, a pattern with
        // '*' uses prefix, suffix or contains, and anything else must match exactly.
        if (name == null)
        {
            // no name - perform action on each child
            ForEachAnyChild<T>(childNodeFoundAction, searchDepth);
            return;
        }

        var firstWildcardIndex = name.IndexOf('*', StringComparison.Ordinal);
        if (firstWildcardIndex != -1)    // Check if there is an '*' in the name
        {
            var length = name.Length;
            if (length == 1)
            {
                // name == "*" --> perform action on each child
                ForEachAnyChild<T>(childNodeFoundAction, searchDepth);
                return;
            }

            GetStringParts(name, firstWildcardIndex, out var namePrefix, out var nameSuffix, out var nameContains);
            ForEachChildWithNameParts(childNodeFoundAction, namePrefix, nameSuffix, nameContains, searchDepth);
        }
        else
        {
            ForEachChildWithName<T>(childNodeFoundAction, name, searchDepth); //recursive, compare name
        }
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <param name="childNodeAction">Action that will be executed for each child SceneNode</param>
    public void ForEachChild(Action<SceneNode, Matrix4x4> childNodeAction)
    {
        // Identity means direct children receive no extra transform.
        ForEachChild<SceneNode>(name: null, searchDepth: int.MaxValue, parentTransformMatrix: Matrix4x4.Identity, childNodeAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload add the specified parentTransformMatrix to the calculated combined transformation matrix and use this modified matrix in the action.
    /// </para>
    /// </summary>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeAction">Action that will be executed for each child SceneNode</param>
    public void ForEachChild(Matrix4x4 parentTransformMatrix, Action<SceneNode, Matrix4x4> childNodeAction)
    {
        ForEachChild<SceneNode>(name: null, searchDepth: int.MaxValue, parentTransformMatrix: parentTransformMatrix, childNodeAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(String? name, Action<SceneNode, Matrix4x4> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth: int.MaxValue, parentTransformMatrix: Matrix4x4.Identity, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload add the specified parentTransformMatrix to the calculated combined transformation matrix and use this modified matrix in the action.
    /// </para>
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(string? name, Matrix4x4 parentTransformMatrix, Action<SceneNode, Matrix4x4> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth: int.MaxValue, parentTransformMatrix: parentTransformMatrix, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(string? name, int searchDepth, Action<SceneNode, Matrix4x4> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth, parentTransformMatrix: Matrix4x4.Identity, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload enables setting the searchDepth and allows setting a parentTransformMatrix that will be combined with all the transformations of parent nodes.
    /// </para>
    /// </summary>
    /// <param name="name">SceneNode name - if the name starts and/or ends with an * sign than a wildcard is used to search child SceneNode objects.</param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild(string? name, int searchDepth, Matrix4x4 parentTransformMatrix, Action<SceneNode, Matrix4x4> childNodeFoundAction)
    {
        ForEachChild<SceneNode>(name, searchDepth, parentTransformMatrix, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name: null, searchDepth: int.MaxValue, parentTransformMatrix: Matrix4x4.Identity, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload add the specified parentTransformMatrix to the calculated combined transformation matrix and use this modified matrix in the action.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(Matrix4x4 parentTransformMatrix, Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name: null, searchDepth: int.MaxValue, parentTransformMatrix: parentTransformMatrix, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T with specified name in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name, searchDepth: int.MaxValue, parentTransformMatrix: Matrix4x4.Identity, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T with specified name in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload add the specified parentTransformMatrix to the calculated combined transformation matrix and use this modified matrix in the action.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, Matrix4x4 parentTransformMatrix, Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name, searchDepth: int.MaxValue, parentTransformMatrix: parentTransformMatrix, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T with specified name in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, int searchDepth, Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        ForEachChild<T>(name, searchDepth, parentTransformMatrix: Matrix4x4.Identity, childNodeFoundAction);
    }

    /// <summary>
    /// ForEachChild method executes an Action for each child SceneNodes of type T in this ModelNode and also provides the combined transformation matrix of this GroupNode and all its parent nodes to this node.
    /// <para>
    /// This overload enables setting the searchDepth and allows setting a parentTransformMatrix that will be combined with all the transformations of parent nodes.
    /// </para>
    /// </summary>
    /// <typeparam name="T">type to return (some SceneNode type that derives from SceneNode)</typeparam>
    /// <param name="name">SceneNode name - the name can contain wildcard * at the beginning and/or at the end of the name.
    /// <para>
    /// For example using "Box" will return all SceneNodes whose Name is equal to "Box",
    /// while "*Box" would return all SceneNode objects whose name ends with "Box" (for example "MainBox", "MyBox", "CarabBox"),
    /// "Box*" would return all SceneNode/MeshModelNode objects whose name start with "Box" ("Box1", "Box0031" , "BoxFromNode3"/>
    /// and " *Box* " would return all SceneNode objects whose Name contains the text "Box".
    /// </para>
    /// </param>
    /// <param name="searchDepth">
    /// The searchDepth parameter that specifies how many levels the ForEachChild method should search (GroupNode child nodes (and their child SceneNodes) are searched for more levels):
    /// <br />
    /// - To search directly only child sceneNodes of this GroupNode use the searchDepth of 0.<br />
    /// - To go through child nodes of child nodes use the searchDepth of &gt;= 1.
    /// <para>
    /// Default value is int.MaxValue.
    /// </para>
    /// </param>
    /// <param name="parentTransformMatrix">Parent combined transformation matrix that will be added to the calculated combined transformation matrix (the actionMethod will receive this combined transformation matrix)</param>
    /// <param name="childNodeFoundAction">Action</param>
    public void ForEachChild<T>(string? name, int searchDepth, Matrix4x4 parentTransformMatrix, Action<T, Matrix4x4> childNodeFoundAction) where T : SceneNode
    {
        // Same dispatch as the overload without matrices, with parentTransformMatrix threaded
        // through every branch.
        if (name == null)
        {
            ForEachAnyChild<T>(childNodeFoundAction, searchDepth, parentTransformMatrix);
            return;
        }

        var firstWildcardIndex = name.IndexOf('*', StringComparison.Ordinal);
        if (firstWildcardIndex != -1)    // Check if there is an '*' in the name
        {
            var length = name.Length;
            if (length == 1)
            {
                ForEachAnyChild<T>(childNodeFoundAction, searchDepth, parentTransformMatrix);
                return;
            }

            GetStringParts(name, firstWildcardIndex, out var namePrefix, out var nameSuffix, out var nameContains);
            ForEachChildWithNameParts(childNodeFoundAction, namePrefix, nameSuffix, nameContains, searchDepth, parentTransformMatrix);
        }
        else    // "Normal" search - no wildcards - use name to search
        {
            ForEachChildWithName<T>(childNodeFoundAction, name, searchDepth, parentTransformMatrix);
        }
    }

    /// <summary>
    /// All search helpers share one order. First every direct child of this group is tested, and
    /// then each child GroupNode subtree is searched in list order. For children [A, G1(x, G3(w)),
    /// G2(z)] the visit order is A, G1, G2, x, G3, w, z. It is not purely breadth-first, because w
    /// comes before z. The first match in this order is the one returned.
    /// </summary>
    private T? FindChildByNameParts<T>(List<T>? list, string? namePrefix, string? nameSuffix, string? nameContains, int remainingDepth) where T : SceneNode
    {
        // remainingDepth counts the levels still allowed below this one. 0 tests only this group's
        // direct children, because the recursive calls receive -1 and return at once. int.MaxValue
        // effectively means unlimited, and decrementing it never overflows.
        if (remainingDepth < 0)
            return null;

        // Index of the first child GroupNode. The second pass starts there so that leading
        // non-group children are not tested again.
        var goDownTheTree = -1;

        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];
            var childName = childNode.Name;

            if (childNode is T nodeT)
            {
                // A null part is not checked. All comparisons are ordinal and therefore
                // case-sensitive, so "box*" does not match "Box01".
                if ((namePrefix == null || childName.StartsWith(namePrefix, StringComparison.Ordinal)) &&
                    (nameSuffix == null || childName.EndsWith(nameSuffix, StringComparison.Ordinal)) &&
                    (nameContains == null || childName.Contains(nameContains, StringComparison.Ordinal)))
                {
                    // With a list, every match is collected and the search never stops early.
                    // Without a list, the first match ends the search at this level.
                    if (list != null)
                    {
                        list.Add(nodeT);
                    }
                    else
                    {
                        return nodeT;
                    }
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    // In list mode the recursive call always returns null, so every subtree is
                    // walked and adds its matches to the same list.
                    var returnChildNode = childGroupNode.FindChildByNameParts(list, namePrefix, nameSuffix, nameContains, remainingDepth - 1);
                    if (returnChildNode != null)
                        return returnChildNode;
                }
            }
        }

        return null;
    }

    private T? FindChildByName<T>(List<T>? list, string name, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return null;

        var goDownTheTree = -1;
        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];

            // The exact-name match is ordinal and case-sensitive.
            if (childNode is T nodeT && name.Equals(childNode.Name, StringComparison.Ordinal))
            {
                if (list != null)
                {
                    list.Add(nodeT);
                }
                else
                {
                    return nodeT;
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    var returnChildNode = childGroupNode.FindChildByName(list, name, remainingDepth - 1);
                    if (returnChildNode != null)
                        return returnChildNode;
                }
            }
        }

        return null;
    }

    private T? GetAnyChild<T>(List<T>? list, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return null;

        var goDownTheTree = -1;
        for (var i = 0; i < _children.Count; i++)
        {
            if (_children[i] is T nodeT)
            {
                if (list != null)
                {
                    list.Add(nodeT);
                }
                else
                {
                    return nodeT;
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && _children[i] is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    var returnChildNode = childGroupNode.GetAnyChild(list, remainingDepth - 1);
                    if (returnChildNode != null)
                        return returnChildNode;
                }
            }
        }

        return null;
    }

    private T? GetChildById<T>(int sceneNodeId, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return null;

        var goDownTheTree = -1;

        for (var i = 0; i < _children.Count; i++)
        {
            // A node whose id matches but that is not of type T is skipped, and the search
            // continues. The first node of type T with that id in search order is returned.
            if (_children[i] is T nodeT && nodeT.Id == sceneNodeId)
                return nodeT;

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && _children[i] is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    var returnChildNode = childGroupNode.GetChildById<T>(sceneNodeId, remainingDepth - 1);
                    if (returnChildNode != null)
                        return returnChildNode;
                }
            }
        }

        return null;
    }


    private void ForEachChildWithNameParts<T>(Action<T> childNodeAction, string? namePrefix, string? nameSuffix, string? nameContains, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        // This group's Version is captured before the loop so that any add, remove or replace done
        // by the callback on this group's children is detected.
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];
            var childName = childNode.Name;
            if (childNode is T nodeT)
            {
                if ((namePrefix == null || childName.StartsWith(namePrefix, StringComparison.Ordinal)) &&
                    (nameSuffix == null || childName.EndsWith(nameSuffix, StringComparison.Ordinal)) &&
                    (nameContains == null || childName.Contains(nameContains, StringComparison.Ordinal)))
                {
                    childNodeAction(nodeT);

                    // The check runs after each callback. Only this group's own Version is
                    // compared, so changes the callback makes to other groups are not caught at
                    // this level. An exception thrown by the callback propagates unchanged.
                    if (Version != versionAtStart)
                        throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                    childGroupNode.ForEachChildWithNameParts(childNodeAction, namePrefix, nameSuffix, nameContains, remainingDepth - 1);
            }
        }
    }


    private void ForEachChildWithNameParts<T>(Action<T, Matrix4x4> childNodeAction, string? namePrefix, string? nameSuffix, string? nameContains, int remainingDepth, Matrix4x4 combinedParentMatrix) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];
            var childName = childNode.Name;
            if (childNode is T nodeT)
            {
                if ((namePrefix == null || childName.StartsWith(namePrefix, StringComparison.Ordinal)) &&
                    (nameSuffix == null || childName.EndsWith(nameSuffix, StringComparison.Ordinal)) &&
                    (nameContains == null || childName.Contains(nameContains, StringComparison.Ordinal)))
                {
                    childNodeAction(nodeT, combinedParentMatrix);

                    if (Version != versionAtStart)
                        throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    // An identity or absent Transform passes the parent matrix through unchanged,
                    // which saves a 4x4 multiply per level.
                    if (childGroupNode.Transform == null || childGroupNode.Transform.IsIdentity)
                    {
                        childGroupNode.ForEachChildWithNameParts(childNodeAction, namePrefix, nameSuffix, nameContains, remainingDepth - 1, combinedParentMatrix);
                    }
                    else
                    {
                        // System.Numerics multiplies row vectors from the left, so the nested
                        // group's own Transform is applied before the accumulated parent matrix.
                        // For example, take a nested group translated by (1,0,0) under a parent
                        // matrix that scales by 2. Its origin maps first to (1,0,0) and then to
                        // (2,0,0). Direct children of the group where the walk starts receive the
                        // matrix that was passed in. Only each nested GroupNode's Transform is
                        // multiplied on when descending into it.
                        var combinedChildMatrix = childGroupNode.Transform.Value * combinedParentMatrix;
                        childGroupNode.ForEachChildWithNameParts(childNodeAction, namePrefix, nameSuffix, nameContains, remainingDepth - 1, combinedChildMatrix);
                    }
                }
            }
        }
    }


    private void ForEachChildWithName<T>(Action<T> childNodeAction, string name, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];
            if (childNode is T nodeT)
            {
                if (name.Equals(childNode.Name, StringComparison.Ordinal))
                {
                    childNodeAction(nodeT);

                    if (Version != versionAtStart)
                        throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                    childGroupNode.ForEachChildWithName(childNodeAction, name, remainingDepth - 1);
            }
        }
    }


    private void ForEachChildWithName<T>(Action<T, Matrix4x4> childNodeAction, string name, int remainingDepth, Matrix4x4 combinedParentMatrix) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            var childNode = _children[i];
            if (childNode is T nodeT)
            {
                if (name.Equals(childNode.Name, StringComparison.Ordinal))
                {
                    childNodeAction(nodeT, combinedParentMatrix);

                    if (Version != versionAtStart)
                        throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
                }
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && childNode is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    if (childGroupNode.Transform == null || childGroupNode.Transform.IsIdentity)
                    {
                        childGroupNode.ForEachChildWithName(childNodeAction, name, remainingDepth - 1, combinedParentMatrix);
                    }
                    else
                    {
                        var combinedChildMatrix = childGroupNode.Transform.Value * combinedParentMatrix;
                        childGroupNode.ForEachChildWithName(childNodeAction, name, remainingDepth - 1, combinedChildMatrix);
                    }
                }
            }
        }
    }


    private void ForEachAnyChild<T>(Action<T> childNodeAction, int remainingDepth) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            if (_children[i] is T nodeT)
            {
                childNodeAction(nodeT);

                if (Version != versionAtStart)
                    throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && _children[i] is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                    childGroupNode.ForEachAnyChild(childNodeAction, remainingDepth - 1);
            }
        }
    }


    private void ForEachAnyChild<T>(Action<T, Matrix4x4> childNodeAction, int remainingDepth, Matrix4x4 combinedParentMatrix) where T : SceneNode
    {
        if (remainingDepth < 0)
            return;

        var goDownTheTree = -1;
        var versionAtStart = Version;

        for (var i = 0; i < _children.Count; i++)
        {
            if (_children[i] is T nodeT)
            {
                childNodeAction(nodeT, combinedParentMatrix);

                if (Version != versionAtStart)
                    throw new InvalidOperationException("It is not allowed to add, remove or replace child SceneNode(s) while executing ForEachChild method");
            }

            // Remember the index of the first child GroupNode
            if (goDownTheTree < 0 && _children[i] is GroupNode)
                goDownTheTree = i;
        }

        if (goDownTheTree >= 0)
        {
            for (var i = goDownTheTree; i < _children.Count; i++)
            {
                if (_children[i] is GroupNode childGroupNode)
                {
                    if (childGroupNode.Transform == null || childGroupNode.Transform.IsIdentity)
                    {
                        childGroupNode.ForEachAnyChild(childNodeAction, remainingDepth - 1, combinedParentMatrix);
                    }
                    else
                    {
                        var combinedChildMatrix = childGroupNode.Transform.Value * combinedParentMatrix;
                        childGroupNode.ForEachAnyChild(childNodeAction, remainingDepth - 1, combinedChildMatrix);
                    }
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void GetStringParts(string name, int firstWildcardIndex, out string? namePrefix, out string? nameSuffix, out string? nameContains)
    {
        namePrefix = null;
        nameSuffix = null;
        nameContains = null;

        // Splits a wildcard pattern into at most one prefix, one suffix, or one "contains" part.
        // "*Box*" gives nameContains "Box". "Box*" gives namePrefix "Box". "*Box" gives nameSuffix
        // "Box". "XY*Z" gives prefix "XY" and suffix "Z". A lone "*" never gets here, because
        // callers route it to the any-child path first.
        if (firstWildcardIndex == 0 && name[name.Length - 1] == '*')
        {
            // Test if the wildcard is on both ends
            nameContains = name[1..^1];

            // nameContains must not be empty and must not contain another '*'
            if (nameContains.Length == 0 || nameContains.Contains('*', StringComparison.Ordinal))
                ThrowWrongWildCardException();
        }
        else
        {
            // Everything before the first '*' becomes the prefix. A pattern starting with '*' (and
            // not ending with one) leaves namePrefix null, and the match then ignores the start of
            // the name.
            if (firstWildcardIndex > 0)
                namePrefix = name[..firstWildcardIndex];

            // Everything after the first '*' becomes the suffix, unless the '*' is the last
            // character. "Box*" leaves nameSuffix null, so any ending matches.
            if (firstWildcardIndex < name.Length - 1)
            {
                nameSuffix = name[(firstWildcardIndex + 1)..]; // i + 1 to skip the wildcard char
                // A second '*' in the suffix means more than one wildcard position, for example
                // "A*B*" or "**A". These are rejected because the three-part match cannot express
                // them.
                if (nameSuffix.Contains('*', StringComparison.Ordinal))
                    ThrowWrongWildCardException();
            }
        }
    }

    /// <summary>
    /// Throwing from a separate non-inlined method keeps the exception construction out of the
    /// aggressively inlined GetStringParts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ThrowWrongWildCardException()
    {
        throw new ArgumentException("Invalid wildcard patten. The following usages are valid: *, *XYZ, XZY*, *XYZ*, XY*Z");
    }
}
