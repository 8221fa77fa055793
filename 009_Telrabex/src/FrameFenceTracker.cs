/*
 * Holds a frame's Vulkan fence and an optional list of per-view fences, and releases the resources
 * tracked by the base class once every one of those fences reports signaled. Init binds a pooled
 * or new tracker to a view, index and fence. AreFencesSignaled polls the fences and caches a
 * positive result, and CompleteIfSignaled uses it to call ReleaseAll. Clear resets the view state
 * before the base clear, and GetContextName builds a text description from the view and the view
 * fences.
 */
using System.Collections.Generic;
using Telrabex.SharpEngine;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

/// <summary>
/// Tracks the fences of a rendered frame and releases the tracked resources after all fences are signaled.
/// </summary>
internal class FrameFenceTracker : VulkanResourceTracker
{
	private static readonly string ClassName = typeof(FrameFenceTracker).FullName;

	private SceneView? _view;
	private int _viewIndex;
	private Fence _fence;

	public List<(SceneView View, Fence Fence)>? ViewFences;
	/// <summary>
	/// Once true, AreFencesSignaled returns at once without querying Vulkan. Init and Clear reset
	/// it to false.
	/// </summary>
	public bool AllFencesSignaled;

	private bool _isPending;

	public SceneView? View
	{
		get { return _view; }
		private set { _view = value; }
	}

	public int ViewIndex
	{
		get { return _viewIndex; }
		private set { _viewIndex = value; }
	}

	public Fence Fence
	{
		get { return _fence; }
		private set { _fence = value; }
	}

	public bool IsPending
	{
		get { return _isPending; }
		set { _isPending = value; }
	}

	private FrameFenceTracker(VulkanDevice vulkanDevice)
		: base(vulkanDevice, null)
	{
	}

	public static FrameFenceTracker Create(VulkanDevice vulkanDevice)
	{
		return new FrameFenceTracker(vulkanDevice);
	}

	/// <summary>
	/// Prepares a (new or pooled) tracker for a frame of the given view.
	/// </summary>
	internal void Init(SceneView? sceneView, int viewIndex, Fence fence)
	{
		View = sceneView;
		ViewIndex = viewIndex;
		Fence = fence;
		AllFencesSignaled = false;
		IsPending = false;
	}

	internal void SetFence(Fence fence)
	{
		Fence = fence;
	}

	/// <summary>
	/// Returns true when the frame fence and all fences in <see cref="ViewFences"/> are signaled.
	/// </summary>
	public bool AreFencesSignaled()
	{
		if (AllFencesSignaled)
			return true;

		Result fenceStatus;
		// A null frame fence counts as signaled, so only ViewFences decide the result.
		if (Fence.IsNull())
			fenceStatus = Result.Success;
		else
			fenceStatus = Device.Vk.GetFenceStatus(Device.Device, Fence);

		// If the frame fence is not yet signaled, AllFencesSignaled keeps its false value and the
		// view fences are not queried.
		if (fenceStatus == Result.Success)
		{
			bool allSignaled = true;

			if (ViewFences != null)
			{
				for (int i = 0; i < ViewFences.Count; i++)
				{
					if (Device.Vk.GetFenceStatus(Device.Device, ViewFences[i].Fence) != Result.Success)
					{
						allSignaled = false;
						// The remaining view fences are not queried after the first unsignaled
						// one.
						break;
					}
				}
			}

			AllFencesSignaled = allSignaled;
		}

		return AllFencesSignaled;
	}

	public void CompleteIfSignaled()
	{
		// Checking ResourceCount first skips all fence queries when there is nothing to release.
		if (ResourceCount > 0 && AreFencesSignaled())
			ReleaseAll();
	}

	public override void Clear()
	{
		View = null;
		ViewIndex = -1;

		// The list is emptied rather than set to null, so the same instance can be reused.
		if (ViewFences != null)
			ViewFences.Clear();

		AllFencesSignaled = false;

		base.Clear();
	}

	protected internal override string GetContextName()
	{
		if (View == null)
			return ResourceStringDecryptor.Decrypt("", 60538);

		string description;
		if (!string.IsNullOrEmpty(View.Name))
			description = View.Name + ResourceStringDecryptor.Decrypt("", 63619);
		else
			description = "";

		description = description + ResourceStringDecryptor.Decrypt("", 63559) + ViewIndex.ToString();

		if (ViewFences != null)
		{
			description += ResourceStringDecryptor.Decrypt("", 60268);

			foreach (var viewFence in ViewFences)
			{
				if (!string.IsNullOrEmpty(viewFence.View.Name))
					description += viewFence.View.Name + ResourceStringDecryptor.Decrypt("", 59437);
				else
					description += ResourceStringDecryptor.Decrypt("", 57377);
			}
		}

		return description;
	}
}
