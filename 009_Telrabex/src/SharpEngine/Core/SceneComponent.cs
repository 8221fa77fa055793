using System;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// The <see cref="SceneComponent"/> is the base class for all components that are related to a Scene.
/// </summary>
public abstract class SceneComponent : ComponentBase, ISceneComponent
{
    /// <summary>
    /// Gets the scene.
    /// </summary>
    public Scene Scene { get; }

    /// <summary>
    /// Gets whether the device resources for this object were initialized.
    /// </summary>
    public bool IsInitialized { get; private set; }


    /// <summary>
    /// DeviceResourcesInitialized event is raised after the device resources were initialized (in InitializeDeviceResources method).
    /// </summary>
    public event EventHandler? DeviceResourcesInitialized;


    /// <summary>
    /// <see cref="SceneComponent"/> constructor.
    /// </summary>  
    /// <param name="scene">scene</param>
    /// <param name="name">name</param>
    protected SceneComponent(Scene scene, string name) : base(name)
    {
        ArgumentNullException.ThrowIfNull(scene);

        Scene = scene;
    }


    /// <summary>
    /// Creates device resources for this object.
    /// </summary>
    /// <exception cref="ArgumentNullException">Throws ArgumentNullException if <see cref="Scene"/>.GpuDevice is null.</exception>
    /// <exception cref="InvalidOperationException">Throws InvalidOperationException if InitializeDeviceResources method is not called on the main thread.</exception>
    public void InitializeDeviceResources()
    {
        if (IsInitialized)
            return;

        var gpuDevice = Scene.GpuDevice;
        if (gpuDevice == null)
            throw new ArgumentNullException(null, $"Cannot initialize {GetType().Name} because Scene.GpuDevice is not set.");

        if (!gpuDevice.IsOnMainThread())
            throw new InvalidOperationException($"{nameof(InitializeDeviceResources)} must be called on the main render thread. If an object is created on a separate thread you need to manually dispatch it to the main render thread.");

        OnInitializeDeviceResources(gpuDevice);

        IsInitialized = true;

        if (EngineRuntimeOptions.IsMeshValidationActive && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterInitializeResources))
            Scene.sceneContext.Validate($"{nameof(SceneComponent.InitializeDeviceResources)} for {nameof(SceneComponent)}");

        OnResourcesInitialized();
    }


    /// <summary>
    /// OnInitializeDeviceResources method is called from the InitializeDeviceResources method after it gets the valid GpuDevice from the Scene.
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
