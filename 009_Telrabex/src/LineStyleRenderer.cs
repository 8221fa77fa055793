/*
 * Manages the line-drawing pipelines for scene line items. The constructor reads the device's
 * wide-line, line-width and line-rasterization capabilities and falls back to a supported
 * rasterization mode. PrepareRenderingItem sorts each item by vertex layout, transparency, stipple
 * use and topology into one of 24 technique slots. Pipelines are created lazily, each as a
 * derivative of a base LineList technique. PrepareCustomRendering then sets dynamic line width and
 * stipple at draw time, skipping redundant commands through a cache keyed on command buffer and
 * pipeline, and issues the draw. PrepareForRendering must run before each frame to reset that
 * cache, compute the DPI scale and switch technique arrays when the MSAA sample count changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using PipelineCreateFlags = Telrabex.Vulkan.PipelineCreateFlags;
using ShaderStageFlags = Telrabex.Vulkan.ShaderStageFlags;

#nullable enable

internal class LineStyleRenderer : SceneComponent
{
    /// <summary>
    /// Shared middle part of the four embedded shader resource names below; each full name is the
    /// shader namespace, this prefix and the shader file name.
    /// </summary>
    private const string StandardEffectShaderPrefix = "StandardEffectShader.spv.";
    private const string FragmentShaderResourceName = "Telrabex.SharpEngine.Effects.Shaders." + StandardEffectShaderPrefix + "Fragment.spv";
    private const string VertexShaderResourceName = "Telrabex.SharpEngine.Effects.Shaders." + StandardEffectShaderPrefix + "StandardWithoutNormalsAndTexture.vert.spv";
    private const string PositionOnlyVertexShaderResourceName = "Telrabex.SharpEngine.Effects.Shaders." + StandardEffectShaderPrefix + "PositionOnly.vert.spv";
    private const string PositionOnlyFragmentShaderResourceName = "Telrabex.SharpEngine.Effects.Shaders." + StandardEffectShaderPrefix + "PositionOnly.frag.spv";

    /// <summary>
    /// Three topology slots (LineList, LineStrip, TriangleList) times eight combinations of the
    /// transparency, normals/texture and stipple flags, matching GetTechniqueIndex, whose highest
    /// result is 2 + 3 * 7 = 23.
    /// </summary>
    private const int AllTechniquesLength = 24;

    private static readonly string _logChannelName = typeof(LineStyleRenderer).FullName!;

    private readonly Scene _scene;

    /// <summary>
    /// Taken from the default StandardEffect and shared by every technique this class creates;
    /// Dispose only clears this reference.
    /// </summary>
    private PipelineLayout _operationalPipelineLayout;

    /// <summary>
    /// Built on first use by the first technique needing that vertex layout, then shared by all
    /// later techniques with the same layout; released in Dispose.
    /// </summary>
    private PipelineShaderStageCreateInfo[]? _positionNormalTexturePipelineShaderStages;
    private PipelineShaderStageCreateInfo[]? _positionOnlyPipelineShaderStages;

    /// <summary>
    /// Technique slots for the MSAA level in _techniquesMsaaLevel, indexed by GetTechniqueIndex;
    /// each entry stays null until an item first needs that combination.
    /// </summary>
    private StandardEffectTechnique[] _techniques;
    /// <summary>
    /// Base technique (LineList, opaque, position-only, no stipple) whose pipeline is the parent of
    /// every derivative pipeline; it is also stored in slot 0 of the array current when it was
    /// created.
    /// </summary>
    private StandardEffectTechnique? _standardTechnique;

    /// <summary>
    /// GetStandardEffectTechnique reuses _standardTechnique for slot 0 only when the context's
    /// sample count equals this value.
    /// </summary>
    private SampleCountFlags _standardTechniqueMsaaLevel;
    private SampleCountFlags _techniquesMsaaLevel;
    /// <summary>
    /// Text form of the current sample count, built into technique names.
    /// </summary>
    private string? _sampleCountString;

    /// <summary>
    /// Created on the first MSAA change; keeps one technique array per sample count so switching
    /// back to an earlier level reuses its pipelines instead of building new ones.
    /// </summary>
    private List<(SampleCountFlags SampleCount, StandardEffectTechnique[] Techniques)>? _allEffectTechniquesPerMsaaLevel;

    private StandardEffect? _effect;
    /// <summary>
    /// Scratch material whose diffuse color and opacity carry the resolved line color into the
    /// StandardEffect material slot of whichever material is being initialized or updated.
    /// </summary>
    private StandardMaterial _defaultMaterial;

    /// <summary>
    /// Matched by reference against each item's VertexBufferDescription to choose shaders and
    /// vertex input state.
    /// </summary>
    private VertexBufferDescription _positionVertexBufferDescription;
    private VertexBufferDescription _positionNormalTextureVertexBufferDescription;

    /// <summary>
    /// Dynamic state last recorded for the current command buffer and pipeline binding, used to
    /// skip repeated CmdSetLineWidth and CmdSetLineStipple calls.
    /// </summary>
    private float _lastLineWidth;
    private int _lastStippleFactor;
    private ushort _lastStipplePattern;
    private nint _lastCommandBufferHandle;
    private ulong _lastPipelineHandle;
    private int _lastPipelineChangesCount;

    /// <summary>
    /// Average of the view's horizontal and vertical DPI scale, computed in PrepareForRendering and
    /// multiplied into every line width.
    /// </summary>
    private float _scaleFactorForDefaultLineThickness;

    public StandardEffectTechnique[] Techniques => _techniques;

    public bool WideLinesEnabled { get; private set; } // PhysicalDeviceFeatures.WideLines
    /// <summary>
    /// Both come from the device LineWidthRange when wide lines are enabled; otherwise both are 1,
    /// so every width is clamped to 1.
    /// </summary>
    public float MinLineWidth { get; private set; }
    public float MaxLineWidth { get; private set; }
    /// <summary>
    /// True only when wide lines are enabled, the line rasterization extension is supported and
    /// either stippled rectangular or stippled Bresenham lines are possible.
    /// </summary>
    public bool StippledLinesSupported { get; private set; }
    /// <summary>
    /// True when the effective mode, after any fallback in the constructor, is not Default; it
    /// decides whether pipelines chain a line-state struct.
    /// </summary>
    public bool HasCustomLineRasterization { get; private set; }
    public LineRasterizationModeKHR LineRasterizationMode { get; private set; } // can be Default, Rectangular, Bresenham or RectangularSmooth

    public LineStyleRenderer(Scene scene, VulkanDevice gpuDevice, LineRasterizationModeKHR lineRasterizationMode)
        : base(scene, nameof(LineStyleRenderer))
    {
        _scene = scene;

        LineRasterizationMode = lineRasterizationMode;

        // Every slot starts empty and is filled on demand by GetStandardEffectTechnique.
        _techniques = new StandardEffectTechnique[AllTechniquesLength];
        _defaultMaterial = new StandardMaterial("ThickLinesManager - default line material");

        // The default material is initialized here so it holds an effect material slot before any
        // line material copies or overwrites its indices.
        _effect = scene.EffectsManager.GetDefault<StandardEffect>();
        _effect.InitializeMaterial(_defaultMaterial);

        _operationalPipelineLayout = _effect.GetStandardPipelineLayout();

        _positionVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionVertexBufferDescription();
        _positionNormalTextureVertexBufferDescription = gpuDevice.VertexBufferDescriptionsManager.GetPositionNormalTextureVertexBufferDescription();

        var physicalDeviceDetails = gpuDevice.PhysicalDeviceDetails;

        // Uses the features actually enabled on the logical device, not the ones the hardware
        // could support.
        WideLinesEnabled = gpuDevice.EnabledFeatures.WideLines;

        StippledLinesSupported = WideLinesEnabled && physicalDeviceDetails.IsLineRasterizationExtensionSupported &&
                                 (physicalDeviceDetails.PossibleLineRasterizationFeatures.StippledRectangularLines || physicalDeviceDetails.PossibleLineRasterizationFeatures.StippledBresenhamLines);

        // Without wide lines any custom mode is dropped to Default with a warning, and none of the
        // extension checks below run.
        if (!WideLinesEnabled && LineRasterizationMode != LineRasterizationModeKHR.Default)
        {
            Log.Warn?.Write(_logChannelName, Id, $"WideLinesEnabled is false. Cannot render lines with a custom mode: {LineRasterizationMode}");
            LineRasterizationMode = LineRasterizationModeKHR.Default;
        }
        else
        {
            // Check if selected LineRasterizationMode is supported
            var lineRasterizationModeKHR = LineRasterizationMode;

            if (LineRasterizationMode is LineRasterizationModeKHR.Rectangular or LineRasterizationModeKHR.RectangularSmooth &&
                !physicalDeviceDetails.PossibleLineRasterizationFeatures.RectangularLines)
            {
                if (physicalDeviceDetails.PossibleLineRasterizationFeatures.BresenhamLines)
                    lineRasterizationModeKHR = LineRasterizationModeKHR.Bresenham;
                else
                    lineRasterizationModeKHR = LineRasterizationModeKHR.Default;
            }
            else if (LineRasterizationMode == LineRasterizationModeKHR.RectangularSmooth && !physicalDeviceDetails.PossibleLineRasterizationFeatures.SmoothLines)
            {
                if (physicalDeviceDetails.PossibleLineRasterizationFeatures.RectangularLines)
                    lineRasterizationModeKHR = LineRasterizationModeKHR.Rectangular;
                else if (physicalDeviceDetails.PossibleLineRasterizationFeatures.BresenhamLines)
                    lineRasterizationModeKHR = LineRasterizationModeKHR.Bresenham;
                else
                    lineRasterizationModeKHR = LineRasterizationModeKHR.Default;
            }

            // The warning names both the requested and the substituted mode before the property is
            // overwritten.
            if (lineRasterizationModeKHR != LineRasterizationMode)
            {
                Log.Warn?.Write(_logChannelName, Id, $"{LineRasterizationMode} is not supported. Using {lineRasterizationModeKHR}.");
                LineRasterizationMode = lineRasterizationModeKHR;
            }
        }

        // Only allow thick line rendering in Vulkan when Device features WideLines
        if (WideLinesEnabled)
        {
            var deviceVkLimits = physicalDeviceDetails.DeviceProperties.Limits;

            unsafe
            {
                // LineWidthRange is a fixed buffer of two floats, [min, max]; a span over its
                // first element reads both values.
                var lineWidthRange = new ReadOnlySpan<float>(&deviceVkLimits.LineWidthRange.FixedElementField, 2);

                MinLineWidth = lineWidthRange[0];
                MaxLineWidth = lineWidthRange[1];
            }
        }
        else
        {
            // The shader supports custom thickness, but the pipeline do not use dynamic states, so always set the thickness to 1
            MinLineWidth = 1;
            MaxLineWidth = 1;
        }

        // Set only after the fallbacks above, so it reflects the mode the pipelines will really
        // use.
        HasCustomLineRasterization = LineRasterizationMode != LineRasterizationModeKHR.Default;
    }


    // Converts Telrabex.SharpEngine.Common.LineRasterizationModes to Telrabex.Vulkan.LineRasterizationModeKHR enumeration
    public static LineRasterizationModeKHR ToVulkanLineRasterizationMode(LineRasterizationModes lineRasterizationMode)
    {
        // Any value without its own case, including the non-Vulkan ones, maps to Default.
        return lineRasterizationMode switch
        {
            LineRasterizationModes.VulkanRectangular        => LineRasterizationModeKHR.Rectangular,
            LineRasterizationModes.VulkanBresenham          => LineRasterizationModeKHR.Bresenham,
            LineRasterizationModes.VulkanRectangularSmooth  => LineRasterizationModeKHR.RectangularSmooth,
            _                                               => LineRasterizationModeKHR.Default,
        };
    }

    [MemberNotNull(nameof(_positionNormalTexturePipelineShaderStages))]
    private void CreatePositionNormalTexturePipelineShaderStages(VulkanDevice gpuDevice)
    {
        // Once built, the same array is handed to every position/normal/texture technique, so
        // later calls return at once.
        if (_positionNormalTexturePipelineShaderStages != null)
            return;

        var shadersManager = gpuDevice.ShadersManager;

        // Both stages use the common SPIR-V entry point name; the shaders manager returns an
        // existing stage for the resource when it already has one.
        var vertexShaderStage = shadersManager.GetOrCreatePipelineShaderStage(VertexShaderResourceName, ShaderStageFlags.Vertex, SpvMagicNumbers.ShaderEntryPointName);
        var fragmentShaderStage = shadersManager.GetOrCreatePipelineShaderStage(FragmentShaderResourceName, ShaderStageFlags.Fragment, SpvMagicNumbers.ShaderEntryPointName);

        _positionNormalTexturePipelineShaderStages = new[]
        {
            vertexShaderStage,
            fragmentShaderStage
        };
    }



    [MemberNotNull(nameof(_positionOnlyPipelineShaderStages))]
    private void CreatePositionOnlyPipelineShaderStages(VulkanDevice gpuDevice)
    {
        // Same lazy, build-once rule as the position/normal/texture stages.
        if (_positionOnlyPipelineShaderStages != null)
            return;

        var shadersManager = gpuDevice.ShadersManager;

        var vertexShaderStage = shadersManager.GetOrCreatePipelineShaderStage(PositionOnlyVertexShaderResourceName, ShaderStageFlags.Vertex, SpvMagicNumbers.ShaderEntryPointName);
        var fragmentShaderStage = shadersManager.GetOrCreatePipelineShaderStage(PositionOnlyFragmentShaderResourceName, ShaderStageFlags.Fragment, SpvMagicNumbers.ShaderEntryPointName);

        _positionOnlyPipelineShaderStages = new[]
        {
            vertexShaderStage,
            fragmentShaderStage,
        };
    }

    /// <summary>
    /// Resolves the line color in precedence order: ThickLineEffect override,
    /// ILineMaterial.LineColor, a StandardMaterial handled directly by the effect, else black. The
    /// color is written into _defaultMaterial and then into the material's effect slot.
    /// </summary>
    private void UpdateLineColor(Material material, bool isInitializeMaterial)
    {
        // The constructor sets _effect, but the field is nullable, so every entry point checks it.
        if (_effect == null)
            return;

        Color4 lineColor;

        if (material.Effect is ThickLineEffect thickLineEffect && thickLineEffect.OverrideLineColor != null)
        {
            lineColor = thickLineEffect.OverrideLineColor.Value;
        }
        else if (material is ILineMaterial lineMaterial)
        {
            lineColor = lineMaterial.LineColor;
        }
        else if (material is StandardMaterial standardMaterial)
        {
            // Standard material can be used to render lines or even triangle meshes -
            // if standardMaterial is used on ThickLineNode, then only the diffuse material is shown.
            if (isInitializeMaterial)
                _effect.InitializeMaterial(standardMaterial);
            else
                _effect.UpdateMaterial(standardMaterial);

            return; // at this point, all is already set, so we can return
        }
        else
        {
            lineColor = Color4.Black;
        }

        // The Color4 is split into RGB and alpha for the diffuse color and opacity.
        _defaultMaterial.SetDiffuseColorAndOpacity(lineColor.ToColor3(), lineColor.Alpha);

        if (isInitializeMaterial)
        {
            // On initialization the default material is uploaded, then its block and material
            // index are copied onto the material, so the material refers to the slot just written.
            _effect.InitializeMaterial(_defaultMaterial);

            material.SetMaterialBlock(_defaultMaterial.MaterialBlockIndex, _defaultMaterial.MaterialIndex);
        }
        else
        {
            // On update the scratch material is first pointed at the material's existing slot, so
            // the upload overwrites that slot rather than the scratch material's own.
            _defaultMaterial.SetMaterialBlock(material.MaterialBlockIndex, material.MaterialIndex);

            _effect.UpdateMaterial(_defaultMaterial);
        }
    }

    /// <summary>
    /// Precedence: an effect stipple override (factor defaults to 1 when only the pattern is set),
    /// then ILinePatternMaterial values, else a zero pattern and factor that
    /// CanUseCustomLinePattern rejects.
    /// </summary>
    private void GetLinePattern(Material material, ThickLineEffect? thickLineEffect, out ushort stipplePattern, out float stippleFactor)
    {
        // Check the LinePattern property on Effect first
        if (thickLineEffect is { OverrideLineStipplePattern: not null })
        {
            stipplePattern = thickLineEffect.OverrideLineStipplePattern.Value;
            stippleFactor  = thickLineEffect.OverrideLineStippleFactor       ?? 1;
        }
        else if (material is ILinePatternMaterial linePatternMaterial)
        {
            stippleFactor  = linePatternMaterial.LinePatternScale;
            stipplePattern = linePatternMaterial.LinePattern;
        }
        else
        {
            stippleFactor  = 0;
            stipplePattern = 0;
        }
    }

    /// <summary>
    /// Reserves a block and material index pair from the effect; (-1, -1) is returned when there is
    /// no effect.
    /// </summary>
    internal (int, int) GetStandardEffectPair()
    {
        if (_effect == null)
            return (-1, -1);

        return _effect.ReserveMaterialIndices();
    }

    /// <summary>
    /// Returns the given block and material index pair to the effect.
    /// </summary>
    internal void SetStandardEffectPair(int blockIndex, int materialIndex)
    {
        if (_effect == null)
            return;

        _effect.FreeMaterialIndex(blockIndex, materialIndex);
    }

    public void PrepareRenderingItem(RenderingItem renderingItem, Material material, RenderingContext renderingContext)
    {
        bool hasNormalsAndTextCoords;

        var vertexBufferDescription = renderingItem.VertexBufferDescription;
        // Reference equality, so only the two shared descriptions fetched in the constructor are
        // recognized; an equal but separate description counts as unknown.
        if (ReferenceEquals(vertexBufferDescription, _positionVertexBufferDescription))
            hasNormalsAndTextCoords = false;
        else if (ReferenceEquals(vertexBufferDescription, _positionNormalTextureVertexBufferDescription))
            hasNormalsAndTextCoords = true;
        else
        {
            // Unknown layouts are drawn with the position-only shaders and vertex input.
            hasNormalsAndTextCoords = false;
            Log.Warn?.Write(_logChannelName, Id, $"LineStyleRenderer - unknown VertexBufferDescription: {renderingItem.VertexBufferDescription?.Name}"); // Support only know VertexBufferDescription
        }

        var thickLineEffect = material.Effect as ThickLineEffect; // If this is not null, then we can call specific properties

        GetLinePattern(material, thickLineEffect, out var stipplePattern, out var stippleFactor);
        var canUseCustomLinePattern = CanUseCustomLinePattern(stipplePattern, stippleFactor);
        var renderingItemPrimitiveTopology = renderingItem.PrimitiveTopology;

        // Example: an adjacency strip with VertexCount 10 is drawn as a LineStrip starting at
        // vertex offset 1 with 8 vertices, skipping the leading and trailing adjacency entries.
        if (renderingItemPrimitiveTopology == PrimitiveTopology.LineStripWithAdjacency) // LineStrip with AdjacencyLines is used for connected line segments
        {
            // When using LineMesh with connected lines, _vertexIndices contain also adjacency indices and so we use PrimitiveTopology.LineStrip
            // but we need to use VertexOffset 1 to skip the first element (because it contains only adjacency indices)
            // Because there is less indices, we also need to use modified renderingItem.VertexCount
            renderingItemPrimitiveTopology = PrimitiveTopology.LineStrip;

            renderingItem.VertexOffset = 1;
            renderingItem.VertexCount -= 2;
        }

        // Null when neither the effect override nor an ILineMaterial supplies a color; the
        // StandardMaterial test below is then used instead.
        var lineColorAlpha = thickLineEffect?.OverrideLineColor?.Alpha ?? (material as ILineMaterial)?.LineColor.Alpha; // the same line color as in UpdateLineColor
        // Example: LineColor alpha 0.5 selects the transparent pass, alpha 1 does not;
        // RectangularSmooth always selects the transparent pass, whatever the alpha.
        var requiresTransparencyPass = (lineColorAlpha.HasValue ? lineColorAlpha < 1 : material is StandardMaterial { HasTransparency: true }) || LineRasterizationMode == LineRasterizationModeKHR.RectangularSmooth;

        var effectTechnique = GetStandardEffectTechnique(requiresTransparencyPass, hasNormalsAndTextCoords, canUseCustomLinePattern, renderingItemPrimitiveTopology,
                                                         renderingContext, /* out */ out var techniqueIndex);

        // If technique is not found, we need to create a new one on the fly (and write a warning)
        if (effectTechnique == null)
        {
            Log.Warn?.Write(_logChannelName, Id, "Cannot find EffectTechnique for material {0} Id={1} {2}", material.GetType().Name, material.Id, material.ToString());
            
            // Makes sure the base technique and its pipeline exist, then uses it as the item's
            // technique.
            CreateStandardEffectTechnique(renderingContext);
            effectTechnique = _standardTechnique;
        }

        renderingItem.EffectTechnique = effectTechnique;
        
        if (_effect != null)
        {
            // A negative block index means the material has no effect slot yet, so it is
            // initialized here before its descriptor sets are looked up.
            if (material.MaterialBlockIndex < 0)
            {
                Log.Warn?.Write(_logChannelName, Id, "RenderingMaterial.MaterialBlockIndex is less than 0. Calling InitializeMaterial to update the value.");
                InitializeMaterial(material);
            }

            renderingItem.MaterialDescriptorSets = _effect.GetTexturedDescriptorSets(material);
        }

        // Sorting of rendering items is done by the renderingItem.StateSortValue value
        // Calculate the value that will be used to sort items (to set StateSortValue)
     
        // We calculate sort value from the techniqueIndex and the component Id
        // techniqueIndex is less than AllTechniquesLength (24)
        // that is why we shift the Id value is shifted by 8 bits (2^8 = 256)
        renderingItem.StateSortValue = (uint)((Id << 8) + techniqueIndex);

        // PrepareCustomRendering reads the material back from Tag at draw time to get thickness
        // and stipple.
        renderingItem.Tag = material;

        // Set custom rendering action
        renderingItem.CustomRenderAction = PrepareCustomRendering;
    }

    private void PrepareCustomRendering(RenderingContext renderingContext, CommandBuffer commandBuffer, RenderingItem renderingItem)
    {
        var vk = renderingContext.GpuDevice.Vk;

        // Same condition under which CreateStandardTechnique adds the LineWidth dynamic state, so
        // CmdSetLineWidth is only recorded for pipelines that declare it.
        if (HasCustomLineRasterization || WideLinesEnabled)
        {
            // Returning here also skips the draw calls at the end of the method.
            if (renderingItem.Tag is not Material material) // Material is required to get thickness and line pattern
                return;

            var thickLineEffect = material.Effect as ThickLineEffect; // If this is not null, then we can call specific properties

            // Cached values only hold for the same command buffer and the same pipeline binding;
            // any change forces the width and stipple commands to be recorded again.
            if (_lastCommandBufferHandle != commandBuffer.Handle || _lastPipelineHandle != renderingContext.CurrentPipeline.Handle || _lastPipelineChangesCount != renderingContext.PipelineChangesCount)
            {
                // Command buffer or bound pipeline has changed, so reset _lastLineWidth and _lastStipplePattern
                _lastLineWidth = -1;
                _lastStippleFactor = 0;
                _lastStipplePattern = 0;

                _lastCommandBufferHandle = commandBuffer.Handle;
                _lastPipelineHandle = renderingContext.CurrentPipeline.Handle;
                _lastPipelineChangesCount = renderingContext.PipelineChangesCount;
            }

            float lineWidth;

            // Check the LineWidth property on Effect first
            if (thickLineEffect != null && thickLineEffect.OverrideLineThickness != null)
            {
                lineWidth = thickLineEffect.OverrideLineThickness.Value;
            }
            else if (material is ILineMaterial lineMaterial)
            {
                lineWidth = lineMaterial.LineThickness;
            }
            else
            {
                lineWidth = 1;
            }

            // Make sure that lineWidth is not smaller than MinLineWidth
            lineWidth = Math.Max(lineWidth, MinLineWidth);

            // Apply Windows scaling to lineWidth (at least DpiScaleX must be applied because line thickness is applied in X axis and so we do not see the difference with DpiScaleY)
            lineWidth *= _scaleFactorForDefaultLineThickness * renderingContext.SupersamplingFactor;

            // Make sure that the LineWidth is not larger than MaxLineWidth
            lineWidth = Math.Min(lineWidth, MaxLineWidth);

            // Exact float comparison is enough here because the cached value is the same computed
            // float.
            if (lineWidth != _lastLineWidth)
            {
                // Call CmdSetLineWidth only when line width is changed
                vk.CmdSetLineWidth(commandBuffer, lineWidth);
                _lastLineWidth = lineWidth;
            }

            if (StippledLinesSupported)
            {
                GetLinePattern(material, thickLineEffect, out var stipplePattern, out var stippleFactor);

                if (CanUseCustomLinePattern(stipplePattern, stippleFactor))
                {
                    // The cast truncates. Example: factor 1.5 at width 6 gives 9, while factor 0.1
                    // at width 2 gives 0, which the clamp below raises to 1.
                    var stippleFactorInt = (int)(stippleFactor * lineWidth); // because we have 16 bit pattern, we need to multiply the scale by lineWidth

                    // stippleFactor must be in range [1 ... 256]
                    stippleFactorInt = Math.Max(1, Math.Min(256, stippleFactorInt));

                    // if the last callbacks set the same LineStipple setting, do not call CmdSetLineStipple
                    if (_lastStipplePattern != stipplePattern || _lastStippleFactor != stippleFactorInt)
                    {
                        VulkanInstance.Vk.CmdSetLineStipple(commandBuffer, (uint)stippleFactorInt, stipplePattern);
                        _lastStipplePattern = stipplePattern;
                        _lastStippleFactor = stippleFactorInt;
                    }
                }
            }
        }

        // draw line(s)
        if (renderingItem.IndexBuffer.IsNotNull())
        {
            vk.CmdDrawIndexed(commandBuffer,
                              renderingItem.IndexCount,
                              renderingItem.InstanceCount,
                              renderingItem.FirstIndex,
                              renderingItem.VertexOffset,
                              renderingItem.FirstInstance);
        }
        else
        {
            vk.CmdDraw(commandBuffer,
                       renderingItem.VertexCount,
                       renderingItem.InstanceCount,
                       (uint)renderingItem.VertexOffset,
                       renderingItem.FirstInstance);
        }
    }

    /// <summary>
    /// Creates the base technique object once and recreates only its pipeline when that pipeline is
    /// missing; AllowDerivatives lets every other technique's pipeline derive from it.
    /// </summary>
    [MemberNotNull(nameof(_standardTechnique))]
    private void CreateStandardEffectTechnique(RenderingContext renderingContext)
    {
        // Both the technique and its pipeline already exist, so there is nothing to do.
        if (_standardTechnique != null && _standardTechnique.Pipeline.IsNotNull())
            return;

        if (_standardTechnique == null)
        {
            _standardTechnique = CreateStandardTechnique(renderingContext.GpuDevice,
                                                         PrimitiveTopology.LineList,
                                                         hasNormalsAndTexture: false,
                                                         useCustomLinePattern: false,
                                                         $"{nameof(LineStyleRenderer)}:PositionVertexBufferDescription with no alpha" + _sampleCountString + "(because of default invalid technique)");

            // Slot 0 is the LineList, opaque, position-only, unstippled combination, which is
            // exactly what the base technique describes.
            _techniques[0] = _standardTechnique;
            _standardTechniqueMsaaLevel = renderingContext.MultisampleCount; // For lazy initialization, set _standardTechniqueMsaaLevel
        }

        _standardTechnique.CreatePipeline(renderingContext, PipelineCreateFlags.AllowDerivatives, _standardTechnique.Name);
    }

    /// <summary>
    /// Calls CreateStandardEffectTechnique first, so the parent pipeline exists before any
    /// derivative is created below.
    /// </summary>
    private EffectTechnique GetStandardEffectTechnique(bool requiresTransparencyPass, bool hasNormalsAndTexture, bool useCustomLinePattern, PrimitiveTopology primitiveTopology,
                                                       RenderingContext renderingContext, out int techniqueIndex)
    {
        CreateStandardEffectTechnique(renderingContext);

        techniqueIndex = GetTechniqueIndex(primitiveTopology, requiresTransparencyPass, hasNormalsAndTexture, useCustomLinePattern);

        var effectTechnique = _techniques[techniqueIndex];

        if (effectTechnique == null)
        {
            // Slot 0 can be empty only in a fresh array made by an MSAA switch; the base technique
            // is reused for it only if it was built for the same sample count, otherwise a new
            // technique is created.
            if (techniqueIndex == 0 && renderingContext.MultisampleCount == _standardTechniqueMsaaLevel)
            {
                effectTechnique = _standardTechnique;
            }
            else
            {
                // Example: a transparent stippled LineStrip gets "LineStrip_TransparentStippled_"
                // followed by the sample count string and "xMSAA".
                string techniqueName = primitiveTopology.ToString() + "_" +
                                       (requiresTransparencyPass ? "Transparent" : "") +
                                       (hasNormalsAndTexture ? "NormalTexture" : "") +
                                       (useCustomLinePattern ? "Stippled" : "") +
                                       "_" + _sampleCountString + "xMSAA";

                effectTechnique = CreateStandardTechnique(renderingContext.GpuDevice, primitiveTopology, hasNormalsAndTexture, useCustomLinePattern, techniqueName);

                // Transparent techniques get premultiplied-alpha blending and the scene's
                // transparent depth-stencil state; opaque ones keep the states set by
                // CreateStandardTechnique.
                if (requiresTransparencyPass)
                {
                    effectTechnique.ColorBlendAttachmentState = CommonStatesManager.PremultipliedAlphaBlendAttachmentState;
                    effectTechnique.DepthStencilState = _scene.DefaultTransparentDepthStencilState;
                }

                _techniques[techniqueIndex] = effectTechnique;
            }
        }

        // A pipeline is missing both for new techniques and for techniques whose pipeline no
        // longer exists; it is created as a derivative of the base pipeline.
        if (effectTechnique.Pipeline.IsNull())
            effectTechnique.CreateDerivativePipeline(renderingContext, PipelineCreateFlags.Derivative, _standardTechnique.Pipeline, effectTechnique.Name);

        return effectTechnique;
    }

    /// <summary>
    /// Builds only the technique description; its pipeline is created later by
    /// GetStandardEffectTechnique or CreateStandardEffectTechnique.
    /// </summary>
    private unsafe StandardEffectTechnique CreateStandardTechnique(VulkanDevice gpuDevice, PrimitiveTopology primitiveTopology, bool hasNormalsAndTexture, bool useCustomLinePattern, string name)
    {
        var effectTechnique = new StandardEffectTechnique(_scene, "LineStyleRenderer_" + name)
        {
            PipelineLayout = _operationalPipelineLayout,
            InputAssemblyState = CommonStatesManager.GetInputAssemblyStateCreateInfo(primitiveTopology),
            RasterizationState = CommonStatesManager.WireframeCullNone
        };

        // With a custom mode, a line-state struct is chained through PNext with stippling enabled
        // and a static all-ones pattern at factor 1; when the LineStipple dynamic state is added,
        // CmdSetLineStipple replaces those static values.
        if (HasCustomLineRasterization)
        {
            var lineStateCreateInfo = new PipelineRasterizationLineStateCreateInfoEXT()
            {
                SType = StructureType.PipelineRasterizationLineStateCreateInfoExt,
                LineRasterizationMode = LineRasterizationMode,
                LineStippleFactor = 1,
                LineStipplePattern = 0xFFFF,
                StippledLineEnable = true
            };

            // The struct is stored through the device memory tracker, so PNext does not point at
            // this method's local variable.
            effectTechnique.RasterizationState.PNext = (void*)gpuDevice.memoryTracker.AllocStructure(lineStateCreateInfo, "LineStyleRenderer.PipelineRasterizationLineStateCreateInfoEXT");
        }

        // The vertex layout decides both the shader pair and the vertex input state, so they
        // always match each other.
        if (hasNormalsAndTexture)
        {
            CreatePositionNormalTexturePipelineShaderStages(gpuDevice);
            effectTechnique.ShaderStages = _positionNormalTexturePipelineShaderStages;
            effectTechnique.VertexInputStatePtr = _positionNormalTextureVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr;
        }
        else
        {
            CreatePositionOnlyPipelineShaderStages(gpuDevice);
            effectTechnique.ShaderStages = _positionOnlyPipelineShaderStages;
            effectTechnique.VertexInputStatePtr = _positionVertexBufferDescription.PipelineVertexInputStateCreateInfoPtr;
        }

        // Same condition as the dynamic-state branch in PrepareCustomRendering;
        // useCustomLinePattern can only be true when StippledLinesSupported is true, because
        // CanUseCustomLinePattern requires it.
        if (HasCustomLineRasterization || WideLinesEnabled)
        {
            effectTechnique.AdditionalDynamicStates.Add(DynamicState.LineWidth);

            if (StippledLinesSupported || useCustomLinePattern)
                effectTechnique.AdditionalDynamicStates.Add(DynamicState.LineStipple);
        }

        return effectTechnique;
    }

    /// <summary>
    /// Index = topology slot + 3 * (transparent 1 + normals/texture 2 + stipple 4). Example: a
    /// transparent stippled LineStrip gives 1 + 3 * (1 + 4) = 16.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetTechniqueIndex(PrimitiveTopology primitiveTopology, bool requiresTransparencyPass, bool hasNormalsAndTexture, bool useCustomLinePattern)
    {
        int techniqueIndex;

        switch (primitiveTopology)
        {
            case PrimitiveTopology.LineList:
                techniqueIndex = 0;
                break;

            case PrimitiveTopology.LineStrip:
                techniqueIndex = 1;
                break;

            case PrimitiveTopology.TriangleList:
                techniqueIndex = 2;
                break;

            // Shares the LineStrip slot because PrepareRenderingItem draws adjacency strips as
            // LineStrip.
            case PrimitiveTopology.LineStripWithAdjacency:
                techniqueIndex = 1;
                break;

            // Unknown topologies use slot 0, but the technique built for them keeps the topology
            // it was given.
            default:
                techniqueIndex = 0;
                Log.Warn?.Write(_logChannelName, Id, $"Unsupported PrimitiveTopology: {primitiveTopology}. Using LineList instead.");
                break;
        }

        techniqueIndex += 3 * ((requiresTransparencyPass ? 1 : 0) + (hasNormalsAndTexture ? 2 : 0) + (useCustomLinePattern ? 4 : 0));

        return techniqueIndex;
    }

    /// <summary>
    /// All-zero and all-ones patterns, or a non-positive factor, count as no custom pattern, so
    /// those items use the unstippled technique slots.
    /// </summary>
    private bool CanUseCustomLinePattern(ushort stipplePattern, float stippleFactor)
    {
        return StippledLinesSupported && stippleFactor > 0 && stipplePattern != 0 && stipplePattern != 0xFFFF;
    }

    /// <summary>
    /// Writes the resolved line color into a newly initialized effect slot and gives the material
    /// that slot's indices.
    /// </summary>
    public void InitializeMaterial(Material material)
    {
        if (_effect == null)
            return;

        UpdateLineColor(material, isInitializeMaterial: true);
    }

    /// <summary>
    /// Rewrites the line color in the material's existing effect slot.
    /// </summary>
    public void UpdateMaterial(Material material)
    {
        if (_effect == null)
            return;

        UpdateLineColor(material, isInitializeMaterial: false);
    }

    /// <summary>
    /// Releases the material's effect slot and flags the scene so it reacts to the disposal.
    /// </summary>
    public void DisposeMaterial(Material material)
    {
        if (_effect == null)
            return;

        _effect.DisposeMaterial(material);
        _scene.NotifyChange(SceneDirtyFlags.MaterialDisposed);
    }

    /// <summary>
    /// Must run before this frame's PrepareCustomRendering calls so the width cache and DPI factor
    /// are current.
    /// </summary>
    public void PrepareForRendering(RenderingContext renderingContext)
    {
        _lastLineWidth = -1;
        _lastStipplePattern = 0;
        // -1 is outside the clamped stipple range of 1 to 256, so the first stipple comparison of
        // the frame always records CmdSetLineStipple.
        _lastStippleFactor = -1;
        _lastPipelineChangesCount = 0;

        // Example: DpiScaleX 1.25 and DpiScaleY 1.75 give a factor of 1.5.
        _scaleFactorForDefaultLineThickness = (renderingContext.SceneView.DpiScaleX + renderingContext.SceneView.DpiScaleY) * 0.5f;

        var renderingContextMsaaLevel = renderingContext.MultisampleCount;
        if (renderingContextMsaaLevel != _techniquesMsaaLevel)
        {
            // Before the base technique exists no pipelines have been built, so only the new level
            // is recorded.
            if (_standardTechnique != null)
            {
                // MSAA level has changed, save effect techniques per MSAA level
                if (_allEffectTechniquesPerMsaaLevel == null)
                {
                    // On the first switch the current array is saved under the old level, so its
                    // pipelines can be found again later.
                    _allEffectTechniquesPerMsaaLevel = new List<(SampleCountFlags SampleCount, StandardEffectTechnique[] Techniques)>();
                    _allEffectTechniquesPerMsaaLevel.Add((_techniquesMsaaLevel, _techniques));
                }

                StandardEffectTechnique[]? newTechniques = null;

                // Check if there are already techniques for the selected MSAA level created
                foreach (var (SampleCount, Techniques) in _allEffectTechniquesPerMsaaLevel)
                {
                    if (SampleCount != renderingContextMsaaLevel)
                        continue;

                    newTechniques = Techniques;

                    _techniques = newTechniques;
                    break;
                }

                if (newTechniques == null)
                {
                    // There is no such technique, so create a new array
                    // Existing techniques are still in _allEffectTechniquesPerMsaaLevel, so we do not need to create the same techniques

                    newTechniques = new StandardEffectTechnique[_techniques.Length];

                    _allEffectTechniquesPerMsaaLevel.Add((renderingContextMsaaLevel, newTechniques));

                    _techniques = newTechniques;
                }
            }

            _techniquesMsaaLevel = renderingContextMsaaLevel;
            _sampleCountString = renderingContextMsaaLevel.ToString();

            // Notifies the scene view that the sample count used by the effects has changed.
            renderingContext.SceneView.NotifyChange(SceneViewDirtyFlags.EffectSampleCountChanged);
        }
    }
    
    public void OnSceneChanged()
    {
    }

    /// <summary>
    /// On disposing, clears the default material's slot indices. While the device is alive, it also
    /// releases the shader specialization infos, drops the layout reference and disposes the
    /// techniques of every MSAA level.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        // -1 marks the default material as holding no effect slot, the same value
        // PrepareRenderingItem treats as uninitialized.
        if (disposing)
            _defaultMaterial.SetMaterialBlock(-1, -1);

        var gpuDevice = _scene.GpuDevice;

        if (gpuDevice != null && !gpuDevice.IsDisposed)
        {
            // Release ShaderSpecializationInfos
            if (_positionNormalTexturePipelineShaderStages != null)
            {
                for (var i = 0; i < _positionNormalTexturePipelineShaderStages.Length; i++)
                {
                    var specializationInfoPtr = (nint)_positionNormalTexturePipelineShaderStages[i].PSpecializationInfo;
                    if (specializationInfoPtr != nint.Zero && gpuDevice != null)
                        gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
                }

                _positionNormalTexturePipelineShaderStages = null;
            }

            // Release ShaderSpecializationInfos
            if (_positionOnlyPipelineShaderStages != null)
            {
                for (var i = 0; i < _positionOnlyPipelineShaderStages.Length; i++)
                {
                    var specializationInfoPtr = (nint)_positionOnlyPipelineShaderStages[i].PSpecializationInfo;
                    if (specializationInfoPtr != nint.Zero && gpuDevice != null)
                        gpuDevice.ReleaseShaderSpecializationInfo(specializationInfoPtr);
                }

                _positionOnlyPipelineShaderStages = null;
            }

            _operationalPipelineLayout = PipelineLayout.Null;

            if (disposing)
            {
                // Dispose all techniques for all MSAA levels
                if (_allEffectTechniquesPerMsaaLevel != null)
                {
                    for (var i = 0; i < _allEffectTechniquesPerMsaaLevel.Count; i++)
                    {
                        var techniques = _allEffectTechniquesPerMsaaLevel[i].Techniques;

                        for (var techniqueIndex = 0; techniqueIndex < techniques.Length; techniqueIndex++)
                        {
                            var technique = techniques[techniqueIndex];

                            // Nulling disposed entries and checking IsDisposed let the later pass
                            // over _techniques skip techniques already disposed here.
                            if (technique is { IsDisposed: false })
                            {
                                technique.Dispose();
                                techniques[techniqueIndex] = null!;
                            }
                        }
                    }

                    _allEffectTechniquesPerMsaaLevel = null;
                }

                // Covers the case with no MSAA switch, where _allEffectTechniquesPerMsaaLevel was
                // never created and only _techniques holds the techniques.
                if (_techniques != null)
                {
                    // Usually the _techniques array and StandardTechniques instances are the same as in _allEffectTechniquesPerMsaaLevel[0].Techniques
                    // so we dispose all techniques here again - to be sure that all techniques that were created are disposed
                    for (var i = 0; i < _techniques.Length; i++)
                    {
                        var technique = _techniques[i];

                        if (technique is { IsDisposed: false })
                        {
                            technique.Dispose();
                            _techniques[i] = null!;
                        }
                    }
                }
            }

            _standardTechnique = null;
        }

        // Cleared here too, so the base technique reference is dropped even when the device is
        // already gone.
        _standardTechnique = null;
    }

    /// <summary>
    /// Dispose all LineStyleRenderer resources.
    /// </summary>
    /// <param name="disposing">
    /// if true, the method has been called directly or indirectly by a user's code. Managed and unmanaged resources will be disposed.
    /// if false, the method has been called by the runtime from inside the finalizer and only unmanaged resources can be disposed.
    /// </param>
    public void DisposeWhen(bool disposing)
    {
        // Passes the disposing flag straight to CheckAndDispose.
        CheckAndDispose(disposing);
    }
}
