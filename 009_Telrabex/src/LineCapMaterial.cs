/*
 * Renders the start or end cap of a line as its own material, while sharing the visual settings of
 * a parent line material. Color, thickness, depth bias and hidden-line state are read from the
 * parent and written through to it. Each write also marks this cap material as changed. Cap size
 * comes from a caller-supplied callback that maps line thickness to cap thickness and cap length.
 * RefreshCapThickness reruns that callback only when the thickness differs from the last one it
 * saw. When scene resources are initialized, the effect is set to the scene's default
 * ThickLineCapEffect before the base class initializes the material.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Vulkan;

/// <summary>
/// LineCapMaterial is a helper material that is used to render a line cap with ThickLineCapEffect.
/// Line color, thickness, depth bias and hidden line setting are taken from the parent ILineMaterial.
/// </summary>
internal class LineCapMaterial : Material, ILineMaterial, IHiddenLineMaterial
{
    public readonly ILineMaterial lineMaterial;
    public readonly LineCap cap;
    public readonly bool isEndCap;
    public float offset;
    public readonly float lengthFactor;
    public readonly float thicknessFactor;
    public readonly Vector2[] capVertices;

    /// <summary>
    /// Maps a line thickness to cap thickness and cap length through out parameters; the
    /// constructor rejects null.
    /// </summary>
    private readonly SplitFloatHandler _updateCapThicknessAndLengthCallback;
    /// <summary>
    /// Starts at 0, so a parent thickness of 0 never triggers the callback, and CapThickness and
    /// CapLength stay 0 until the thickness changes.
    /// </summary>
    private float _previousLineThickness;

    public float CapThickness { get; private set; }

    public float CapLength { get; private set; }


    public Color4 LineColor
    {
        get => lineMaterial.LineColor;
        set
        {
            lineMaterial.LineColor = value;
            NotifyMaterialChange();
        }
    }

    public float LineThickness
    {
        get => lineMaterial.LineThickness;
        set
        {
            lineMaterial.LineThickness = value;
            NotifyMaterialChange();
        }
    }

    public float DepthBias
    {
        get => lineMaterial.DepthBias;
        set
        {
            lineMaterial.DepthBias = value;
            NotifyMaterialChange();
        }
    }

    /// <summary>
    /// Gets or sets the miter limit used for the cap mesh.
    /// </summary>
    public float MiterLimit { get; set; }

    public bool IsHiddenLine
    {
        // Reads false when the parent does not implement IHiddenLineMaterial.
        get => lineMaterial is IHiddenLineMaterial hiddenLineMaterial && hiddenLineMaterial.IsHiddenLine;
        set
        {
            if (lineMaterial is IHiddenLineMaterial hiddenLineMaterial)
                hiddenLineMaterial.IsHiddenLine = value;

            // Notifies a change even when the parent could not take the value.
            NotifyMaterialChange();
        }
    }


    public LineCapMaterial(ILineMaterial lineMaterial, LineCap cap, bool isEndCap, float offset, float lengthFactor, float thicknessFactor, Vector2[] capVertices, SplitFloatHandler updateCapThicknessAndLengthCallback, string name = null)
        : base(name)
    {
        if (lineMaterial == null)
            throw new ArgumentNullException(nameof(lineMaterial));

        if (updateCapThicknessAndLengthCallback == null)
            throw new ArgumentNullException(nameof(updateCapThicknessAndLengthCallback));

        this.lineMaterial = lineMaterial;
        this.cap = cap;
        this.isEndCap = isEndCap;
        this.offset = offset;
        this.lengthFactor = lengthFactor;
        this.thicknessFactor = thicknessFactor;
        this.capVertices = capVertices;
        _updateCapThicknessAndLengthCallback = updateCapThicknessAndLengthCallback;

        // Computes the initial cap size; with a parent thickness of 2 the callback runs once,
        // because 2 differs from the starting value 0.
        RefreshCapThickness();
    }

    /// <summary>
    /// RefreshCapThickness updates CapThickness and CapLength when the line thickness was changed.
    /// </summary>
    public void RefreshCapThickness()
    {
        var lineThickness = LineThickness;
        if (_previousLineThickness != lineThickness)
        {
            _updateCapThicknessAndLengthCallback.Invoke(lineThickness, out float capThickness, out float capLength);
            CapThickness = capThickness;
            CapLength = capLength;

            _previousLineThickness = lineThickness;
        }
    }

    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Assigned on every call and before the base call, because the base initializes the
        // material only when an effect is already set and initialized.
        this.Effect = scene.EffectsManager.GetDefault<ThickLineCapEffect>();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }
}
