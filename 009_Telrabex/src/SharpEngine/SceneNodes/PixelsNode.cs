using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes
{
    /// <summary>
    /// PixelsNode is a SceneNode that renders an array of points as pixels with the specified PixelSize and color.
    /// Additional colors for each pixel can be set by the PixelColors property.
    /// Additional sizes for each pixel can be set by the PixelSizes property.
    /// <para>
    /// <b>PixelsNode</b> is intended to display a large number of pixels and is usually used with additional pixel colors and sizes that are loaded from a file or are dynamically generated.
    /// </para>
    /// </summary>
    public class PixelsNode : RenderedNode
    {
        private static readonly string TypeFullName = typeof(PixelsNode).FullName;

        protected RenderingItem? renderingItem;
        protected PositionsMesh? mesh;
        protected PixelMaterial material;
        protected GpuBuffer? pixelColorsBuffer;
        protected GpuBuffer? pixelSizesBuffer;

        private bool _usePixelIndexColor;
        private Color4? _pixelColorForceInPixelIndexColorsMode;
        private bool _setPixelColorPropertyWasSet;
        private bool _hasTransparentPixelColorsWasSet;
        private bool _areArrayLengthsChecked;

        private Vector3[]? _positions;
        private Color4[]? _pixelColors;
        private float[]? _pixelSizes;
        private bool? _hasTransparentPixelColorsValue;


        // On low level, each SceneNode consist of a Mesh and a Material:
        //     The Mesh manages the vertices and indices in GPU buffers and the Material manages the rendering properties.
        //     In the constructor we only initialize the material. The mesh is initialized when the scene resources are initialized.
        //     The material properties can directly be changed, but the vertices can not. Instead UpdatePositions must be called.
        
        /// <summary>
        /// PixelColor property define the color of all the pixels. 
        /// If PixelColors array is used, this value is used to calculate final pixel color by multiplying the values of PixelColor and PixelColors array.
        /// </summary>
        public Color4 PixelColor
        {
            // While pixel-index mode is active the material holds the added color, so the getter
            // reports the color saved by UsePixelIndexColor instead.
            get => _pixelColorForceInPixelIndexColorsMode ?? material.PixelColor;
            set
            {
                // This is set before the no-change check, so assigning the current value still
                // counts as a manual color. The PixelColors setter and SetTexture rely on this
                // flag to decide whether to fall back to White.
                _setPixelColorPropertyWasSet = true; // mark that user has manually set the color
                
                // In pixel-index mode only the saved color is updated and the material keeps the
                // added color. UsePixelColor copies the saved value back into the material later.
                if (_pixelColorForceInPixelIndexColorsMode != null)
                {
                    if (_pixelColorForceInPixelIndexColorsMode == value)
                        return; // no change

                    _pixelColorForceInPixelIndexColorsMode = value;
                }
                else
                {
                    if (material.PixelColor == value)
                        return; // no change

                    material.PixelColor = value;
                }

                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }

        /// <summary>
        /// PixelSize property defines the size of the pixel in "device independent" units. 
        /// If PixelSizes array is used, this value is used to calculate final pixel size by multiplying the values of PixelSize and PixelSizes array.
        /// </summary>
        public float PixelSize
        {
            get => material.PixelSize;
            set
            {
                if (material.PixelSize == value)
                    return; // no change

                material.PixelSize = value;
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }

        /// <summary>
        /// Gets or sets an array of point positions that will be rendered as pixels.
        /// <para>
        /// Each Vector3 point must contain X, Y, and Z values that define the center of the pixel.
        /// </para>
        /// <para>
        /// The PixelSize property defines the size of the pixel.
        /// If the PixelSizes array is used, the actual pixel size is determined by multiplying the PixelSize by the values in the PixelSizes array.
        /// </para>
        /// <para>
        /// Additional colors for pixels can be defined using the PixelColors array.
        /// </para>
        /// </summary>
        public Vector3[] Positions 
        { 
            get => _positions;
            set
            {
                if (_positions == value)
                    return; // no change
                        
                // Only a switch between null and non-null counts as a length change. Replacing one
                // array with another of a different length does not trigger MaterialComplexChange.
                bool isLengthChange = (_positions == null) || (value == null);

                _positions = value;
                // The bounding box is reset here and only recomputed below when a mesh exists.
                // Otherwise UpdateLocalBoundingBox or CreateMesh rebuilds it from the points.
                _positionsBoundingBox = BoundingBox.Undefined; // we could set also _positionsBoundingBox to the new position's bounding box but this would unnecessarily slow down the UI thread on large number of positions

                if (mesh != null)
                {
                    if (value != null)
                    {
                        // The existing mesh is reused and its data uploaded again. UpdateMesh also
                        // produces the bounding box, so no separate FromPoints pass is needed.
                        mesh.Positions = value;
                        mesh.UpdateMesh();
                        _positionsBoundingBox = mesh.BoundingBox;
                    }
                    else
                    {
                        // With null positions the mesh is dropped. The buffer references are
                        // cleared so that FillRenderingItemObject no longer binds colors or sizes
                        // for a mesh that is gone.
                        mesh.Dispose();
                        mesh = null;
                        pixelColorsBuffer = null;
                        pixelSizesBuffer = null;

                        _positionsBoundingBox = BoundingBox.Undefined;
                    }

                    // The rendering item only exists after CollectRenderingItems has run. Here it
                    // is refreshed so that it does not keep pointing at the old vertex buffer.
                    if (renderingItem != null)
                        FillRenderingItemObject();
                }
                else
                {
                    _positionsBoundingBox = BoundingBox.Undefined;
                }
                
                UpdateLocalBoundingBox();


                if (Scene != null)
                {
                    NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);

                    // A null/non-null switch changes which vertex channels the material must use,
                    // so the scene has to rebuild its material state.
                    if (isLengthChange)
                    {
                        Scene.NotifyChange(SceneDirtyFlags.MaterialComplexChange);

                        // Scene was already set and mesh is null - create the mesh
                        if ((_positions != null) && (mesh == null))
                            CreateMesh(Scene);
                    }
                }
            }
        }

        private BoundingBox _positionsBoundingBox = BoundingBox.Undefined;

        /// <summary>
        /// Gets or sets an array of colors for points defined by Positions array.
        /// </summary>
        public Color4[]? PixelColors
        {
            get => _pixelColors;
            set
            {
                if (_pixelColors == value)
                    return; // no change

                bool isLengthChange = (_pixelColors == null) || (value == null);

                // A caller-provided transparency value survives a new PixelColors array. Only an
                // unspecified value is cleared so that the new array gets scanned.
                if (_hasTransparentPixelColorsWasSet == false) // set _hasTransparentPixelColorsValue to null to mark that it needs to be reevaluated in UpdatePixelColorsBuffer method
                    _hasTransparentPixelColorsValue = null;

                _pixelColors = value;

                // The final color is PixelColor multiplied by PixelColors. With White, the array
                // colors are used unchanged, for example (1, 0.5, 0, 1) × White = (1, 0.5, 0, 1).
                if (_setPixelColorPropertyWasSet == false)
                    material.PixelColor = Colors.White; // If PixelColor is not set, then PixelColors array will be used
                
                if (Scene != null)
                {
                    // Without a scene no buffer is built here; CreateMesh builds it during scene
                    // initialization.
                    UpdatePixelColorsBuffer(updateRenderingItem: true);
                    NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);


                    // Material complex change must also set VertexColorsBuffer Usage
                    if (isLengthChange)
                        Scene.NotifyChange(SceneDirtyFlags.MaterialComplexChange);
                }
            }
        }

        /// <summary>
        /// Gets or sets an array of sizes for points defined by Positions array.
        /// The value defined in PixelSizes array is combined with PixelSize by multiplying the values.
        /// </summary>
        public float[]? PixelSizes
        {
            get => _pixelSizes;
            set
            {
                if (_pixelSizes == value)
                    return; // no change
                
                // As with positions, only a null/non-null switch counts as a length change.
                bool isLengthChange = (_pixelSizes == null) || (value == null);
                _pixelSizes = value;

                if (Scene != null) 
                {
                    // The sizes buffer is recreated from the whole array, so the cost grows with
                    // the number of pixels.
                    UpdatePixelSizesBuffer(updateRenderingItem: true);

                    NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);

                    // Material complex change must also set PixelSizesBuffer Usage
                    if (isLengthChange)
                        Scene.NotifyChange(SceneDirtyFlags.MaterialComplexChange);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value of that indicates whether additional pixel color contain pixels that are transparent (alpha color channel is lower than 1.0).
        /// <para>
        /// When the value is null, it is evaluated from the PixelColors array when the pixel colors buffer is created.
        /// </para>
        /// </summary>
        public bool? HasTransparentPixelColors
        {
            get => _hasTransparentPixelColorsValue;
            set
            {
                // Setting this, even to the current value, marks the transparency as caller-owned.
                // The PixelColors setter will then not reset it to null.
                _hasTransparentPixelColorsWasSet = true;

                if (_hasTransparentPixelColorsValue == value)
                    return; // no change

                _hasTransparentPixelColorsValue = value;


                // Before the mesh exists only the value is stored. UpdatePixelColorsBuffer writes
                // it to the mesh metadata when the mesh is created.
                if (mesh != null)
                {
                    mesh.SetMetadata("HasTransparentColors", value);
                    NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

                    if (Scene != null)
                        Scene.NotifyChange(SceneDirtyFlags.MaterialComplexChange);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the color of the pixels is pre-multiplied alpha color or not.
        /// </summary>
        public bool IsPreMultipliedAlphaColor
        {
            get => material.IsPreMultipliedAlphaColor;
            set => material.IsPreMultipliedAlphaColor = value;
        }

        /// <summary>
        /// HasTexture property returns true if the PixelsNode uses a texture (set with SetTexture method). 
        /// </summary>
        public bool HasTexture => material.DiffuseTexture != null;




        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class.
        /// </summary>
        /// <param name="name">Optional name</param>
        public PixelsNode(string? name = null)
            : base (name)
        {
            // Only the material is created here. The mesh needs a scene and is created in
            // OnInitializeSceneResources.
            material = new PixelMaterial(name: (name != null) ? name + "_Material" : null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, string? name = null)
            : base (name)
        {
            // Positions are only stored. The bounding box stays undefined until CreateMesh or
            // UpdateLocalBoundingBox computes it.
            _positions = positions;

            material = new PixelMaterial(name: (name != null) ? name + "_Material" : null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, pixelColor and pixelSize.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// This constructor will set PixelColor to the provided pixelColor value an PixelSize to the provided pixelSize value.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="pixelColor">Pixel color</param>
        /// <param name="pixelSize">Pixel size (default value is 1.0)</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, Color4 pixelColor, float pixelSize = 1.0f, string? name = null)
            : this(name)
        {
            _positions = positions;

            material.PixelColor = pixelColor;
            material.PixelSize = pixelSize;

            // The color is marked as caller-set, so a later PixelColors assignment does not
            // replace it with White.
            _setPixelColorPropertyWasSet = true;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, positionsBoundingBox, pixelColor and pixelSize.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// This constructor will set PixelColor to the provided pixelColor value and PixelSize to the provided pixelSize value.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="positionsBoundingBox">Prepared bounding box for the positions array</param>
        /// <param name="pixelColor">Pixel color</param>
        /// <param name="pixelSize">Pixel size (default value is 1.0)</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4 pixelColor, float pixelSize = 1.0f, string? name = null)
            : this(name)
        {
            _positions = positions;
            // A bounding box passed in here lets CreateMesh skip the FromPoints pass over all
            // positions.
            _positionsBoundingBox = positionsBoundingBox;

            material.PixelColor = pixelColor;
            material.PixelSize = pixelSize;

            _setPixelColorPropertyWasSet = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions and positionsBoundingBox.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// This constructor will set PixelColor to Black and PixelSize to 1.0.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="positionsBoundingBox">Prepared bounding box for the positions array</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, BoundingBox positionsBoundingBox, string? name = null)
            : this(name)
        {
            _positions = positions;
            _positionsBoundingBox = positionsBoundingBox;

            material.PixelColor = Color4.Black;
            material.PixelSize = 1;

            _setPixelColorPropertyWasSet = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, pixelColors, hasTransparentPixels and pixelSize.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelColors must contain a Color4 for each point that will be rendered as a pixel.
        /// This constructor will set PixelSize to the provided pixelSize value.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="pixelColors">An array of colors that will be used for each pixel</param>
        /// <param name="hasTransparentPixels">Specifies whether at least one pixel in the provided pixelColors array contains a transparent color. The value can be null if it cannot be quickly determined.</param>
        /// <param name="pixelSize">Pixel size (default value is 1.0)</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, Color4[] pixelColors, bool? hasTransparentPixels, float pixelSize = 1.0f, string? name = null)
            : this(name)
        {
            _positions = positions;
            _pixelColors = pixelColors;
            _hasTransparentPixelColorsValue = hasTransparentPixels;
            // A null hasTransparentPixels leaves the flag false, so the PixelColors array is
            // scanned when its buffer is created.
            _hasTransparentPixelColorsWasSet = hasTransparentPixels != null;

            // White makes the per-pixel colors render unchanged. _setPixelColorPropertyWasSet
            // stays false, so assigning PixelColors later keeps White.
            material.PixelColor = Color4.White;
            material.PixelSize = pixelSize;

            // This only logs a warning; mismatched lengths are accepted.
            CheckArrayLengths();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, positionsBoundingBox, pixelColors, hasTransparentPixels and pixelSize.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelColors must contain a Color4 for each point that will be rendered as a pixel.
        /// This constructor will set PixelSize to the provided pixelSize value.
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="positionsBoundingBox">Prepared bounding box for the positions array</param>
        /// <param name="pixelColors">An array of colors that will be used for each pixel</param>
        /// <param name="hasTransparentPixels">Specifies whether at least one pixel in the provided pixelColors array contains a transparent color. The value can be null if it cannot be quickly determined.</param>
        /// <param name="pixelSize">Pixel size (default value is 1.0)</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4[] pixelColors, bool? hasTransparentPixels, float pixelSize = 1.0f, string? name = null)
            : this(name)
        {
            _positions = positions;
            _positionsBoundingBox = positionsBoundingBox;
            _pixelColors = pixelColors;
            _hasTransparentPixelColorsValue = hasTransparentPixels;
            _hasTransparentPixelColorsWasSet = hasTransparentPixels != null;

            material.PixelColor = Color4.White;
            material.PixelSize = pixelSize;

            CheckArrayLengths();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, pixelColors, pixelSizes, hasTransparentPixels.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelColors must contain a Color4 for each point that will be rendered as a pixel.
        /// The pixelSizes must contain a float value for each point that will be rendered as a pixel.
        /// This constructor will set PixelSize to 1 (this way, the values in the PixelSizes array can be used directly).
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="pixelColors">An array of colors that will be used for each pixel</param>
        /// <param name="pixelSizes">An array of float that will be used for each pixel</param>
        /// <param name="hasTransparentPixels">Specifies whether at least one pixel in the provided pixelColors array contains a transparent color. The value can be null if it cannot be quickly determined.</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, Color4[] pixelColors, float[] pixelSizes, bool? hasTransparentPixels, string? name = null)
            : this(name)
        {
            _positions = positions;
            _pixelColors = pixelColors;
            _hasTransparentPixelColorsValue = hasTransparentPixels;
            _hasTransparentPixelColorsWasSet = hasTransparentPixels != null;

            _pixelSizes = pixelSizes;

            material.PixelColor = Color4.White;
            // A PixelSize of 1 makes the final size equal to the array value, for example 1 × 3.5
            // = 3.5.
            material.PixelSize = 1; // without this we would need to do: PixelSize = 1; PixelSizes = pixelSizes;

            CheckArrayLengths();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, positionsBoundingBox, pixelColors, pixelSizes, hasTransparentPixels.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelColors must contain a Color4 for each point that will be rendered as a pixel.
        /// The pixelSizes must contain a float value for each point that will be rendered as a pixel.
        /// This constructor will set PixelSize to 1.0 (this way, the values in the PixelSizes array can be used directly).
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="positionsBoundingBox">Prepared bounding box for the positions array</param>
        /// <param name="pixelColors">An array of colors that will be used for each pixel</param>
        /// <param name="pixelSizes">An array of float that will be used for each pixel</param>
        /// <param name="hasTransparentPixels">Specifies whether at least one pixel in the provided pixelColors array contains a transparent color. The value can be null if it cannot be quickly determined.</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4[] pixelColors, float[] pixelSizes, bool? hasTransparentPixels, string? name = null)
            : this(name)
        {
            _positions = positions;
            _positionsBoundingBox = positionsBoundingBox;
            _pixelColors = pixelColors;
            _hasTransparentPixelColorsValue = hasTransparentPixels;
            _hasTransparentPixelColorsWasSet = hasTransparentPixels != null;

            _pixelSizes = pixelSizes;

            material.PixelColor = Color4.White;
            material.PixelSize = 1; // without this we would need to do: PixelSize = 1; PixelSizes = pixelSizes;

            CheckArrayLengths();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, pixelColor and pixelSizes.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelSizes must contain a float value for each point that will be rendered as a pixel.
        /// This constructor will set PixelColor to the provided pixelColor value and PixelSize to 1.0 (this way, the values in the PixelSizes array can be used directly).
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="pixelColor">Pixel color</param>
        /// <param name="pixelSizes">An array of float that will be used for each pixel</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, Color4 pixelColor, float[] pixelSizes, string? name = null)
            : this(name)
        {
            _positions = positions;
            _pixelSizes = pixelSizes;

            material.PixelColor = pixelColor;
            material.PixelSize = 1; // without this we would need to do: PixelSize = 1; PixelSizes = pixelSizes;

            _setPixelColorPropertyWasSet = true;

            CheckArrayLengths();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PixelsNode"/> class and pass positions, positionsBoundingBox, pixelColor and pixelSizes.
        /// The positions must contain a Vector3 for each point that will be rendered as a pixel.
        /// The pixelSizes must contain a float value for each point that will be rendered as a pixel.
        /// This constructor will set PixelColor to the provided pixelColor value and PixelSize to 1.0 (this way, the values in the PixelSizes array can be used directly).
        /// </summary>
        /// <param name="positions">An array of positions that will be rendered as pixels</param>
        /// <param name="positionsBoundingBox">Prepared bounding box for the positions array</param>
        /// <param name="pixelColor">Pixel color</param>
        /// <param name="pixelSizes">An array of float that will be used for each pixel</param>
        /// <param name="name">Optional name</param>
        public PixelsNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4 pixelColor, float[] pixelSizes, string? name = null)
            : this(name)
        {
            _positions = positions;
            _positionsBoundingBox = positionsBoundingBox;
            _pixelSizes = pixelSizes;

            material.PixelColor = pixelColor;
            material.PixelSize = 1; // without this we would need to do: PixelSize = 1; PixelSizes = pixelSizes;

            _setPixelColorPropertyWasSet = true;

            CheckArrayLengths();
        }

        /// <summary>
        /// UpdatePositions method must be called after the Positions array was changed.
        /// <para>
        /// After the UpdatePositions method is called, the bounding box of the positions is recalculated.
        /// </para>
        /// </summary>
        public void UpdatePositions()
        {
            // Without a mesh this call does nothing, including the bounding box. The mesh reads
            // the positions when CreateMesh runs.
            if (mesh != null)
            {
                mesh.UpdateMesh();
                // The bounding box comes from the mesh update, so it matches the uploaded data.
                _positionsBoundingBox = mesh.BoundingBox;

                UpdateLocalBoundingBox();
            }
        }

        /// <summary>
        /// UpdatePositions method must be called after the Positions array was changed.
        /// <para>
        /// The bounding box of the positions is set to the newBoundingBox.
        /// </para>
        /// <para>
        /// Using this method is not necessarily faster then using the UpdatePositions() method, because the performance bottleneck is in copying the vertex's data to the GPU buffer (which is also done in the UpdatePositions()), not in obtaining the bounding box of the positions.
        /// </para>
        /// </summary>
        public void UpdatePositions(BoundingBox newBoundingBox)
        {
            // The mesh takes the given bounding box instead of computing one from the positions.
            if (mesh != null)
                mesh.UpdateMesh(newBoundingBox);

            _positionsBoundingBox = newBoundingBox;

            UpdateLocalBoundingBox();
        }

        /// <summary>
        /// UpdatePixelColors method must be called after the PixelColors array was changed.
        /// </summary>
        public void UpdatePixelColors(bool? hasTransparentColors = null)
        {
            // This overwrites the transparency value even if it was set through
            // HasTransparentPixelColors. Passing null makes UpdatePixelColorsBuffer scan the array
            // again.
            _hasTransparentPixelColorsValue = hasTransparentColors;

            // The GPU buffer is disposed and recreated from the current array, not updated in
            // place. This also picks up a changed array length.
            UpdatePixelColorsBuffer(updateRenderingItem: true);

            this.Scene?.NotifyChange(SceneDirtyFlags.MeshChanged);
        }

        /// <summary>
        /// UpdatePixelSizes method must be called after the PixelSizes array was changed.
        /// </summary>
        public void UpdatePixelSizes()
        {
            UpdatePixelSizesBuffer(updateRenderingItem: true);

            this.Scene?.NotifyChange(SceneDirtyFlags.MeshChanged);
        }

        /// <summary>
        /// Sets the pixelTexture to be used for pixel color.
        /// <para>
        /// The color from the texture is multiplied by the PixelColor (when PixelColor was not set, White is used).
        /// </para>
        /// </summary>
        /// <param name="pixelTexture">GpuImage that contain colors for each pixel</param>
        /// <param name="textureSamplerType">CommonSamplerTypes value that defines the sampler that will be used for the provided texture.
        /// The default value is TransparentBorder.
        /// </param>
        /// <param name="alphaClipThreshold">
        /// AlphaClipThreshold property can be set to a value between 0 and 1 (by default is 0.5) to set the alpha channel value that will clip all pixels that have lower alpha values.
        /// </param>
        public void SetTexture(GpuImage pixelTexture, CommonSamplerTypes textureSamplerType = CommonSamplerTypes.TransparentBorder, float alphaClipThreshold = 0.5f)
        {
            // If PixelColor was never set explicitly, White is used so that texture colors are not
            // tinted by a default color.
            var fixedColor = _setPixelColorPropertyWasSet ? PixelColor : Color4.White;
            SetTexture(pixelTexture, fixedColor, textureSamplerType, alphaClipThreshold);
        }

        /// <summary>
        /// Sets the pixelTexture with colorMask to be used for pixel color.
        /// <para>
        /// The color from the texture is multiplied by the colorMask that is set to the PixelColor.
        /// </para>
        /// </summary>
        /// <param name="pixelTexture">GpuImage that contain colors for each pixel</param>
        /// <param name="colorMask"> color used as a mask for pixelTexture</param>
        /// <param name="textureSamplerType">CommonSamplerTypes value that defines the sampler that will be used for the provided texture.
        /// The default value is TransparentBorder.
        /// </param>
        /// <param name="alphaClipThreshold">
        /// AlphaClipThreshold property can be set to a value between 0 and 1 (by default is 0.5) to set the alpha channel value that will clip all pixels that have lower alpha values.
        /// </param>
        public void SetTexture(GpuImage pixelTexture, Color4 colorMask, CommonSamplerTypes textureSamplerType = CommonSamplerTypes.TransparentBorder, float alphaClipThreshold = 0.5f)
        {
            material.DiffuseTexture = pixelTexture;
            material.DiffuseTextureSamplerType = textureSamplerType;
            material.AlphaClipThreshold = alphaClipThreshold;

            // This goes through the PixelColor setter, so it marks the color as caller-set and, in
            // pixel-index mode, updates the saved color instead of the material.
            PixelColor = colorMask;

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }

        /// <summary>
        /// Sets the pixelTexture with colorMask to be used for pixel color.
        /// <para>
        /// The color from the texture is multiplied by the colorMask that is set to the PixelColor.
        /// </para>
        /// </summary>
        /// <param name="pixelTexture">GpuImage that contain colors for each pixel</param>
        /// <param name="colorMask"> color used as a mask for pixelTexture</param>
        /// <param name="textureSampler">GpuSampler that is used to read colors from the pixelTexture</param>
        /// <param name="alphaClipThreshold">
        /// AlphaClipThreshold property can be set to a value between 0 and 1 (by default is 0.5) to set the alpha channel value that will clip all pixels that have lower alpha values.
        /// </param>
        public void SetTexture(GpuImage pixelTexture, Color4 colorMask, GpuSampler textureSampler, float alphaClipThreshold = 0.5f)
        {
            material.DiffuseTexture = pixelTexture;
            material.SetDiffuseTextureSampler(textureSampler);
            material.AlphaClipThreshold = alphaClipThreshold;

            PixelColor = colorMask;

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }


        /// <summary>
        /// Remove the current texture set with SetTexture method.
        /// <para>
        /// This method also removes the texture sampler if it was set.
        /// </para>
        /// </summary>
        public void RemoveTexture()
        {
            material.DiffuseTexture = null;

            // The sampler is reset only when one was set, which avoids a redundant material
            // change.
            if (material.DiffuseTextureSampler != null)
            {
                material.SetDiffuseTextureSampler(null);
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }

        /// <summary>
        /// Applies the use of pixel index color.
        /// </summary>
        public void UsePixelIndexColor()
        {
            UsePixelIndexColor(Color4.TransparentBlack);
        }

        /// <summary>
        /// Applies the use of pixel index color.
        /// <para>
        /// The current PixelColor is saved and the addedColor is set as the material's pixel color.
        /// </para>
        /// </summary>
        /// <param name="addedColor">Color that will be added to pixel colors</param>
        public void UsePixelIndexColor(Color4 addedColor)
        {
            // The effect is swapped only on the first call. Later calls only change the added
            // color, which needs a property update but no material rebuild.
            if (_usePixelIndexColor == false) // Set the PixelIndex effect only once
            {
                // Without a scene the effect cannot be fetched yet. OnInitializeSceneResources
                // sets it later because _usePixelIndexColor is already true.
                if (Scene != null)
                {
                    // An effect that already uses pixel index colors is kept, so the material is
                    // not reassigned needlessly.
                    if (!(material.Effect is PixelEffect pixelEffect && pixelEffect.UsePixelIndexColor))
                        material.Effect = FindAndSetPixelIndexPixelEffect(Scene);
                }

                _usePixelIndexColor = true;

                NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
            }
            else
            {
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }

            // Save the current PixelColor if not set before
            if (_pixelColorForceInPixelIndexColorsMode == null)
                _pixelColorForceInPixelIndexColorsMode = material.PixelColor;

            material.PixelColor = addedColor;

            // A material that is already on the GPU must push the new color itself. An
            // uninitialized one picks it up when it is initialized.
            if (material.IsInitialized)
                material.Update();
        }

        /// <summary>
        /// Resets the rendering to use the provided color with PixelColors values.
        /// </summary>
        public void UsePixelColor()
        {
            if (_usePixelIndexColor == true)
            {
                if (Scene != null)
                {
                    // Only the index-color effect is replaced, so a custom effect set on the
                    // material is kept.
                    if (material.Effect is PixelEffect pixelEffect && pixelEffect.UsePixelIndexColor)
                        material.Effect = Scene.EffectsManager.GetDefault<PixelEffect>(); // Default PixelEffect now will treat PixelColors value just as Color
                }

                _usePixelIndexColor = false;

                NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
            }
            else
            {
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }

            // The color saved by UsePixelIndexColor is restored into the material, and pixel-index
            // mode ends with the saved value cleared.
            if (_pixelColorForceInPixelIndexColorsMode != null)
            {
                material.PixelColor = _pixelColorForceInPixelIndexColorsMode.Value;
                _pixelColorForceInPixelIndexColorsMode = null;
            }
        }

        private PixelEffect FindAndSetPixelIndexPixelEffect(Scene scene)
        {
            // The effect is looked up by a fixed name, so all nodes in pixel-index mode share one
            // effect instance from the scene's EffectsManager.
            var pixelEffect = scene.EffectsManager.GetOrCreate<PixelEffect>("PixelEffect-UsePixelIndexColor");
            pixelEffect.UsePixelIndexColor = true;

            return pixelEffect;
        }


        /// <summary>
        /// The mesh is created first and the effect is chosen before the material is initialized,
        /// so the material is set up with the effect it will render with.
        /// </summary>
        protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
        {
            // Create a PositionsMesh that defines the positions
            CreateMesh(scene);

            if (_usePixelIndexColor == true)
            {
                if (!(material.Effect is PixelEffect pixelEffect && pixelEffect.UsePixelIndexColor))
                    material.Effect = FindAndSetPixelIndexPixelEffect(scene);
            }

            // And initialize the resources needed by the Material
            if (!material.IsInitialized)
                material.InitializeSceneResources(scene);

            base.OnInitializeSceneResources(scene, gpuDevice);
        }

        private void CreateMesh(Scene scene)
        {
            if (_positions == null)
                return;

            // Resource names are derived from the node name only when one is set, so unnamed nodes
            // produce unnamed resources.
            string? meshName = string.IsNullOrEmpty(Name) ? null : Name + "_Mesh";

            // The full pass over the positions is skipped when a bounding box was passed to a
            // constructor or kept from an earlier update.
            if (_positionsBoundingBox.IsUndefined)
                _positionsBoundingBox = BoundingBox.FromPoints(_positions);

            mesh = new PositionsMesh(_positions, PrimitiveTopology.PointList, _positionsBoundingBox, name: meshName);
            mesh.InitializeSceneResources(scene);
            
            // The rendering item does not exist yet during initialization, so only the buffers and
            // mesh channels are set here.
            if (_pixelColors != null)
                UpdatePixelColorsBuffer(updateRenderingItem: false);
            
            if (_pixelSizes != null)
                UpdatePixelSizesBuffer(updateRenderingItem: false);
        }

        /// <summary>
        /// The loop stops at the first alpha below 1. Only a fully opaque array is scanned to the
        /// end, and an empty array gives false.
        /// </summary>
        private bool CheckHasTransparentColors(Color4[] colors)
        {
            for (int i = 0; i < colors.Length; ++i)
            {
                if (colors[i].Alpha < 1)
                    return true;
            }

            return false;
        }


        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        protected override void OnUpdate()
        {
            // Scene dirty flags serve as a cheap gate, so the per-node IsDisposed checks run only
            // in frames where some mesh or material was disposed.
            var sceneDirtyFlags = Scene?.DirtyFlags ?? SceneDirtyFlags.None;

            // Check if mesh was disposed
            if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MeshDisposed) &&
                mesh != null && mesh.IsDisposed)
            {
                DisposeDiagnostics.ReportMeshDisposal(this, mesh, true, TypeFullName);
                // The mesh was disposed elsewhere, so it is only disconnected and not disposed
                // again. The NoVertexBuffer flag tells the renderer to skip the item.
                DisconnectMesh(disposeMesh: false, setNoVertexBufferFlag: true);
            }

            if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MaterialDisposed) &&
                material.IsDisposed)
            {
                DisposeDiagnostics.ReportMaterialDisposal(this, material, false, true, TypeFullName);
                // The material was disposed elsewhere, so it is only disconnected. The flag marks
                // the item as having no material descriptor sets.
                DisconnectMaterial(disposeMaterial: false, setNoMaterialDescriptorSetsFlag: true);
            }

            base.OnUpdate();
        }

        public PositionsMesh? GetMesh()
        {
            return mesh;
        }

        public PixelMaterial GetMaterial()
        {
            return material;
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        protected override void UpdateLocalBoundingBox()
        {
            // The bounding box is computed lazily, which costs one pass over all positions the
            // first time it is needed after being reset.
            if (_positionsBoundingBox.IsUndefined)
            {
                if (_positions != null)
                    _positionsBoundingBox = BoundingBox.FromPoints(_positions);
                else
                {
                    // The change is only announced when a defined box becomes undefined, so
                    // repeated calls with no positions raise no notification.
                    if (!localBoundingBox.IsUndefined)
                    {
                        localBoundingBox = BoundingBox.Undefined;
                        NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
                    }

                    // No positions - cannot calculate local bounding box
                    return;
                }
            }

            var transform = Transform;

            BoundingBox newBoundingBox;

            // An identity transform is skipped so that the positions box is used as is, without a
            // box transform.
            if (transform != null && !transform.IsIdentity)
                newBoundingBox = transform.TransformBoundingBox(_positionsBoundingBox);
            else
                newBoundingBox = _positionsBoundingBox;

            // Notification only happens on an actual change, so unchanged boxes do not trigger
            // world bounding box updates up the tree.
            if (newBoundingBox != localBoundingBox)
            {
                localBoundingBox = newBoundingBox;
                NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
            }

            base.UpdateLocalBoundingBox();
        }

        public override BoundingBox GetLocalBoundingBox(bool updateIfDirty = true)
        {
            if (updateIfDirty)
                UpdateLocalBoundingBox();

            return localBoundingBox;
        }

        public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
        {
            if (_positionsBoundingBox.IsUndefined)
                _positionsBoundingBox = BoundingBox.FromPoints(_positions);

            Vector3 centerPosition = _positionsBoundingBox.GetCenterPosition();

            // The center of the local box is transformed as a single point. This is not the center
            // of the transformed box.
            if (applyTransformation && Transform != null && !Transform.IsIdentity)
                centerPosition = Vector3.Transform(centerPosition, Transform.transformMatrix);

            return centerPosition;
        }

        protected override void OnIsVisibleChanged(bool newIsVisible)
        {
            if (renderingItem != null)
                renderingItem.IsVisible = newIsVisible;

            base.OnIsVisibleChanged(newIsVisible);
        }


        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        protected override void OnWorldMatrixChanged()
        {
            // The scene refreshes MatrixIndex and DescriptorSets first, so the values copied into
            // the rendering item below are current.
            Scene?.UpdateSceneNodeWorldMatrixData(this);

            // Update renderingItem
            if (renderingItem != null)
            {
                renderingItem.MatrixIndex = MatrixIndex;
                renderingItem.MatricesDescriptorSets = DescriptorSets;
            }

            base.OnWorldMatrixChanged();
        }

        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        protected override void UpdateWorldBoundingBox()
        {
            // The base call computes WorldBoundingBox first, and the result is then copied into
            // the item used for culling.
            base.UpdateWorldBoundingBox();

            if (renderingItem != null)
                renderingItem.WorldBoundingBox = WorldBoundingBox;
        }


        [MethodImpl(MethodImplOptions.AggressiveOptimization)]
        public override void CollectRenderingItems(RenderingContext renderingContext)
        {
            if (Scene == null)
                return;


            // The rendering item is taken from a pool once and reused across frames. Only the
            // buffer, material and layer data are refreshed on each collect.
            if (renderingItem == null)
            {
                renderingItem = RenderingItem.CreateFromPool(sceneNode: this);
                renderingItem.WorldBoundingBox = WorldBoundingBox;
                renderingItem.IsVisible = IsVisible;

                // Descriptor sets may not exist yet if world matrix data was never uploaded for
                // this node, so an upload is forced once before the warning.
                if (this.DescriptorSets == null)
                {
                    Scene.UpdateSceneNodeWorldMatrixData(this);

                    if (this.DescriptorSets == null)
                        Log.Warn?.Write(TypeFullName, Id, "Cannot set MatricesDescriptorSets for " + this.ToString());
                }

                renderingItem.MatricesDescriptorSets = this.DescriptorSets;
                renderingItem.MatrixIndex = this.MatrixIndex;

                // Pixels are drawn without an index buffer, one point per vertex.
                renderingItem.IndexBuffer = Telrabex.Vulkan.Buffer.Null;
                renderingItem.IndexCount = 0;


                renderingItem.PrimitiveTopology = PrimitiveTopology.PointList;
            }


            // This runs on every collect, so buffers replaced since the last frame are always
            // bound.
            FillRenderingItemObject();


            renderingItem.MaterialIndex     = material.MaterialIndex;        
            // A material without its own effect is drawn with the scene's default PixelEffect.
            var effect = material.Effect ?? renderingContext.EffectsManager.GetDefault<PixelEffect>();
            effect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);


            // The layer depends on the material and mesh, for example transparency. If no layer is
            // returned, the item is not drawn.
            var renderingLayer = GetRenderingLayer(material, mesh);
            renderingLayer?.Add(renderingItem, effect);
        }

        private void FillRenderingItemObject()
        {
            if (renderingItem == null)
                return;


            if (mesh != null)
            {
                renderingItem.VertexBuffer            = mesh.VertexBuffer?.Buffer ?? Telrabex.Vulkan.Buffer.Null;
                renderingItem.VertexCount             = mesh.VertexCount;
                // The description tells the pipeline how the vertices are laid out, and it must
                // match the vertex buffer above.
                renderingItem.VertexBufferDescription = mesh.VertexBufferDescription; // VertexBufferDescription defines the structure of the vertices
                renderingItem.InstanceCount           = 1;
                // The flag may still be set from an earlier disconnect, so it is cleared now that
                // a mesh is bound.
                renderingItem.Flags &= ~RenderingItemFlags.NoVertexBuffer;

                // The binding order is fixed: colors first, then sizes. When only one of them
                // exists, it takes slot 0.
                if (pixelColorsBuffer != null && pixelSizesBuffer != null)
                {
                    // An existing array of the right length is reused, so no new array is
                    // allocated on every frame.
                    if (renderingItem.AdditionalVertexBuffers == null || renderingItem.AdditionalVertexBuffers.Length != 2)
                        renderingItem.AdditionalVertexBuffers = new Telrabex.Vulkan.Buffer[]  { pixelColorsBuffer.Buffer, pixelSizesBuffer.Buffer };
                    else
                    {
                        renderingItem.AdditionalVertexBuffers[0] = pixelColorsBuffer.Buffer;
                        renderingItem.AdditionalVertexBuffers[1] = pixelSizesBuffer.Buffer;
                    }
                }
                else if (pixelColorsBuffer != null)
                {
                    if (renderingItem.AdditionalVertexBuffers == null || renderingItem.AdditionalVertexBuffers.Length != 1)
                        renderingItem.AdditionalVertexBuffers = new Telrabex.Vulkan.Buffer[] { pixelColorsBuffer.Buffer };
                    else
                        renderingItem.AdditionalVertexBuffers[0] = pixelColorsBuffer.Buffer;
                }
                else if (pixelSizesBuffer != null)
                {
                    if (renderingItem.AdditionalVertexBuffers == null || renderingItem.AdditionalVertexBuffers.Length != 1)
                        renderingItem.AdditionalVertexBuffers = new Telrabex.Vulkan.Buffer[] { pixelSizesBuffer.Buffer };
                    else
                        renderingItem.AdditionalVertexBuffers[0] = pixelSizesBuffer.Buffer;
                }
                else
                {
                    // With neither colors nor sizes only the positions buffer is bound, and the
                    // material uses PixelColor and PixelSize for all pixels.
                    renderingItem.AdditionalVertexBuffers = null;
                }
            }
            else
            {
                // Without a mesh the item is emptied and flagged, so the renderer skips it instead
                // of drawing stale buffers.
                renderingItem.VertexBuffer            = Telrabex.Vulkan.Buffer.Null;
                renderingItem.VertexBufferDescription = null;
                renderingItem.VertexCount             = 0;
                renderingItem.IndexCount              = 0;
                renderingItem.InstanceCount           = 0;

                renderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
            }
        }

        private void UpdatePixelColorsBuffer(bool updateRenderingItem)
        {
            // First dispose the existing buffer
            if (pixelColorsBuffer != null)
            {
                // The old buffer is always disposed first, even when no new one can be created
                // below. The new buffer then matches the current array length.
                pixelColorsBuffer.Dispose();
                pixelColorsBuffer = null;
            }

            // Without a scene or GPU device no buffer is created. CreateMesh builds it once the
            // scene is initialized.
            if (Scene == null || Scene.GpuDevice == null)
                return;


            var pixelColors = _pixelColors;

            // An empty array is treated like null, so no zero-length GPU buffer is created.
            if (pixelColors != null && pixelColors.Length > 0)
            {
                string? pixelColorsBufferName = string.IsNullOrEmpty(Name) ? null : Name + "_PixelColorsBuffer";
                
                pixelColorsBuffer = Scene.GpuDevice.CreateBuffer<Color4>(pixelColors, 
                                                                         Telrabex.Vulkan.BufferUsageFlags.VertexBuffer,
                                                                         isDeviceLocal: true,
                                                                         canUseBatchStagingDataUpload: true, 
                                                                         name: pixelColorsBufferName);


                // The array is scanned only when transparency is unknown, and the result is cached
                // until new colors arrive.
                if (_hasTransparentPixelColorsValue == null)
                    _hasTransparentPixelColorsValue = CheckHasTransparentColors(pixelColors);
            }
            else
            {
                // With no colors the mesh channel is cleared below. The transparency value is
                // reset too, including one set by the caller.
                pixelColors = null;
                _hasTransparentPixelColorsValue = null;
            }


            if (mesh != null)
            {
                // The CPU array and GPU buffer are handed over together, and null for both removes
                // the vertex color channel.
                mesh.SetDataChannel(MeshDataChannelTypes.VertexColors, pixelColors, pixelColorsBuffer);

                // The metadata is removed when transparency is unknown, so a stale value from
                // earlier colors is not left on the mesh.
                if (_hasTransparentPixelColorsValue != null)
                    mesh.SetMetadata("HasTransparentColors", _hasTransparentPixelColorsValue.Value);
                else
                    mesh.RemoveMetadata("HasTransparentColors");
            }


            if (updateRenderingItem)
                FillRenderingItemObject();
        }

        private void UpdatePixelSizesBuffer(bool updateRenderingItem)
        {
            // First dispose the existing buffer
            if (pixelSizesBuffer != null)
            {
                pixelSizesBuffer.Dispose();
                pixelSizesBuffer = null;
            }

            if (Scene == null || Scene.GpuDevice == null)
                return;

            var pixelSizes = _pixelSizes;

            // As with colors, an empty array is treated like null and gets no buffer.
            if (pixelSizes != null && pixelSizes.Length > 0)
            {
                string? pixelSizesBufferName = string.IsNullOrEmpty(Name) ? null : Name + "_PixelSizesBuffer";

                pixelSizesBuffer = Scene.GpuDevice.CreateBuffer<float>(pixelSizes, 
                                                                       Telrabex.Vulkan.BufferUsageFlags.VertexBuffer,
                                                                       isDeviceLocal: true,
                                                                       canUseBatchStagingDataUpload: true, 
                                                                       name: pixelSizesBufferName);
            }
            else
            {
                pixelSizes = null;
            }


            // Null for both the array and buffer removes the size channel, so the material falls
            // back to PixelSize alone.
            if (mesh != null)
                mesh.SetDataChannel(MeshDataChannelTypes.PixelSizes, pixelSizes, pixelSizesBuffer);


            if (updateRenderingItem)
                FillRenderingItemObject();
        }

        /// <summary>
        /// The check runs at most once per node and only when an optional array is present. Later
        /// array changes are not checked again.
        /// </summary>
        private void CheckArrayLengths()
        {
            if ((_pixelColors == null && _pixelSizes == null) || _positions == null || _areArrayLengthsChecked)
                return;

            // Rendering uses the shorter length. For example, 1000 positions with 800 colors draw
            // 800 pixels.
            if (_pixelColors != null && _positions.Length != _pixelColors.Length)
                Log.Warn?.Write(TypeFullName, Id, $"The length of PixelColors array ({_pixelColors.Length}) is not the same as the length of Positions array ({_positions.Length}). Only {Math.Min(_pixelColors.Length, _positions.Length)} pixels will be rendered.");

            if (_pixelSizes != null && _positions.Length != _pixelSizes.Length)
                Log.Warn?.Write(TypeFullName, Id, $"The length of PixelSizes array ({_pixelSizes.Length}) is not the same as the length of Positions array ({_positions.Length}). Only {Math.Min(_pixelSizes.Length, _positions.Length)} pixels will be rendered.");

            _areArrayLengthsChecked = true;
        }

        public override void GetOverviewText(StringBuilder sb, bool showWorldBoundingBox = true, bool showLocalBoundingBox = false, bool showMeshInfo = true, bool showMaterialInfo = true, bool showMatrixIndex = true, bool showTransform = true, bool showDirtyFlags = true, bool showLastFrameDirtyFlags = false, bool showGpuHandles = false)
        {
            // Dirty flags are passed as false so they can be appended here, after the pixel
            // details.
            base.GetOverviewText(sb, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showMatrixIndex, showTransform, false, false, showGpuHandles);


            // Without positions there is no mesh or material detail worth listing.
            if (_positions == null)
            {
                sb.Append("  Positions: null");
                return;
            }


            if (showMeshInfo)
            {
                sb.AppendFormat("  Positions (count: {0})", _positions.Length);

                if (_pixelColors != null)
                {
                    sb.Append(" with PixelColors");

                    if (_pixelColors.Length != _positions.Length)
                        sb.AppendFormat("  (PixelColors count: {0})", _pixelColors.Length);
                }

                if (_pixelSizes != null)
                {
                    sb.Append(" with PixelSizes");

                    if (_pixelSizes.Length != _positions.Length)
                        sb.AppendFormat("  (PixelSizes count: {0})", _pixelSizes.Length);
                }
            }


            if (showMaterialInfo)
            {
                sb.Append($"  PixelColor: {PixelColor.ToKnownColorString()}");
                sb.Append($"  PixelSize: {PixelSize}");
            }


            if (showDirtyFlags)
                sb.Append("  DirtyFlags: ").Append(this.DirtyFlags).Append(' ');

            if (showLastFrameDirtyFlags)
                sb.Append("  LastFrameFlags: ").Append(this.PreviousDirtyFlags);
        }

        public override void DisposeRenderingItems()
        {
            if (renderingItem != null)
            {
                // The item goes back to the pool and must not be used afterwards, so the reference
                // is cleared.
                renderingItem.ReturnObject();
                renderingItem = null;
            }
        }

        /// <summary>
        /// Method that is called from Dispose override to dispose or disconnect attached Mesh(es)
        /// </summary>
        protected void DisconnectMesh(bool disposeMesh, bool setNoVertexBufferFlag)
        {
            if (mesh != null)
            {
                // IsDisposing prevents a second Dispose while the mesh is already in the middle of
                // disposing.
                if (disposeMesh && !mesh.IsDisposed && !mesh.IsDisposing)
                    mesh.Dispose();

                if (renderingItem != null)
                {
                    // The item's vertex data is cleared so the item no longer points at buffers of
                    // the disconnected mesh.
                    renderingItem.VertexBuffer            = Telrabex.Vulkan.Buffer.Null;
                    renderingItem.VertexBufferDescription = null;
                    renderingItem.VertexCount             = 0;
                    renderingItem.IndexCount              = 0;
                    renderingItem.InstanceCount           = 0;

                    if (setNoVertexBufferFlag)
                        renderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
                }

                NotifyChange(SceneNodeDirtyFlags.MeshChanged);
            }
            
            // The buffer references are cleared even when there is no mesh, so nothing binds them
            // afterwards.
            pixelColorsBuffer = null;
            pixelSizesBuffer = null;
        }

        /// <summary>
        /// Method that is called from Dispose override to dispose or disconnect attached Material(s)
        /// </summary>
        protected void DisconnectMaterial(bool disposeMaterial, bool setNoMaterialDescriptorSetsFlag)
        {
            if (disposeMaterial)
                material.Dispose();

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

            if (renderingItem != null)
            {
                // The item's material fields are reset so it no longer refers to the disconnected
                // material.
                renderingItem.EffectTechnique         = null;
                renderingItem.MaterialDescriptorSets  = null;
                renderingItem.MaterialIndex           = 0;
                renderingItem.StateSortValue          = 0;

                if (setNoMaterialDescriptorSetsFlag)
                    renderingItem.Flags |= RenderingItemFlags.NoMaterialDescriptorSets;
            }
        }

        /// <summary>
        /// We override the IDisposable implementation to correctly release any resources (managed and unmanaged resources).
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                { 
                    // A rendering item is only created when a scene exists, so with no scene there
                    // is nothing to return to the pool.
                    if (Scene != null)
                        DisposeRenderingItems(); // only return the object to pool

                    // The material is handled first and the mesh second, after the rendering item
                    // has been returned. Errors from resources that were already disposed are
                    // swallowed so the base dispose still runs.
                    DisconnectMaterial(disposeMaterial: true, setNoMaterialDescriptorSetsFlag: false);
                    DisconnectMesh(disposeMesh: true, setNoVertexBufferFlag: false);
                }
                catch { } // do not throw exception if some resource was already disposed
            }

            base.Dispose(disposing);
        }
    }
}
