using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Four-sided pyramid whose mesh is rebuilt from BottomCenterPosition and Size. Size starts at
/// zero, so the pyramid has no extent until Size is set.
/// </summary>
public class PyramidModelNode : ModelNode
{
    private Vector3 bottomCenterPosition;
    private Vector3 size = new Vector3(0, 0, 0);

    /// <summary>
    /// Gets or sets the bottom center position of the four-sided pyramid
    /// </summary>
    public Vector3 BottomCenterPosition
    {
        get => bottomCenterPosition;
        set
        {
            if (bottomCenterPosition == value)
                return;

            bottomCenterPosition = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the size of the four-sided pyramid (Size.Y defines the height of the pyramid)
    /// </summary>
    public Vector3 Size
    {
        get => size;
        set
        {
            if (size == value)
                return;

            // Validation comes before the assignment, so the field is not written with a value
            // that failed the check.
            CheckIfPositiveOrZero(value, nameof(Size));

            size = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public PyramidModelNode()
        : this(null)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name"></param>
    public PyramidModelNode(string? name)
        : base(name)
    {
    }

    /// <summary>
    /// Constructor to set material
    /// </summary>
    /// <param name="material">Material that will be used for rendering</param>
    public PyramidModelNode(Material? material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor to set bottom center position and size
    /// </summary>
    /// <param name="bottomCenterPosition">Position of the bottom center of the pyramid</param>
    /// <param name="size">Size of the pyramid (Size.Y defines the height of the pyramid)</param>
    public PyramidModelNode(Vector3 bottomCenterPosition, Vector3 size, string? name = null)
        : base(name)
    {
        // These constructors write the fields directly, so the Size check and NotifyChange do not
        // run for these values.
        this.bottomCenterPosition = bottomCenterPosition;
        this.size = size;
    }

    /// <summary>
    /// Constructor to set bottom center position, size and material
    /// </summary>
    /// <param name="bottomCenterPosition">Position of the bottom center of the pyramid</param>
    /// <param name="size">Size of the pyramid (Size.Y defines the height of the pyramid)</param>
    /// <param name="material">Material that will be used for rendering</param>
    public PyramidModelNode(Vector3 bottomCenterPosition, Vector3 size, Material? material, string? name = null)
        : base(material, name)
    {
        this.bottomCenterPosition = bottomCenterPosition;
        this.size = size;
    }


    /// <inheritdoc />
    protected override void UpdateMesh()
    {
        // A NaN or infinite component in either vector clears the mesh instead of building
        // geometry from it.
        if (!MathUtils.IsFinite(bottomCenterPosition) || !MathUtils.IsFinite(size))
        {
            ClearMesh(true);
            return;
        }

        // A null or empty Name gives an unnamed mesh; otherwise the mesh is named after the node
        // plus "-mesh".
        var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
        var pyramidMesh = MeshFactory.CreatePyramidMesh(bottomCenterPosition, size, meshName);

        SetMesh(pyramidMesh);
    }
}
