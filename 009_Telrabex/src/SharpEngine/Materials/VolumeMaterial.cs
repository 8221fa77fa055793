using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Materials;

/// <summary>
/// VolumeMaterial is used to specify that the mesh will not be rendered as a polygon mesh, but will be rendered as volume.<br />
/// Volume materials can use TransferFunctionTexture and can be use for volumetric clouds, explosions, fire, ...
/// </summary>
public class VolumeMaterial : Material, ITransparentMaterial
{
    private static readonly string LogSectionName = typeof(VolumeMaterial).FullName;

    internal byte[] parameterData = new byte[8];

    /// <summary>
    /// Gets or sets the threshold value for volume clipping. Values around 0.01 are suggested for smoke.
    /// </summary>
    public float ValueClipThreshold
    {
        get;
        set
        {
            if (value == field)
                return;

            field = value;

            // Both volume parameters are reported as complex changes, not buffer changes.
            NotifyMaterialComplexChange();
        }
    } = 0.01f;

    /// <summary>
    /// Gets or sets the gradient sensitivity value for volume lighting. Default value is 1
    /// </summary>
    public float GradientFactor
    {
        get;
        set
        {
            if (value == field)
                return;

            field = value;

            NotifyMaterialComplexChange();
        }
    } = 1;


    /// <inheritdoc />
    public bool HasTransparency => true;


    private GpuImage? _slicesTexture3D;
    /// <summary>
    /// Gets or sets a density texture that is mapped onto the material.
    /// </summary>
    public GpuImage? SlicesTexture3D
    {
        get => _slicesTexture3D;
        set
        {
            // Reassigning the same instance skips the checks and the subscription, so Disposing is
            // never subscribed twice.
            if (ReferenceEquals(_slicesTexture3D, value))
                return;
            
            // Passing false only detaches the old image and removes its handler; the image itself
            // is not disposed.
            DisposeSlicesTexture3D(false);

            _slicesTexture3D = value;

            if (value != null)
            {
                // Each failed check clears the field before throwing. After a failed assignment
                // the material has no texture, because the old one was already detached.
                if (value.IsDisposed)
                {
                    _slicesTexture3D = null;
                    throw new ObjectDisposedException($"Cannot assign a disposed GpuImage ({value}).");
                }

                // A depth of 1 only logs a warning; the 2D image is still accepted.
                if (value.Depth == 1)
                    Log.Warn?.Write(LogSectionName, Id, "Setting a 2D texture to SlicesTexture3D but expected is a 3D texture (GpuImage.Depth > 1)");

                // Check if GpuTexture is created by the same GpuDevice
                if (Scene != null && Scene.GpuDevice != null)
                {
                    if (!ReferenceEquals(Scene.GpuDevice, value.GpuDevice))
                    {
                        _slicesTexture3D = null;
                        throw new ArgumentException("Cannot use GpuImage because it was created by a different GpuDevice that is used by this Material.");
                    }

                    Scene.GpuDevice.CheckIsOnMainThread("SlicesTexture3D must not be assigned from the background thread.");
                }
                
                // Lets the material drop its reference when the image is disposed from elsewhere.
                // DisposeSlicesTexture3D(bool) removes the handler again.
                value.Disposing += DisposeSlicesTexture3D;
            }

            NotifyMaterialComplexChange();
        }
    }
        
    private GpuImage? _transferFunctionTexture;
    /// <summary>
    /// Gets or sets a transfer function texture that maps the density and opacity values in the SlicesTexture3D to actual colors
    /// </summary>
    public GpuImage? TransferFunctionTexture
    {
        get => _transferFunctionTexture;
        set
        {
            if (ReferenceEquals(_transferFunctionTexture, value))
                return;

            DisposeTransferFunctionTexture3D(false);

            _transferFunctionTexture = value;

            if (value != null)
            {
                if (value.IsDisposed)
                {
                    _transferFunctionTexture = null;
                    throw new ObjectDisposedException($"Cannot assign a disposed GpuImage ({value}).");
                }

                // Check if GpuTexture is created by the same GpuDevice
                if (Scene != null && Scene.GpuDevice != null)
                {
                    if (!ReferenceEquals(Scene.GpuDevice, value.GpuDevice))
                    {
                        _transferFunctionTexture = null;
                        throw new ArgumentException("Cannot use GpuImage because it was created by a different GpuDevice that is used by this Material.");
                    }

                    Scene.GpuDevice.CheckIsOnMainThread("TransferFunctionTexture must not be assigned from the background thread.");
                }
                
                // Both textures share one handler, which tells them apart by reference.
                // DisposeTransferFunctionTexture3D removes this same handler.
                value.Disposing += DisposeSlicesTexture3D;
            }

            NotifyMaterialComplexChange();
        }
    }

    /// <summary>
    /// Initializes a new instance of the VolumeMaterial class.
    /// </summary>
    /// <param name="name">Optional name (used for debugging).</param>
    public VolumeMaterial(string? name = null) 
        : base(name)
    {
    }


    /// <summary>
    /// Called from InitializeSceneResources when Scene (and GpuDevice) are set.
    /// Creates and initializes the resources that this class needs for rendering.
    /// </summary>
    /// <param name="scene">Parent scene</param>
    /// <param name="gpuDevice">GpuDevice to use to create GpuDevice resources</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        Effect = scene.EffectsManager.GetDefault<VolumeRenderingEffect>();
            
        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// With disposing true the image is also disposed; both property setters pass false.
    /// </summary>
    private void DisposeSlicesTexture3D(bool disposing)
    {
        if (_slicesTexture3D != null)
        {
            _slicesTexture3D.Disposing -= DisposeSlicesTexture3D;

            if (disposing && !_slicesTexture3D.IsDisposed && !_slicesTexture3D.IsDisposing)
                _slicesTexture3D.Dispose();

            _slicesTexture3D = null;
        }
    }

    private void DisposeTransferFunctionTexture3D(bool disposing)
    {
        if (_transferFunctionTexture != null)
        {
            _transferFunctionTexture.Disposing -= DisposeSlicesTexture3D;

            if (disposing && !_transferFunctionTexture.IsDisposed && !_transferFunctionTexture.IsDisposing)
                _transferFunctionTexture.Dispose();

            _transferFunctionTexture = null;
        }
    }

    /// <summary>
    /// Disposing handler for both textures. Calls with disposing false, and senders that are not a
    /// currently assigned image, are ignored.
    /// </summary>
    private void DisposeSlicesTexture3D(object? sender, bool disposing)
    {
        if (!disposing)
            return;

        var gpuImage = sender as GpuImage;
        if (gpuImage == null)
            return;

        if (ReferenceEquals(gpuImage, _slicesTexture3D) || ReferenceEquals(gpuImage, _transferFunctionTexture))
        {
            // No warning while the material itself is being disposed.
            if (!IsDisposing)
            {
                string disposingReason = disposing ? "" : "from finalizer ";
                DisposeDiagnostics.HandleWarning($"Disposing {disposingReason}GpuImage (id: {gpuImage.Id}; name: '{gpuImage.Name ?? "<null>"}') that is still assigned to {GetType().Name} (id: {Id}; name: '{Name ?? "<null>"}'). It is highly recommended to unassigned the GpuTexture from all used materials before it is disposed.",
                                                 EngineRuntimeOptions.DisposingAssignedMaterial, nameof(EngineRuntimeOptions.DisposingAssignedMaterial),
                                                 gpuImage.Id, null);
            }

            // Passing false only detaches, because the image is already running its own Dispose.
            if (ReferenceEquals(gpuImage, _slicesTexture3D))
                DisposeSlicesTexture3D(false);
            else
                DisposeTransferFunctionTexture3D(false);

            NotifyMaterialComplexChange();
        }
    }
}
