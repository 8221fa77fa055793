using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// SceneNode is a base class for all scene nodes.<br />
/// SceneNode can be one of the following concrete types:
/// <list type="bullet">
///	 <item><description><see cref="MeshModelNode" /> - A SceneNode that has geometry specified with a <see cref="Mesh" /> that has vertex positions, normals, texture coordinates, ... stored.  It also has a <see cref="Material" /> property to specify the appearance. It can render complex geometries.</description></item>
///  <item><description><see cref="GroupNode" /> - A SceneNode that can have multiple child SceneNodes attached (MeshModelNodes, LineNodes, other GroupNodes, ...).</description></item>
///  <item><description><see cref="PointNode" /> - A SceneNode that renders a 3D point.</description></item>
///  <item><description><see cref="LineNode" /> - A SceneNode that renders a 3D line going from the specified start position to the end position.</description></item>
///  <item><description><see cref="LinesNode" /> - A SceneNode that renders multiple lines. Positions of line points are specified with a Positions and Indices properties.</description></item>
///  <item><description><see cref="TextBlockNode" /> - A SceneNode that renders a text that can be 2D projected to screen or 3D in scene. Text size can be fixed or dynamic based on distance to the camera.</description></item>
///  <item><description><see cref="BitmapNode" /> - A SceneNode that renders a 2D rectangle to which a bitmap watermark is applied.</description></item>
///  <item><description><see cref="QuadModelNode" /> - A SceneNode that renders a 2D or 3D quad (a rectangle) to which a material is applied.</description></item>
///  <item><description><see cref="SphereModelNode" /> - A SceneNode that renders a simple sphere 3D object using a single draw call (it does not use a vertex and index buffers to store the positions and normals). It has a <see cref="Material" /> property to specify the appearance. It can only render a Sphere but it has an optimized rendering.</description></item>
///  <item><description><see cref="CylinderModelNode" /> - A SceneNode that renders a simple cylinder or cone 3D object using a single draw call (it does not use a vertex and index buffers to store the positions and normals). It has a <see cref="Material" /> property to specify the appearance. It can only render a cone or a cylinder but it has an optimized rendering.</description></item>
///  <item><description><see cref="ReferenceCoordinateCrossNode" /> - A SceneNode that renders a 3D colored position axis.</description></item>
///  <item><description><see cref="ReferenceCoordinateSystemNode" /> - A SceneNode that renders a 3D colored tripot with an optional grid and text that define the coordinates in 3D space.</description></item>
///  <item><description><see cref="MultipleLinesNode" /> - A SceneNode that renders a line made from multiple line segments. Compared to <see cref="LinesNode" /> that renders multiple single lines, the MultipleLinesNode renders multiple points that are connected into one line (last position is connected to first position if <see cref="IsLineLoop" /> is set to true).</description></item>
///  <item><description><see cref="ArrowLineNode" /> - A SceneNode that renders a line that has an arrow at one or both ends.</description></item>
///  <item><description><see cref="MeshInstancingNode" /> - A SceneNode that can render many different objects using the same <see cref="Mesh" />. This way a Mesh can be created in the normal way (using <see cref="MeshFactory" /> or imported from a file) but the <see cref="MeshInstancingNode" /> allows us to render many object with the same mesh using a single draw call. This can be very useful for example for positions indicators or trees where normal drawing would be very slow.</description></item>
/// </list>
/// Some classes are derived from the abstract SceneNode but the class is not sealed to allow writing other specialized scene nodes (with their own Rendering implementation).
/// </summary>
/// <remarks>
/// SceneNodes can only be added to a <see cref="GroupNode" />.
/// </remarks>
public abstract class SceneNode : InitializedSceneComponent, IDisposable
{
    private static readonly string TypeFullName = typeof(SceneNode).FullName;

    internal int MatrixIndex;
    internal int MatrixBlockIndex = -1;

    /// <summary>
    /// Forgets the node's slot in the scene's world matrices memory block (after the block pool is recreated),
    /// so the next update stores the world matrix in a new slot.
    /// </summary>
    internal void ClearModelMemoryBlock()
    {
        MatrixBlockIndex = -1;
        MatrixIndex = 0;
    }

    internal Telrabex.Vulkan.DescriptorSet[] DescriptorSets;
    private bool _isInScenesSceneNodeList;

    private GroupNode _parent;

    private Transformations.Transform _transform;
    /// <summary>
    /// UpdateWorldMatrix is the only place shown that resets the cached identity and inverse flags.
    /// Other writes to this field leave those flags describing the old matrix.
    /// </summary>
    public Matrix4x4 WorldMatrix;

    internal Matrix4x4 InvertedWorldMatrix;

    protected SceneNodeStateFlags stateFlags;

    [Flags]
    protected enum SceneNodeStateFlags
    {
        None = 0,

        IsVisible                  = 1 << 0,
        IsParentVisible            = 1 << 1,
        IsHitTestVisible           = 1 << 2,
        IsWorldMatrixIdentityKnown = 1 << 3,
        IsWorldMatrixIdentity      = 1 << 4,

        IsInvertedWorldMatrixKnown = 1 << 5,
        HasInvertedWorldMatrix     = 1 << 6,

        HasCustomMinLineArrowLength = 1 << 7,
        HasCustomMaxLineArrowLength = 1 << 8,

        IsWorldMatrixAffine3DKnown = 1 << 9,
        IsWorldMatrixAffine3D      = 1 << 10
    }

    /// <summary>
    /// Starts as All so the first Update recomputes the world matrix, bounding boxes and everything
    /// else.
    /// </summary>
    private SceneNodeDirtyFlags _dirtyFlags = SceneNodeDirtyFlags.All;
    private SceneNodeDirtyFlags _previousDirtyFlags;

    /// <summary>
    /// Collects the rendering items of this SceneNode.
    /// </summary>
    /// <param name="renderingContext">RenderingContext</param>
    public abstract void CollectRenderingItems(RenderingContext renderingContext);

    /// <summary>
    /// Gets the <see cref="SceneNode" />'s parent object. The Parent property is set when the <see cref="SceneNode" /> is added to <see cref="GroupNode" /> using the Add or Insert methods.
    /// </summary>
    public GroupNode Parent => _parent;

    /// <summary>
    /// When callSceneIfSceneNodeChanged is false, the scene's direct tracking list is left
    /// unchanged.
    /// </summary>
    internal void SetParent(GroupNode parentNode,
                            bool callSceneIfSceneNodeChanged = true)
    {
        // This returns before the disposed check, so re-setting the same parent on a disposed node
        // does not throw.
        if (_parent == parentNode)
            return;

        CheckIfDisposed();

        // Both the old and the new parent are checked before _parent is overwritten. If neither
        // has a non-identity world matrix, this node's WorldMatrix cannot change, so only
        // ParentChanged is raised below. A null parent counts as identity here.
        var hasOptimization = _parent is { IsWorldMatrixIdentity: false } || parentNode is { IsWorldMatrixIdentity: false };

        _parent = parentNode;

        var scene = Scene;
        if (scene != null)
        {
            if (scene.IsDisposed)
                throw new ObjectDisposedException(nameof(Scene));

            if (callSceneIfSceneNodeChanged)
            {
                if (parentNode == null)
                {
                    // A node that is being disposed is not registered with the scene as
                    // parentless.
                    if (!IsDisposing)
                    {
                        scene.TrackSceneNode(this); // make sure Scene knows about this node
                        _isInScenesSceneNodeList = true;
                    }
                }
                else if (parentNode != null && _isInScenesSceneNodeList)
                {
                    scene.UntrackSceneNode(this); // parent was set - we do not need to manually control the scene nodes
                    _isInScenesSceneNodeList = false;
                }
            }
        }

        UpdateIsVisible();

        // While disposing, no change flags are raised and ParentChanged is not fired.
        if (!IsDisposing)
        {
            // Update optimizations
            if (hasOptimization)
            {
                // Parent changed
                NotifyChange(SceneNodeDirtyFlags.ParentChanged | SceneNodeDirtyFlags.ParentWorldMatrixChanged);

                // If child is inside a group, do the same for all it's child scene nodes.
                if (this is GroupNode childGroup)
                    childGroup.NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.ParentWorldMatrixChanged, updateOnlyUntilSetFlag: true, updateTopLevelChildrenOnly: false);
            }
            else
            {
                // Both parents have an identity world matrix, so only the parent reference
                // changed.
                NotifyChange(SceneNodeDirtyFlags.ParentChanged);
            }

            OnParentChanged();
        }
    }

    /// <summary>
    /// Gets/sets Visibility of this SceneNode.<br />
    /// If Visibility is Visible, the <see cref="IsVisible" /> value can still be false if one of parent SceneNodes (Parent property) has Visibility set to Hidden.
    /// </summary>
    public SceneNodeVisibility Visibility
    {
        get => _visibility;
        set
        {
            if (_visibility == value)
                return;

            _visibility = value;

            // IsVisible is true only when the parent is visible and Visibility is Visible.
            IsVisible = IsParentVisible && value == SceneNodeVisibility.Visible;
        }
    }

    private SceneNodeVisibility _visibility = SceneNodeVisibility.Visible;

    /// <summary>
    /// <para>Gets a value indicating whether this SceneNode (and it's child SceneNodes in case a GroupObject is rendered) will be rendered.</para>
    /// <para>If parent SceneNode (see <see cref="Parent" />) is not visible or if <see cref="Visibility" /> property is set to <see cref="SceneNodeVisibility.Hidden" />, the IsVisible will be set to false, and the SceneNode taken out from rendering.</para>
    /// <para>Setting a <see cref="GroupNode" />'s IsVisible to false, can be a convenient way to hide all children SceneNodes (for example all dynamically created tracer grid nodes). This way individual SceneNodes Visibility properties are not changed and we only need to change parent node's IsVisible or Visibility. This way we can hide a group of objects and after we change IsVisible to true, the children SceneNodes that were already visible will again be visible.</para>
    /// </summary>
    public bool IsVisible
    {
        get => (stateFlags & SceneNodeStateFlags.IsVisible) != 0;
        protected set
        {
            var oldIsVisible = IsVisible;
            // Flags are raised and OnIsVisibleChanged is called only on a real change.
            if (value == oldIsVisible)
                return;

            if (value)
                stateFlags |= SceneNodeStateFlags.IsVisible;
            else
                stateFlags &= ~SceneNodeStateFlags.IsVisible;

            NotifyChange(SceneNodeDirtyFlags.IsVisibleChanged);
            OnIsVisibleChanged(newIsVisible: value);
        }
    }

    /// <summary>
    /// Indicates whether this SceneNode can be hit tested with the HitTest methods.
    /// <para>By default IsHitTestVisible is true.</para>
    /// </summary>
    public bool IsHitTestVisible
    {
        get => (stateFlags & SceneNodeStateFlags.IsHitTestVisible) != 0;
        // Hit-test visibility raises no dirty flag and does not notify the scene.
        set
        {
            if (value)
                stateFlags |= SceneNodeStateFlags.IsHitTestVisible;
            else
                stateFlags &= ~SceneNodeStateFlags.IsHitTestVisible;
        }
    }

    /// <summary>
    /// Gets/sets Transform object that will be used for modifying this SceneNode.<br />
    /// Possible Transform objects are:
    /// <list type="bullet">
    /// <item><description><see cref="Transformations.Transform3DGroup" /> - allows collecting many different transforms</description></item>
    /// <item><description><see cref="Transformations.TranslateTransform" /> - moves object along X, Y or Z axis</description></item>
    /// <item><description><see cref="Transformations.ScaleTransform3D" /> - scales the object by the given ratio (ScaleVector property)</description></item>
    /// <item><description><see cref="Transformations.RotateTransform3D" /> - rotates object around the given axis</description></item>
    /// <item><description><see cref="Transformations.MatrixTransform3D" /> - alows custom transformations by directly setting the Matrix</description></item>
    /// <item><description><see cref="Transformations.SimpleRotateTransform3D" /> - utility Transform tthat allows rotation around X, Y or Z axis</description></item>
    /// </list>
    /// </summary>
    /// <remarks>
    /// When the Transform object is changed, the WorldMatrix is automatically recalculated and the SceneNode is laso repositioned (<see cref="WorldBoundingBox" /> is updated)
    /// <para>Usually it is easier to use some of the object derived from MeshSceneNode (<see cref="SphereModelNode" />, <see cref="CylinderModelNode" />, <see cref="QuadModelNode" />, ...) because they have some simple properties to add tranformations or change the position/size/...</para>
    /// </remarks>
    public Transformations.Transform Transform
    {
        get => _transform;
        set
        {
            // The check compares references. Assigning the same Transform instance does nothing,
            // even if its values changed.
            if (_transform == value)
                return;

            // Unsubscribing the old Transform stops its later changes from marking this node
            // dirty.
            if (_transform != null)
                _transform.Changed -= TransformChangedHandler;

            _transform = value;

            if (value != null)
                value.Changed += TransformChangedHandler;

            // Assigning a Transform, including null, is handled like a change of the Transform
            // itself.
            TransformChangedHandler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Indicates whether a WorldMatrix is the same as Matrix4x4.Identity. If so, we can use different optimizations that can make rendering this SceneNode faster.
    /// </summary>
    public bool IsWorldMatrixIdentity
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        get
        {
            // The getter fills the cache lazily. It works on a local copy and writes stateFlags
            // back once.
            var stateFlags = this.stateFlags;
            if ((stateFlags & SceneNodeStateFlags.IsWorldMatrixIdentityKnown) != 0)
                return (stateFlags & SceneNodeStateFlags.IsWorldMatrixIdentity) != 0;

            var isIdentity = WorldMatrix.IsIdentity;
            if (isIdentity)
                stateFlags |= SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity;
            else
                stateFlags = (stateFlags & ~SceneNodeStateFlags.IsWorldMatrixIdentity) | SceneNodeStateFlags.IsWorldMatrixIdentityKnown;
            this.stateFlags = stateFlags;

            return isIdentity;
        }
    }

    /// <summary>
    /// The inverse is computed lazily, at most once per world matrix change.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    internal void EnsureInvertedWorldMatrix()
    {
        var oldStateFlags = stateFlags;

        if ((oldStateFlags & SceneNodeStateFlags.IsInvertedWorldMatrixKnown) != 0)
            return;

        // Optimizations: we can avoid recalculations of inverted matrix if WorldMatrix is Identity
        if ((oldStateFlags & (SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity)) == (SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity))
        {
            // If WorldMatrix is Identity, then also InvertedWorldMatrix is the same (Identity)
            IsInvertedWorldMatrixValid = true;

            InvertedWorldMatrix = Matrix4x4.Identity;
        }
        else
        {
            // Matrix4x4.Invert returns false for a singular matrix, for example one that scales an
            // axis by 0. InvertedWorldMatrix must then not be used.
            IsInvertedWorldMatrixValid = Matrix4x4.Invert(WorldMatrix, out InvertedWorldMatrix);
        }

        // Known is set even when inversion failed. A singular matrix is not re-inverted until
        // UpdateWorldMatrix clears the flag.
        stateFlags |= SceneNodeStateFlags.IsInvertedWorldMatrixKnown; // update state flags
    }

    /// <summary>
    /// Returns false when WorldMatrix has no inverse. The out matrix is then not meaningful.
    /// </summary>
    public bool GetInvertedWorldMatrix(out Matrix4x4 matrix)
    {
        EnsureInvertedWorldMatrix();

        matrix = InvertedWorldMatrix;
        return IsInvertedWorldMatrixValid;
    }

    /// <summary>
    /// Used only for holding the SceneNode local BoundingBox before (optional) moving based on ParentGroupModel3D
    /// </summary>
    protected internal BoundingBox localBoundingBox = BoundingBox.Undefined;

    /// <summary>
    /// <para>Gets the BoundingBox of the object in world coordinates - the local bounding box that is transformed by the parent's WorldMatrix.</para>
    /// <para>
    /// This Bounding box is updated in the Update method after this SceneNode's local bounding box or its parent was changed.
    /// </para>
    /// </summary>
    public BoundingBox WorldBoundingBox = BoundingBox.Undefined;

    /// <summary>
    /// Gets/sets an optional object that can be used to store some application specific data to the object.
    /// </summary>
    public object Tag;

    /// <summary>
    /// SceneNode constructor
    /// </summary>
    protected SceneNode()
        : this(null)
    {
    }

    /// <summary>
    /// SceneNode constructor
    /// </summary>
    /// <param name="name">Optional name of the SceneNode</param>
    protected SceneNode(string name)
        : base(name)
    {
        WorldMatrix = Matrix4x4.Identity;
        // IsVisible and IsParentVisible start cleared, although Visibility defaults to Visible.
        // The node reports visible only after UpdateIsVisible runs, for example from SetParent
        // with a visible parent.
        stateFlags = SceneNodeStateFlags.IsHitTestVisible
                    | SceneNodeStateFlags.IsWorldMatrixIdentityKnown
                    | SceneNodeStateFlags.IsWorldMatrixIdentity;
    }

    /// <summary>
    /// The method checks if it is necessary to recalculate the object position, bounding boxes, meshes, rendering items, ...
    /// </summary>
    /// <remarks>
    /// When overriding this method in a derived class, make sure that base.OnUpdate is always called as it recalculate world matrix and call OnTransformChanged and OnWorldMatrixChanged methods)
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Update()
    {
        CheckIfDisposed();

        // OnUpdate runs first, so flags it sets through NotifyChange are handled later in this
        // same Update.
        OnUpdate();

        const SceneNodeDirtyFlags MayHaveChildrenChangedFlags =
            SceneNodeDirtyFlags.ParentChanged |
            SceneNodeDirtyFlags.TransformChanged |
            SceneNodeDirtyFlags.ParentWorldMatrixChanged;

        if ((DirtyFlags & MayHaveChildrenChangedFlags) != 0)
        {
            // OnTransformChanged runs before UpdateWorldMatrix, so an override still sees the
            // previous WorldMatrix.
            OnTransformChanged();

            UpdateWorldMatrix();
        }

        // UpdateWorldMatrix always sets WorldMatrixChanged, so this runs whenever the branch above
        // ran.
        if ((DirtyFlags & SceneNodeDirtyFlags.WorldMatrixChanged) != 0)
            OnWorldMatrixChanged();

        // call Update on all children
        if (this is GroupNode groupNode)
        {
            // Only this node's own Visibility is checked. Children of a hidden group keep their
            // dirty flags until the group is shown, unless there is no scene or the scene asks for
            // hidden groups to be updated.
            var isVisibleOrScene = Visibility == SceneNodeVisibility.Visible || // should not need to check IsParentVisible 
                                   Scene == null ||
                                   Scene.UpdateHiddenGroupNodes;

            if (isVisibleOrScene)
            {
                // Children update only after this node's UpdateWorldMatrix, so each child
                // multiplies its transform by a parent WorldMatrix that is already fresh for this
                // frame.
                for (var i = 0; i < groupNode.Count; i++)
                {
                    var sceneNode = groupNode[i];
                    sceneNode.Update();
                }
            }
        }

        // This check runs after the children loop on purpose. A child's UpdateWorldBoundingBox
        // sets ChildBoundingBoxChanged on this node during the loop, and that flag is read here in
        // the same pass.
        const SceneNodeDirtyFlags MayBoundingBoxChanged = SceneNodeDirtyFlags.ParentChanged
                                                          | SceneNodeDirtyFlags.ParentWorldMatrixChanged
                                                          | SceneNodeDirtyFlags.WorldMatrixChanged
                                                          | SceneNodeDirtyFlags.LocalBoundingBoxChanged
                                                          | SceneNodeDirtyFlags.ChildBoundingBoxChanged
                                                          | SceneNodeDirtyFlags.MeshVertexBufferDataChanged
                                                          | SceneNodeDirtyFlags.MeshIndexBufferDataChanged
                                                          | SceneNodeDirtyFlags.MeshChanged;

        if ((DirtyFlags & MayBoundingBoxChanged) != 0)
        {
            UpdateLocalBoundingBox();

            const SceneNodeDirtyFlags worldBoundingBoxUpdate = SceneNodeDirtyFlags.ParentChanged |
                                                               SceneNodeDirtyFlags.ParentWorldMatrixChanged |
                                                               SceneNodeDirtyFlags.LocalBoundingBoxChanged;

            if ((DirtyFlags & worldBoundingBoxUpdate) != 0)
                UpdateWorldBoundingBox();
        }

        // Mesh changed flag is set when MeshObject in a MeshScneNode was changed.
        if ((DirtyFlags & SceneNodeDirtyFlags.MeshChanged) != 0)
        {
            // When a mesh is changed or new <see cref="Mesh" /> class instance is set on a <see cref="MeshModelNode" />,
            // then all Rendering Items (that hold the reference to Mesh class instances) 
            // need to be removed because they (or their buffers) may not be valid anymore.
            // This can happen for example when <see cref="MeshModelNode.Mesh" /> is set to a different Mesh instance.
            DisposeRenderingItems();
        }

        // Moves the current flags to PreviousDirtyFlags and clears DirtyFlags. Any flag set after
        // this line counts toward the next Update.
        SavePreviousDirtyFlags();

        // With no scene, the flags are put back (minus ResetDirtyAfterAllUpdates and
        // SceneRemoved), so the work stays pending. PreviousDirtyFlags still holds the full set.
        if (Scene == null)
            DirtyFlags = _previousDirtyFlags & ~(SceneNodeDirtyFlags.ResetDirtyAfterAllUpdates | SceneNodeDirtyFlags.SceneRemoved);
    }


    /// <summary>
    /// This method is called by the Update method in case the scene node's properties were changed.
    /// </summary>
    protected virtual void OnUpdate()
    {
    }

    /// <summary>
    /// OnTransformChanged is called when Transform object was changed or when Parent SceneNode has changed.
    /// </summary>
    protected virtual void OnTransformChanged()
    {
        // Make sure LocalBoundingBox is updated (for example, if LineGeometry3d is attached, then we need to update LocalBoundingBox because now we have world coordinates of Y and Z axes)
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// OnIsVisibleChanged is called when the IsVisible property is changed.
    /// </summary>
    /// <param name="newIsVisible">Contains the new value of IsVisible property.</param>
    protected virtual void OnIsVisibleChanged(bool newIsVisible)
    {
    }

    /// <summary>
    /// Recomputes both visibility flags from the current parent. Call it after the parent or the
    /// parent's visibility changes.
    /// </summary>
    protected internal void UpdateIsVisible()
    {
        // Parent == null is also taken into account
        var isParentVisible = Parent is { IsVisible: true };
        IsParentVisible = isParentVisible;

        IsVisible = isParentVisible && Visibility == SceneNodeVisibility.Visible;
    }

    /// <summary>
    /// Sets Visibility to Visible or Hidden
    /// </summary>
    /// <param name="isVisible"></param>
    public void SetVisibility(bool isVisible)
    {
        Visibility = isVisible ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden;
    }

    /// <summary>
    /// OnWorldMatrixChanged is called after the WorldMatrix property was updated.
    /// </summary>
    protected virtual void OnWorldMatrixChanged()
    {
    }

    /// <summary>
    /// Updates the <see cref="localBoundingBox" /> - the bounding box that is calculated before optional transformations are applied.
    /// <para>This method is automatically called when the <see cref="localBoundingBox" /> needs to be updated.</para>
    /// </summary>
    protected virtual void UpdateLocalBoundingBox()
    {
    }

    /// <summary>
    /// Derived classes can override this method for example to notify changes to their children objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected virtual void UpdateWorldMatrix()
    {
        var transform = Transform;
        if (transform == null || transform.IsIdentity)
        {
            // _transform could be Transformation identity

            if (Parent == null || Parent.IsWorldMatrixIdentity)
            {
                // Skips the write when the matrix is already known to be identity.
                if ((stateFlags & (SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity)) != (SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity))
                {
                    WorldMatrix = Matrix4x4.Identity;
                    // The inverted-known bit is cleared so EnsureInvertedWorldMatrix recomputes
                    // the inverse for the new matrix.
                    stateFlags = (stateFlags & ~SceneNodeStateFlags.IsInvertedWorldMatrixKnown) | SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity;
                }
            }
            else
            {
                WorldMatrix = Parent.WorldMatrix;
                stateFlags = (stateFlags & ~(SceneNodeStateFlags.IsWorldMatrixIdentity | SceneNodeStateFlags.IsInvertedWorldMatrixKnown)) | SceneNodeStateFlags.IsWorldMatrixIdentityKnown;
            }
        }
        else
        {
            if (Parent == null || Parent.IsWorldMatrixIdentity)
            {
                // The identity flag is cleared below even if this matrix happens to equal
                // identity. A false flag only turns off shortcuts.
                WorldMatrix = transform.transformMatrix;
            }
            else
            {
                // System.Numerics multiplies row vectors, so the local transform is applied first
                // and the parent's matrix second. For example, a translation by (1,0,0) under a
                // parent that scales by 2 moves the local origin to (2,0,0).
                WorldMatrix = Matrix4x4.Multiply(transform.transformMatrix, Parent.WorldMatrix);
            }

            stateFlags = (stateFlags & ~(SceneNodeStateFlags.IsWorldMatrixIdentity | SceneNodeStateFlags.IsInvertedWorldMatrixKnown)) | SceneNodeStateFlags.IsWorldMatrixIdentityKnown;
        }

        // Raised on every call, even when the resulting matrix equals the previous one.
        NotifyChange(SceneNodeDirtyFlags.WorldMatrixChanged);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected virtual void UpdateWorldBoundingBox()
    {
        BoundingBox newWorldBoundingBox;

        var localBb = localBoundingBox;

        // An undefined local box stays undefined in world space instead of being transformed.
        if (localBb.IsUndefined)
        {
            newWorldBoundingBox = BoundingBox.Undefined;
        }
        else
        {
            newWorldBoundingBox = localBb;

            var parent = Parent;
            if (parent != null && !parent.IsWorldMatrixIdentity)
                newWorldBoundingBox.Transform(parent.WorldMatrix);
        }

        // Check if we have a change
        if (newWorldBoundingBox != WorldBoundingBox)
        {
            WorldBoundingBox = newWorldBoundingBox;

            // Notify all parent SceneNode that their WorldBoundingBox should also be recalculated
            NotifyChange(SceneNodeDirtyFlags.WorldBoundingBoxChanged);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged);
        }
    }

    /// <summary>
    /// The <see cref="OnParentChanged" /> method is called when the Parent's property value was changed after a Scene Node is added or removed to/from a group.
    /// </summary>
    protected virtual void OnParentChanged()
    {
        ParentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ParentChanged event is raised after the parent is changed when the SceneNode was added or removed from a GroupNode.
    /// </summary>
    public event EventHandler ParentChanged;

    private void TransformChangedHandler(object sender,
                                         EventArgs e)
    {
        // The local box is marked too, because the transform may feed into it. Ancestors are told
        // their combined bounds may change.
        NotifyChange(SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundingBoxChanged);

        // If child is inside a group, do the same for all it's child scene nodes.
        if (this is GroupNode childGroup)
            childGroup.NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.ParentWorldMatrixChanged, updateOnlyUntilSetFlag: true, updateTopLevelChildrenOnly: false);

        // The local box is recomputed right away, not only during the next Update.
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Disposes the rendering items of this SceneNode.
    /// </summary>
    public virtual void DisposeRenderingItems()
    {
    }

    /// <summary>
    /// Indicates whether the SceneNode has visible parent SceneNode.
    /// </summary>
    protected bool IsParentVisible
    {
        get => (stateFlags & SceneNodeStateFlags.IsParentVisible) != 0;
        set
        {
            if (value)
                stateFlags |= SceneNodeStateFlags.IsParentVisible;
            else
                stateFlags &= ~SceneNodeStateFlags.IsParentVisible;
        }
    }

    /// <summary>
    /// This value is valid only after EnsureInvertedWorldMatrix has run for the current world
    /// matrix.
    /// </summary>
    internal bool IsInvertedWorldMatrixValid
    {
        get => (stateFlags & SceneNodeStateFlags.HasInvertedWorldMatrix) != 0;
        set
        {
            if (value)
                stateFlags |= SceneNodeStateFlags.HasInvertedWorldMatrix;
            else
                stateFlags &= ~SceneNodeStateFlags.HasInvertedWorldMatrix;
        }
    }

    /// <summary>
    /// DirtyFlags stores information about the changes that rendering engine should take into account when updating the rendering items.
    /// 
    /// <para>
    /// The SceneNodeDirtyFlags flags can be set by calling <see cref="NotifyChange" /> method. It is used by child classes to notify about some changes that may require updating Rendering items.
    /// The <see cref="NotifyChange" /> also makes sure that the Scene object is notified about the scene node changes.
    /// </para>
    /// </summary>
    /// <example>
    /// <code lang="cs">// Force update (CollectRenderingItems)
    /// RotateXYZNode.NotifyChange(SceneNodeDirtyFlags.MaterialChanged);</code>
    /// </example>
    public SceneNodeDirtyFlags DirtyFlags
    {
        get => _dirtyFlags;
        private set => _dirtyFlags = value;
    }

    /// <summary>
    /// The dirty flags that were set before the DirtyFlags were last cleaned.
    /// </summary>
    public SceneNodeDirtyFlags PreviousDirtyFlags
    {
        get => _previousDirtyFlags;
        private set => _previousDirtyFlags = value;
    }

    /// <summary>
    /// Notifies the change to the <see cref="Scene" /> object. If the appropriate bit in <see cref="DirtyFlags" /> property is set,
    /// then we can be sure that a Scene has already been notified for the specified change in this frame.<br />
    /// When extending the SceneNode class, we can use these methods to notify the <see cref="Scene" /> that we changed something
    /// and we will avoid sending multiple messages to the scene (even if we change multiple properties in a single frame).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public void NotifyChange(SceneNodeDirtyFlags changeType)
    {
        // The early exit happens only when every bit of changeType is already set. A partial
        // overlap still sets all the bits and may notify the scene.
        if ((DirtyFlags & changeType) == changeType)
            return; // If we already notified this type of scene node change, then we just exit here

        DirtyFlags |= changeType;

        var scene = Scene;
        // The scene is told once per change type: nothing is sent while it already holds all of
        // these bits. Nothing is sent either while the scene tracks this node directly
        // (_isInScenesSceneNodeList).
        if (scene != null && (scene.sceneNodeDirtyFlags & changeType) != changeType && !_isInScenesSceneNodeList)
        {
            UpdateUpdateSceneChanges(changeType);
            scene.sceneNodeDirtyFlags |= changeType;
        }
    }

    /// <summary>
    /// Sets flags without notifying the scene and without the already-set check.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void AddDirtyFlags(SceneNodeDirtyFlags flags)
    {
        DirtyFlags |= flags;
    }

    public void CleanDirtyFlags()
    {
        _previousDirtyFlags = _dirtyFlags;
        _dirtyFlags = SceneNodeDirtyFlags.None;
    }

    /// <summary>
    /// Same effect as CleanDirtyFlags, used by Update.
    /// </summary>
    internal void SavePreviousDirtyFlags()
    {
        _previousDirtyFlags = _dirtyFlags;
        _dirtyFlags = SceneNodeDirtyFlags.None;
    }

    protected void ClearMeshDirtyFlag()
    {
        // Clears only MeshChanged and leaves every other pending flag in place.
        _dirtyFlags &= ~SceneNodeDirtyFlags.MeshChanged;
    }

    /// <summary>
    /// NotifyChange should be used to update all (direct and indirect) parent SceneNodes about change that may require that the scene node needs to be refreshed.
    /// This method allows updating all parent SceneNode's DirtyFlags (without updating the scene's DirtyFlags).
    /// </summary>
    public void NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags changeType,
                                                bool updateOnlyUntilSetFlag = true)
    {
        var node = this.Parent;
        while (node != null)
        {
            // if updateOnlyUntilSetFlag is set 
            if (updateOnlyUntilSetFlag && (node._dirtyFlags & changeType) != 0)
                break;

            node._dirtyFlags |= changeType;
            node = node.Parent;
        }
    }

    /// <summary>
    /// Maps node-level change flags to scene-level dirty flags and sends them in one NotifyChange
    /// call.
    /// </summary>
    private void UpdateUpdateSceneChanges(SceneNodeDirtyFlags newChange)
    {
        var scene = Scene;
        if (scene == null)
            return;

        // No need to merge flag when only one set
        if (newChange == SceneNodeDirtyFlags.TransformChanged || newChange == SceneNodeDirtyFlags.WorldMatrixChanged)
        {
            // A moved node changes both the matrix buffer and the scene bounds, so both are raised
            // in one call.
            scene.NotifyChange(SceneDirtyFlags.SceneNodesWorldMatrixChanged | SceneDirtyFlags.SceneBoundingBoxChanged);
            return;
        }

        if (newChange == SceneNodeDirtyFlags.MaterialPropertiesChanged)
        {
            // A material-property change only needs the material buffer rebuilt.
            scene.NotifyChange(SceneDirtyFlags.MaterialBufferChanged);
            return;
        }

        var sceneDirtyFlags = SceneDirtyFlags.None;

        if ((newChange & SceneNodeDirtyFlags.TransformChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.SceneNodesWorldMatrixChanged;

        if ((newChange & SceneNodeDirtyFlags.MaterialPropertiesChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.MaterialBufferChanged;

        if ((newChange & SceneNodeDirtyFlags.MaterialChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.MaterialChanged;

        if ((newChange & SceneNodeDirtyFlags.WorldMatrixChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.SceneNodesWorldMatrixChanged;

        if ((newChange & (SceneNodeDirtyFlags.WorldMatrixChanged | SceneNodeDirtyFlags.LocalBoundingBoxChanged | SceneNodeDirtyFlags.WorldBoundingBoxChanged | SceneNodeDirtyFlags.ChildBoundingBoxChanged)) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.SceneBoundingBoxChanged;

        // Parent changes and child add/remove alter how many nodes the scene renders.
        if ((newChange & (SceneNodeDirtyFlags.ParentChanged | SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved)) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.SceneNodesCountChanged;

        if ((newChange & (SceneNodeDirtyFlags.MeshVertexBufferDataChanged | SceneNodeDirtyFlags.MeshIndexBufferDataChanged)) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.MeshDataChanged;

        if ((newChange & SceneNodeDirtyFlags.MeshChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.MeshChanged;

        if ((newChange & SceneNodeDirtyFlags.IsVisibleChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.SceneNodesVisibilityChanged;

        if ((newChange & SceneNodeDirtyFlags.RenderingLayerChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.RenderingLayersChanged;

        // Any bit outside SceneGeneralChanged also marks other node properties as changed.
        if ((newChange & ~SceneNodeDirtyFlags.SceneGeneralChanged) != 0)
            sceneDirtyFlags |= SceneDirtyFlags.OtherSceneNodesPropertiesChanged;

        scene.NotifyChange(sceneDirtyFlags);
    }

    /// <summary>
    /// Gets the local object's bounding box.
    /// </summary>
    /// <param name="updateIfDirty">
    /// True will update local BoundingBox if <see cref="SceneNodeDirtyFlags.LocalBoundingBoxChanged" /> flag was set.<br />
    /// On the other hand result of the method can return <see cref="BoundingBox.Undefined" /> if object is not yet updated and updateIfDirty is False.
    /// </param>
    /// <returns>The local bounding box.</returns>
    /// <remarks>
    /// When calling this method and updateIfDirty is true, no other changes to object should happen during the method call.
    /// </remarks>
    public virtual BoundingBox GetLocalBoundingBox(bool updateIfDirty = true)
    {
        // The base version ignores updateIfDirty and returns the cached box, which may still be
        // Undefined.
        return localBoundingBox;
    }


    #region Check methods

    protected static void CheckIfNonZeroPositive(Vector2 size, string parameterName)
    {
        if (!MathUtils.IsNonZeroPositive(size))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfNonZeroPositive(Vector3 size, string parameterName)
    {
        if (!MathUtils.IsNonZeroPositive(size))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfNonZeroPositive(float number, string parameterName)
    {
        if (!MathUtils.IsNonZeroPositive(number))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfPositiveOrZero(Vector2 size, string parameterName)
    {
        if (!MathUtils.IsPositiveOrZero(size))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfPositiveOrZero(Vector3 size, string parameterName)
    {
        if (!MathUtils.IsPositiveOrZero(size))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfPositiveOrZero(float number, string parameterName)
    {
        if (!MathUtils.IsPositiveOrZero(number))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    protected static void CheckIfNotSmallerThan(float number, float minValue, string parameterName)
    {
        // A value equal to minValue passes.
        if (number < minValue)
            throw new ArgumentOutOfRangeException(parameterName, $"{parameterName}  must be equal of bigger then {minValue}");
    }

    protected static void CheckIfNotSmallerThan(int number, int minValue, string parameterName)
    {
        if (number < minValue)
            throw new ArgumentOutOfRangeException(parameterName, $"{parameterName}  must be equal of bigger then {minValue}");
    }

    protected static void CheckIfMaterialIsDisposed(Material material)
    {
        // material must not be null.
        if (material.IsDisposed)
            throw new ObjectDisposedException(material.ToString());
    }

    protected static void CheckIfMeshIsDisposed(Mesh mesh)
    {
        if (mesh.IsDisposed)
            throw new ObjectDisposedException(mesh.ToString());
    }

    #endregion

    public override string ToString()
    {
        // The builder starts with room for 512 characters to avoid regrowing for a typical
        // overview line.
        var sb = new StringBuilder(512);
        GetOverviewText(sb,
                        showWorldBoundingBox: false,
                        showLocalBoundingBox: false,
                        showMeshInfo: true,
                        showMaterialInfo: true,
                        showMatrixIndex: true,
                        showTransform: true,
                        showDirtyFlags: false,
                        showLastFrameDirtyFlags: false,
                        showGpuHandles: false);

        return sb.ToString();
    }

    /// <summary>
    /// The base body does not read showMeshInfo, showMaterialInfo or showGpuHandles. They are there
    /// for overrides.
    /// </summary>
    public virtual void GetOverviewText(StringBuilder sb, bool showWorldBoundingBox = true, bool showLocalBoundingBox = false, bool showMeshInfo = true, bool showMaterialInfo = true, bool showMatrixIndex = true, bool showTransform = true, bool showDirtyFlags = true, bool showLastFrameDirtyFlags = false, bool showGpuHandles = false)
    {
        if (!string.IsNullOrEmpty(Name))
            sb.AppendFormat("{0} ({1}) '{2}'  ", GetType().Name, Id, Name);
        else
            sb.AppendFormat("{0} ({1})  ", GetType().Name, Id);

        if (IsDisposed)
            sb.Append("(DISPOSED) ");

        if (!IsInitialized)
            sb.Append("(NOT INITIALIZED) ");

        if (Visibility != SceneNodeVisibility.Visible)
            sb.Append("Visibility: Hidden; ");

        if (!IsVisible)
            sb.Append("IsVisible: false; ");

        if (showWorldBoundingBox)
        {
            sb.Append(" WorldBoundingBox: ");
            MatrixFormatter.BoundingBoxToString(WorldBoundingBox, sb);
        }

        if (showLocalBoundingBox)
        {
            sb.Append(" LocalBoundingBox: ");
            MatrixFormatter.BoundingBoxToString(localBoundingBox, sb);
        }

        if (showMatrixIndex)
            sb.AppendFormat(" MatrixIndex: {0} (Block {1})  ", MatrixIndex, MatrixBlockIndex);

        if (showTransform && Transform != null)
            sb.Append(Transform.ToString());

        if (showDirtyFlags)
            sb.Append(";  DirtyFlags: " + DirtyFlags);

        if (showLastFrameDirtyFlags)
            sb.Append("  LastFrameFlags: ").Append(PreviousDirtyFlags);
    }


    /// <summary>
    /// Dispose method that is called by <see cref="CheckAndDispose(bool)" /> method after we already know that the SceneNode is not yet disposed.
    /// </summary>
    /// <remarks>
    /// This method should not be called directly.<br />
    /// </remarks>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing on a background thread throws when the scene has a GPU device.
            Scene?.GpuDevice?.CheckIsOnMainThread("It is not allowed to dispose a SceneNode object on a background thread.");

            // The node is detached from its group before its own state is cleared.
            if (Parent != null)
                Parent.Remove(this);

            Tag = null;
            localBoundingBox = BoundingBox.Undefined;
            WorldBoundingBox = BoundingBox.Undefined;
            // Setting Transform to null unsubscribes from the old Transform's Changed event.
            Transform = null;
        }

        // This runs for both disposing and non-disposing calls, so the scene releases the node's
        // memory blocks either way.
        Scene?.FreeNodeMemoryBlocks(this);
    }

    /// <summary>
    /// IDisposable interface support
    /// </summary>
    public void Dispose()
    {
        CheckAndDispose(true);
    }
}
