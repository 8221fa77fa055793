using System.Numerics;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Represents data for instance rendering that includes World matrix and DiffuseColor properties.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct WorldColorInstanceData
{
    /// <summary>
    /// Gets or sets the size of the struct in bytes
    /// </summary>
    public const int SizeInBytes = 80;

    /// <summary>
    /// World transformation matrix
    /// </summary>
    public Matrix4x4 World;

    /// <summary>
    /// Color
    /// </summary>
    public Color4 DiffuseColor;

    
    /// <summary>
    /// A system color set to be used to set the color of an instance so that it will not be visible (set DiffuseColor to this value to hide the instance).
    /// </summary>
    public static readonly Color4 HiddenInstanceColor = Color4.TransparentBlack;

    /// <summary>
    /// Initializes a new WorldColorInstanceData that sets the SceneModel World matrix to Identity.
    /// </summary>
    /// <param name="diffuseColor">diffuse color</param>
    public WorldColorInstanceData(Color4 diffuseColor)
    {
        this.DiffuseColor = diffuseColor;
        this.World = Matrix4x4.Identity;
    }

    /// <summary>
    /// Initializes a new WorldColorInstanceData
    /// </summary>
    /// <param name="world">world matrix</param>
    /// <param name="diffuseColor">diffuse color</param>
    public WorldColorInstanceData(Matrix4x4 world, Color4 diffuseColor)
    {
        this.World        = world;
        this.DiffuseColor = diffuseColor;
    }

    /// <summary>
    /// Initializes a new WorldColorInstanceData
    /// </summary>
    /// <param name="world">world matrix</param>
    /// <param name="diffuseColor">diffuse color</param>
    public WorldColorInstanceData(ref Matrix4x4 world, Color4 diffuseColor)
    {
        this.World        = world;
        this.DiffuseColor = diffuseColor;
    }

    /// <summary>
    /// Initializes a new WorldColorInstanceData
    /// </summary>
    /// <param name="position">instance position</param>
    /// <param name="diffuseColor">diffuse color</param>
    public WorldColorInstanceData(Vector3 position, Color4 diffuseColor)
    {
        this.World        = Matrix4x4.CreateTranslation(position.X, position.Y, position.Z);
        this.DiffuseColor = diffuseColor;
    }

    /// <summary>
    /// Initializes a new WorldColorInstanceData
    /// </summary>
    /// <param name="position">instance position</param>
    /// <param name="size">instance size</param>
    /// <param name="diffuseColor">diffuse color</param>
    public WorldColorInstanceData(Vector3 position, Vector3 size, Color4 diffuseColor)
    {
        this.World        = new Matrix4x4(size.X,   0,        0,        0,
                                          0,        size.Y,   0,        0,
                                          0,        0,        size.Z,   0,
                                          position.X, position.Y, position.Z, 1);
        this.DiffuseColor = diffuseColor;
    }

    /// <summary>
    /// Initializes a new WorldColorInstanceData
    /// </summary>
    /// <param name="position">instance position</param>
    public WorldColorInstanceData(Vector3 position)
    {
        this.World        = Matrix4x4.CreateTranslation(position.X, position.Y, position.Z);
        this.DiffuseColor = Color4.Black;
    }



    /// <summary>
    /// Sets the position in World.M41, World.M42, World.M43
    /// </summary>
    /// <param name="position">new position</param>
    public void SetPosition(Vector3 position)
    {
        World.M41 = position.X;
        World.M42 = position.Y;
        World.M43 = position.Z;
    }

    /// <summary>
    /// Sets the position in World.M41, World.M42, World.M43
    /// </summary>
    /// <param name="x">new X</param>
    /// <param name="y">new Y</param>
    /// <param name="z">new Z</param>
    public void SetPosition(float x, float y, float z)
    {
        World.M41 = x;
        World.M42 = y;
        World.M43 = z;
    }


    /// <summary>
    /// Sets the scale in World.M11, World.M22, World.M33
    /// </summary>
    /// <param name="scaleX">New scale x</param>
    /// <param name="scaleY">New scale y</param>
    /// <param name="scaleZ">New scale z</param>
    public void SetScale(float scaleX, float scaleY, float scaleZ)
    {
        World.M11 = scaleX;
        World.M22 = scaleY;
        World.M33 = scaleZ;
    }

    /// <summary>
    /// Sets the scale in World.M11, World.M22, World.M33
    /// </summary>
    /// <param name="scale">New scale</param>
    public void SetScale(Vector3 scale)
    {
        World.M11 = scale.X;
        World.M22 = scale.Y;
        World.M33 = scale.Z;
    }

    /// <summary>
    /// For a given InstanceData return the index of the instance that produced the specified hitBounds.
    /// For the performance reasons this method assumes that the InstancedMesh that was hit is parallel to world's axes (in another words: its transformation in InstanceData only changes translattion - position).<br />
    /// To overcome such limitation we made an API that always returns the index of the hit instance (so it will always work if the InstanceData contains any transformations):
    /// RayHitTestInstancedMeshResult instancedMeshResult = (RayHitTestInstancedMeshResult)hitResult
    /// int? hiInstanceIndex = instancedMeshResult.GetHitInstance(instancedMeshResult.ResolvedHitPosition);
    /// </summary>
    /// <param name="hitBounds">hit bounds</param>
    /// <param name="instancedMeshBounds">bounding box of the instanced mesh.</param>
    /// <param name="instanceData">InstanceData array</param>
    /// <param name="useOnlyMatrixTranslation">if set to true the performance will be a bit better when the instanceData contains only translations</param>
    /// <returns>the index of the hit instance or -1 if the instance is not found</returns>
    /// <exception cref="ArgumentNullException"></exception>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public static int GetHitInstanceIndex(BoundingBox hitBounds, BoundingBox instancedMeshBounds, WorldColorInstanceData[] instanceData, bool useOnlyMatrixTranslation = false)
    {
        if (instanceData is null)
            throw new ArgumentNullException(nameof(instanceData));

        int instanceCount = instanceData.Length;
        float hitBoundsMinX = hitBounds.Minimum.X;
        float hitBoundsMinY = hitBounds.Minimum.Y;
        float hitBoundsMinZ = hitBounds.Minimum.Z;

        Vector3 meshBoundsMinimum = instancedMeshBounds.Minimum;

        if (useOnlyMatrixTranslation)
        {
            float meshBoundsMinimumX = meshBoundsMinimum.X;
            float meshBoundsMinimumY = meshBoundsMinimum.Y;
            float meshBoundsMinimumZ = meshBoundsMinimum.Z;

            for (var i = 0; i < instanceCount; i++)
            {
                float testInstanceMinX = meshBoundsMinimumX + instanceData[i].World.M41;
                float testInstanceMinY = meshBoundsMinimumY + instanceData[i].World.M42;
                float testInstanceMinZ = meshBoundsMinimumZ + instanceData[i].World.M43;

                if (MathUtils.IsSame(testInstanceMinX, hitBoundsMinX) && MathUtils.IsSame(testInstanceMinY, hitBoundsMinY) && MathUtils.IsSame(testInstanceMinZ, hitBoundsMinZ))
                {
                    // This is probably the hit instance, we need to check the maximum bounds
                    float testInstanceMaxX = instancedMeshBounds.Maximum.X + instanceData[i].World.M41;
                    testInstanceMinY = instancedMeshBounds.Maximum.Y + instanceData[i].World.M42;
                    testInstanceMinZ = instancedMeshBounds.Maximum.Z + instanceData[i].World.M43;

                    if (MathUtils.IsSame(testInstanceMaxX, hitBounds.Maximum.X) && MathUtils.IsSame(testInstanceMinY, hitBounds.Maximum.Y) && MathUtils.IsSame(testInstanceMinZ, hitBounds.Maximum.Z))
                        return i; // Found instance
                }
            }
        }
        else
        {
            for (var i = 0; i < instanceCount; i++)
            {
                Vector3 testInstanceMin = Vector3.Transform(meshBoundsMinimum, instanceData[i].World);

                if (MathUtils.IsSame(testInstanceMin.X, hitBoundsMinX) && MathUtils.IsSame(testInstanceMin.Y, hitBoundsMinY) && MathUtils.IsSame(testInstanceMin.Z, hitBoundsMinZ))
                {
                    // This is probably the hit instance, we need to check the maximum bounds
                    Vector3 testInstanceMax = Vector3.Transform(instancedMeshBounds.Maximum, instanceData[i].World);

                    if (MathUtils.IsSame(testInstanceMax.X, hitBounds.Maximum.X) && MathUtils.IsSame(testInstanceMax.Y, hitBounds.Maximum.Y) && MathUtils.IsSame(testInstanceMax.Z, hitBounds.Maximum.Z))
                        return i; // Found instance
                }
            }
        }

        // Hit instance not found
        return -1;
    }

    /// <summary>
    /// Gets bounding box calculated from a range of instancesData
    /// </summary>
    /// <param name="instancesData">Instances data</param>
    /// <param name="meshBoundingBox">Non transformed (identity) bounding box</param>
    /// <param name="startInstanceIndex">start index</param>
    /// <param name="instancesCount">instances count</param>
    /// <returns>new BoundingBox</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox GetInstancesDataBounds(WorldColorInstanceData[] instancesData, BoundingBox meshBoundingBox, int startInstanceIndex, int instancesCount)
    {
        var endInstanceIndex = startInstanceIndex + instancesCount;

        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float minZ = float.MaxValue;

        float maxX = float.MinValue;
        float maxY = float.MinValue;
        float maxZ = float.MinValue;

        for (int i = startInstanceIndex; i < endInstanceIndex; i++)
        {
            Matrix4x4 instanceMatrix = instancesData[i].World;

            BoundingBox transformedBounds;
            if (instanceMatrix.M12 != 0 || instanceMatrix.M13 != 0 || // M11 is scale.x
                instanceMatrix.M21 != 0 ||                 instanceMatrix.M23 != 0 || // M22 is scale.y
                instanceMatrix.M31 != 0 || instanceMatrix.M32 != 0)                    // M33 is scale.z
            {
                transformedBounds = meshBoundingBox.TransformAllCorners(in instanceMatrix);
            }
            else if (instanceMatrix.M11 != 1 || instanceMatrix.M22 != 1 || instanceMatrix.M33 != 1)
            {
                // When the instance only contains scale and translation
                // Scale min bounds and move them by translation directly in min and max (this is faster than actual matrix multiplication
                transformedBounds = meshBoundingBox.ScaleAndTranslate(in instanceMatrix);
            }
            else
            {
                var translation = new Vector3(instanceMatrix.M41, instanceMatrix.M42, instanceMatrix.M43);
                transformedBounds = meshBoundingBox.Translate(in translation);
            }

            // We could use Math.Min/Math.Max that would produce the same results, but have a small performance impact
            // Only using asignment if the condition is met to produce correct result for both positive and negative numbers
            minX = minX < transformedBounds.Minimum.X ? minX : transformedBounds.Minimum.X;
            minY = minY < transformedBounds.Minimum.Y ? minY : transformedBounds.Minimum.Y;
            minZ = minZ < transformedBounds.Minimum.Z ? minZ : transformedBounds.Minimum.Z;

            maxX = maxX > transformedBounds.Maximum.X ? maxX : transformedBounds.Maximum.X;
            maxY = maxY > transformedBounds.Maximum.Y ? maxY : transformedBounds.Maximum.Y;
            maxZ = maxZ > transformedBounds.Maximum.Z ? maxZ : transformedBounds.Maximum.Z;
        }

        return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
    }
}
