using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// Base class for scene components that require explicit initialization before scene resources are created.
/// </summary>
/// <remarks>
/// <para>See <see cref="SceneComponent"/> to see the differences between them.</para>
/// </remarks>
public abstract class InitializedSceneComponent : ComponentBase, IInitializedSceneComponent
{
    /// <inheritdoc cref="IInitializedSceneComponent.Scene"/>
    public Scene? Scene { get; private set; }
    public virtual bool IsInitialized => Scene != null;


    /// <summary>
    /// Event raised when the scene resources are initialized.
    /// </summary>
    public event EventHandler? SceneResourcesInitialized;


    /// <summary>
    /// Constructs a new InitializedSceneComponent.
    /// </summary>
    /// <param name="name">Optional name of the scene component.</param>
    protected InitializedSceneComponent(string? name) : base(name)
    {
    }


    /// <inheritdoc cref="IInitializedSceneComponent.InitializeSceneResources"/>
    public void InitializeSceneResources(Scene scene)
    {
        InitializeResources(scene, throwExceptionsOnError: true);
    }


    internal void InitializeResources(Scene scene, bool throwExceptionsOnError)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene), GetType().Name + "." + nameof(InitializeSceneResources) + " failed because scene is null");

        // Scene should have a GpuDevice set by a SceneView
        var gpuDevice = scene.GpuDevice;
        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(scene.GpuDevice), GetType().Name + "." + nameof(InitializeSceneResources) + " failed because GpuDevice property of the Scene is null. This is probably because the scene was not rendered in a SceneView, yet.");


        // To prevent double initializing the scene resources of this object, check if the scene is already set
        if (Scene != null)
        {
            if (Scene != scene)
                throw new InvalidOperationException(GetType().Name + "." + nameof(InitializeSceneResources) + " failed because the object was already initialized in a different scene");

            // Already initialized
            return;
        }

        if (!gpuDevice.IsOnMainThread())
            throw new InvalidOperationException("Creating scene resources can only be called on the main thread");


        Scene = scene;

        try
        {
            OnInitializeSceneResources(scene, gpuDevice);
        }
        catch (Exception ex)
        {
            if (throwExceptionsOnError)
                throw; // we will handle it inside the scene

            // In case throwExceptionsOnError = false then some internal code calls this method and we cannot throw the exception here.
            // In such case we will log the error and continue whithout throwing the exception.

            Log.Error?.Write(GetType().FullName, Id, $"{GetType().Name} (Id: {Id}, '{Name}') failed with the following exception: {ex.Message}", ex);
        }

        if (EngineRuntimeOptions.IsMeshValidationActive && EngineRuntimeOptions.ValidationTime.HasFlag(EngineRuntimeOptions.ValidationTimeTypes.AfterInitializeResources))
        {
            // The scene resources should be initialized by now, so we can validate them to check if they are initialized correctly.
            scene.sceneContext.Validate("After scene resources are initialized");
        }

        OnResourcesInitialized();
    }


    /// <summary>
    /// Performs initialization of the scene resources.
    /// </summary>
    /// <remarks>
    /// <paramref name="scene"/> and <paramref name="gpuDevice"/> are already validated
    /// (i.e., not null, correct Scene, GpuDevice on the main thread).
    /// </remarks>
    /// <param name="scene">Initialized scene instance.</param>
    /// <param name="gpuDevice">Initialized GPU device.</param>
    protected virtual void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
    }


    /// <summary>
    /// Raises the ResourcesInitialized event.
    /// </summary>
    protected void OnResourcesInitialized()
    {
        SceneResourcesInitialized?.Invoke(this, EventArgs.Empty);
    }


    [MemberNotNull(nameof(Scene))]
    protected void CheckIfInitialized()
    {
        if (Scene == null)
            throw new InvalidOperationException(GetType().Name + " is not initialized yet");
    }


    protected override ComponentBase CreateClone()
    {
        var newInstance = (InitializedSceneComponent)base.CreateClone();
        newInstance.Scene = null;   // clone is not initailized yet so we have to clear it

        return newInstance;
    }
}
