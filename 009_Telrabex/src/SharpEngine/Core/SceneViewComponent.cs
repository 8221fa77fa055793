using System;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// The <see cref="SceneViewComponent"/> is the base class for all components that are related to a SceneView.
/// </summary>
public abstract class SceneViewComponent : ComponentBase, ISceneViewComponent
{
    /// <summary>
    /// Gets the SceneView.
    /// </summary>
    public SceneView SceneView { get; }

    /// <summary>
    /// Gets whether the device resources for this object were initialized.
    /// </summary>
    public bool IsInitialized { get; private set; }


    /// <summary>
    /// DeviceResourcesInitialized event is raised after the device resources were initialized (in InitializeDeviceResources method).
    /// </summary>
    public event EventHandler? DeviceResourcesInitialized;


    /// <summary>
    /// <see cref="SceneViewComponent"/> constructor.
    /// </summary>        
    /// <param name="sceneView">a SceneView that is the parent of this component</param>
    /// <param name="name">name</param>
    protected SceneViewComponent(SceneView sceneView, string name) : base(name)
    {
        ArgumentNullException.ThrowIfNull(sceneView);
        SceneView = sceneView;
    }

    /// <summary>
    /// Creates device resources for this object.
    /// </summary>
    /// <exception cref="ArgumentNullException">Throws ArgumentNullException if <see cref="SceneView"/>.GpuDevice is null.</exception>
    /// <exception cref="InvalidOperationException">Throws InvalidOperationException if InitializeDeviceResources method is not called on the main thread.</exception>
    public void InitializeDeviceResources()
    {
        if (IsInitialized)
            return;

        var gpuDevice = SceneView.GpuDevice;
        if (gpuDevice == null)
            throw new ArgumentNullException(null, $"Cannot initialize {GetType().Name} because SceneView.GpuDevice is not set.");

        if (!gpuDevice.IsOnMainThread())
            throw new InvalidOperationException($"{nameof(InitializeDeviceResources)} must be called on the main render thread. If an object is created on a separate thread you need to manually dispatch it to the main render thread.");

        OnInitializeDeviceResources(gpuDevice);

        IsInitialized = true;

        if (EngineRuntimeOptions.IsMeshValidationActive && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterInitializeResources))
            SceneView.Scene.sceneContext.Validate($"{nameof(SceneViewComponent.InitializeDeviceResources)} for {nameof(SceneViewComponent)}");

        OnResourcesInitialized();
    }


    /// <summary>
    /// OnInitializeDeviceResources method is called from the InitializeDeviceResources method after it gets the valid GpuDevice from the SceneView.
    /// <para>
    /// This method should be overridden in a derived classes to initialize the device resources.
    /// </para>
    /// </summary>
    /// <param name="gpuDevice">GpuDevice</param>
    protected virtual void OnInitializeDeviceResources(VulkanDevice gpuDevice)
    {
    }


    /// <summary>
    /// Called after the device resources were initialized (in InitializeDeviceResources method).
    /// </summary>
    protected void OnResourcesInitialized()
    {
        DeviceResourcesInitialized?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// CheckIfInitialized checks if device resources were initialized so that we can do some operations that are valid after the device resources are initialized. If not, a InvalidOperationException is thrown.
    /// </summary> 
    protected void CheckIfInitialized()
    {
        if (!IsInitialized)
            throw new InvalidOperationException($"Device resources for {GetType().Name} were not initialized. You need to call InitializeDeviceResources to initialize the device resources.");
    }
}
