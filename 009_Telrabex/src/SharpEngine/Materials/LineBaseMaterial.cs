using System.Linq;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Materials;


/// <summary>
/// LineBaseMaterial is a base material that is used to display lines with specified LineColor and LineThickness
/// </summary>
public abstract class LineBaseMaterial : Material, ILineMaterial, ITransparentMaterial, IHiddenLineMaterial, ILineCapMaterial
{
    private static readonly string LogPrefix = typeof(LineBaseMaterial).FullName;

    /// <summary>
    /// Defaults to opaque black, so HasTransparency is false until a color with alpha below 1 is
    /// set.
    /// </summary>
    private Color4 _lineColor = Color4.Black;
    private float _lineThickness = 1f;
    private float _depthBias;
    private bool _isHiddenLine;
    /// <summary>
    /// True when at least one of StartLineCap and EndLineCap is not None. Both cap setters keep it
    /// in sync.
    /// </summary>
    internal bool hasCaps;

    /// <summary>
    /// Cap materials exist only while caps are set and the scene uses GeometryShader line
    /// rasterization. Otherwise both stay null.
    /// </summary>
    internal LineCapMaterial startCapRasterizer;
    internal LineCapMaterial endCapRasterizer;

    private LineCap _startLineCap;
    private LineCap _endLineCap;


    /// <summary>
    /// Gets or sets a 4-component color of the line.
    /// </summary>
    /// <remarks>
    /// This can be a 3-component color with 4-th value for the alpha channel.
    /// 4-th value is usesd primarily for lines rendert with BasicEffect.Method2_HighQualityLine and Method3_HighQualityLineWithDepthCue.
    /// To render transparent line, you should call the Color3.ToColor4() extension method to specify the alpha value.
    /// </remarks>
    public Color4 LineColor 
    { 
        get { return _lineColor; } 
        set 
        {
            if (value == _lineColor)
                return;
            
            // The field is assigned before forwarding to the cap materials. Their setters write
            // the value back into this property, and the equality check above ends that round trip
            // only because the field already holds the new value.
            _lineColor = value;
            startCapRasterizer?.LineColor = value;
            endCapRasterizer?.LineColor = value;
            NotifyMaterialChange();
        } 
    }

    /// <summary>
    /// Gets a value that is true when the lines of this material are rendered by the geometry shader
    /// (Scene.LineRasterizationMode is LineRasterizationModes.GeometryShader).
    /// </summary>
    public bool UseGeometryShader => this.Scene != null && this.Scene.LineRasterizationMode == LineRasterizationModes.GeometryShader;

    /// <summary>
    /// Gets or sets the line thickness in pixels.
    /// </summary>
    /// <remarks>
    /// Note that this can work only if the Scene.LineRasterizationMode is set to LineRasterizationModes.GeometryShader.
    /// If the Scene.LineRasterizationMode is set to LineRasterizationModes.VulkanDefinedThickness, then the line thickness is defined
    /// by the DynamicRenderingPipeline.LineWidth property.
    /// </remarks>
    public float LineThickness 
    { 
        get { return _lineThickness; } 
        set 
        {
            if (_lineThickness == value)
                return;
            
            // Same ordering as LineColor: the cap material writes back here, and the equality
            // check returns early.
            _lineThickness = value;
            startCapRasterizer?.LineThickness = value;
            endCapRasterizer?.LineThickness = value;

            // When using LineRasterizationModes.GeometryShader the LineThickness (and LineCap) are stored inside a material buffer.
            if (this.Scene != null && this.Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader)
                NotifyMaterialChange();
            else
                NotifyMaterialBufferChange(); 
        } 
    }

    /// <summary>
    /// Gets or sets the depth bias value.
    /// </summary>
    /// <remarks>
    /// The DepthBias can be used to mitigate disappearing (and Z fighting) of the lines when they are on the surface of objects.
    /// </remarks>
    public float DepthBias 
    { 
        get { return _depthBias; } 
        set 
        {
            if (value == _depthBias)
                return;
            
            // Assigned before forwarding for the same write-back reason as LineColor.
            _depthBias = value;
            startCapRasterizer?.DepthBias = value;
            endCapRasterizer?.DepthBias = value;
            NotifyMaterialChange();
        } 
    }

    /// <summary>
    /// Gets a value that is used to identify if lines should render transparent color or not
    /// </summary>
    public virtual bool HasTransparency { get { return _lineColor.Alpha < 1.0f; } }

    /// <summary>
    /// Gets or sets a value that is used to hide lines which pixels fail the Depth Test.
    /// </summary>
    public bool IsHiddenLine
    {
        get { return _isHiddenLine; }
        set
        {
            if (_isHiddenLine == value)
                return;

            _isHiddenLine = value;
            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// Gets or sets a line cap that is added at the beginning of the line segment.
    /// </summary>
    public LineCap StartLineCap
    {
        get { return _startLineCap; }
        set
        {
            if (value == _startLineCap)
                return;

            _startLineCap = value;
            // Recomputed from both caps, so clearing one cap keeps hasCaps true while the other is
            // still set.
            hasCaps = value != LineCap.Flat || _endLineCap != LineCap.Flat;

            // Without an effect and a scene the cap materials are not built here.
            // OnInitializeSceneResources builds them later when hasCaps is set.
            if (this.Effect != null && this.Scene != null)
            {
                CheckAndInitializeLineCapRenderer(this.Scene);

                // Adding or removing caps needs resources regenerated, not only the material
                // buffer updated.
                NotifyMaterialComplexChange();
            }
        }
    }

    /// <summary>
    /// Gets or sets a line cap that is added at the end of the line segment.
    /// </summary>
    public LineCap EndLineCap
    {
        get { return _endLineCap; }
        set
        {
            if (value == _endLineCap)
                return;

            _endLineCap = value;
            hasCaps = value != LineCap.Flat || _startLineCap != LineCap.Flat;

            if (this.Effect != null && this.Scene != null)
            {
                CheckAndInitializeLineCapRenderer(this.Scene);

                NotifyMaterialComplexChange();
            }
        }
    }

    public LineBaseMaterial(string? name = null)
        : base(name)
    {
    }

    public LineBaseMaterial(Color3 lineColor, string? name = null)
        : this(name)
    {
        // A Color3 always gives an opaque line (alpha 1).
        LineColor = new Color4(lineColor.Red, lineColor.Green, lineColor.Blue, 1f);
    }

    public LineBaseMaterial(Color4 lineColor, string? name = null)
        : base(name)
    {
        // Scene is null during construction, so setting properties here raises no scene
        // notification.
        LineColor = lineColor;
    }

    public LineBaseMaterial(Color3 lineColor, float lineThickness, string? name = null)
        : this(lineColor, name)
    {
        LineThickness = lineThickness;
    }

    public LineBaseMaterial(Color4 lineColor, float lineThickness, string? name = null)
        : this(lineColor, name)
    {
        LineThickness = lineThickness;
    }


    /// <summary>
    /// Called from Initialize method to initialize resources
    /// </summary>
    /// <param name="scene">Scene</param>
    /// <param name="gpuDevice">GPU device</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // A custom effect is kept. Otherwise ThickLineEffect is used.
        if (this.Effect is null)
            this.Effect = scene.EffectsManager.GetDefault<ThickLineEffect>();

        if (hasCaps)
            CheckAndInitializeLineCapRenderer(scene);

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Called from Update method before any references to resources are used.
    /// If there are some changes to the properties then this changes should be set to GPU resources.
    /// </summary>
    public override void Update()
    {
        // Cap materials are updated through the parent, so they receive pending changes on every
        // Update of this material.
        startCapRasterizer?.Update();
        endCapRasterizer?.Update();

        base.Update();
    }

    /// <summary>
    /// Rebuilds the cap materials from the current cap settings. It always disposes the existing
    /// ones first, so repeated calls do not leave old cap materials behind.
    /// </summary>
    private void CheckAndInitializeLineCapRenderer(Scene scene)
    {
        if (startCapRasterizer != null)
        {
            startCapRasterizer.Dispose();
            startCapRasterizer = null;
        }

        if (endCapRasterizer != null)
        {
            endCapRasterizer.Dispose();
            endCapRasterizer = null;
        }

        if (!hasCaps || scene.LineRasterizationMode != LineRasterizationModes.GeometryShader)
        {
            // When caps were removed, this material's GPU slot may already have been released
            // (MaterialIndex -1). In that case it is initialized again with its current effect.
            if (this.Effect != null && this.MaterialIndex == -1) // resources were disposed
                this.Effect.InitializeMaterial(this); // just re-initialize the current material

            return; // nothing to do
        }

        // hasCaps guarantees that at least one cap is not None here, so exactly one of these three
        // branches runs.
        if (_startLineCap != LineCap.Flat && _endLineCap == LineCap.Flat)
            startCapRasterizer = GeometryShaderLineCapRasterizer.CreateLineMaterial(_startLineCap, this, 0f, 0f, false, 1f);
        else if (_endLineCap != LineCap.Flat && _startLineCap == LineCap.Flat)
            endCapRasterizer = GeometryShaderLineCapRasterizer.CreateLineMaterial(_endLineCap, this, 1f, 1f, false, 1f);
        else if (_startLineCap != LineCap.Flat && _endLineCap != LineCap.Flat)
        {
            startCapRasterizer = GeometryShaderLineCapRasterizer.CreateLineMaterial(_startLineCap, this, 0f, 0.5f, false, 2f);
            endCapRasterizer = GeometryShaderLineCapRasterizer.CreateLineMaterial(_endLineCap, this, 1f, 0.5f, true, 2f);
        }


        // initialize the line cap materials
        if (startCapRasterizer != null || endCapRasterizer != null)
        {
            // Both cap materials share the single default ThickLineCapEffect.
            var lineCapEffect = scene.EffectsManager.GetDefault<ThickLineCapEffect>();

            if (startCapRasterizer != null)
            {
                startCapRasterizer.Effect = lineCapEffect;
                lineCapEffect.InitializeMaterial(startCapRasterizer);
            }

            if (endCapRasterizer != null)
            {
                endCapRasterizer.Effect = lineCapEffect;
                lineCapEffect.InitializeMaterial(endCapRasterizer);
            }
        }
    }

    public override void GetDetailsText(StringBuilder sb, bool showDirtyFlags = true, bool showVersion = true, bool showGpuHandles = false)
    {
        base.GetDetailsText(sb, showDirtyFlags, showVersion, showGpuHandles);

        sb.AppendFormat(" LineThickness: {0:0.0}; LineColor: {1}", LineThickness, LineColor.ToKnownColorString());

        if (_startLineCap != LineCap.Flat)
            sb.Append("; StartLineCap: ").Append(_startLineCap);
        if (_endLineCap != LineCap.Flat)
            sb.Append("; EndLineCap: ").Append(_endLineCap);

        if (_isHiddenLine)
            sb.Append("; IsHiddenLine: true");
    }
}
