using System;
using System.Diagnostics.CodeAnalysis;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// PostProcessBase class ...
/// </summary>
public abstract class PostProcessBase : ComponentBase
{
    private SceneView? _sceneView;

    /// <summary>
    /// Called from internal engine method to render this post process.
    /// </summary>
    /// <param name="renderingContext">PostProcessRenderingContext that hold all details about the current frame Rendering.</param>
    public abstract void Render(PostProcessRenderingContext renderingContext);

    public SceneView? SceneView
	{
		get => _sceneView;
	    private set => _sceneView = value;
	}

    public bool IsInitialized => this.SceneView != null;

    /// <inheritdoc />
    protected PostProcessBase(string name = "PostProcess")
        : base(name)
    {
    }

    /// <summary>
    /// Creates and initializes all Vulkan resources that are needed for rendering this post process.
    /// </summary>
    /// <param name="parentSceneView">Parent SceneView object.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public void InitializeResources(SceneView parentSceneView)
    {
        ArgumentNullException.ThrowIfNull(parentSceneView, nameof(parentSceneView));

        VulkanDevice? gpuDevice = parentSceneView.GpuDevice;

        if (gpuDevice == null)
            throw new ArgumentNullException(nameof(parentSceneView), GetType().Name + " cannot be used when parent SceneView GpuDevice is not set");

        if (this.SceneView != null)
        {
            if (this.SceneView != parentSceneView)
                throw new InvalidOperationException(GetType().Name + " cannot be added to multiple SceneView objects");

            return;
        }

        if (!gpuDevice.IsOnMainThread())
            throw new InvalidOperationException("InitializeResources method must be called on GpuDevice dispatcher thread");

        this.SceneView = parentSceneView;

        OnInitializeResources(parentSceneView, gpuDevice);
    }


    /// <summary>
    /// This method is overriden in derived class to initialize Vulkan resources.
    /// </summary>
    /// <param name="sceneView">Parent SceneView object.</param>
    /// <param name="gpuDevice">VulkanDevice object.</param>
    protected virtual void OnInitializeResources(SceneView sceneView, VulkanDevice gpuDevice)
    {
        // override in derived class
    }

    /// <summary>
    /// Checks if the PostProcess has been added to SceneView and if not, an InvalidOperationException is thrown
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    [MemberNotNull(nameof(SceneView))]
    protected void CheckIfInitialized()
    {
        if (this.SceneView == null)
            throw new InvalidOperationException(GetType().Name + " is not initialized. Please add it to SceneView and initialize it before using it.");
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return GetType().Name;
    }

    public void Dispose()
    {
        base.CheckAndDispose(disposing: true);
    }
}
