using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Represents the method that will handle <see cref="SceneView.GpuDeviceCreated"/> event.
/// </summary>
public delegate void GpuDeviceCreatedEventHandler(object sender, GpuDeviceCreatedEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="SceneView.GpuDeviceCreationFailed"/> event.
/// </summary>
public delegate void DeviceCreateFailedEventHandler(object sender, DeviceCreateFailedEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="SceneView.GpuDeviceLost"/> event.
/// </summary>
public delegate void DeviceLostEventHandler(object sender, DeviceLostEventArgs e);


/// <summary>
/// Represents the method that will handle <see cref="SceneView.RenderingLayerSortingCompleted"/> event.
/// </summary>
public delegate void RenderingLayerSortingCompletedEventHandler(object sender, RenderingLayerSortingCompletedEventArgs e);

/// <summary>
/// Represents the method that will handle rendering events.
/// </summary>
public delegate void RenderingEventHandler(object sender, RenderingEventArgs e);


/// <summary>
/// Represents the method that will handle <see cref="SceneView.OutOfMemory"/> event.
/// </summary>
public delegate void OutOfMemoryEventHandler(object sender, OutOfMemoryEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="CanvasEffectsManager.EffectRegistered"/> event.
/// </summary>
public delegate void EffectRegisteredEventHandler(object sender, EffectRegisteredEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="PointerStateManager"/> events.
/// </summary>
public delegate void PointerStateEventHandler(object sender, PointerStateEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="PointerStateManager.WheelChanged"/> events.
/// </summary>
public delegate void PointerWheelStateEventHandler(object sender, PointerWheelStateEventArgs e);


/// <summary>
/// Represents the method that will handle <see cref="PointerStateManager"/> HitTest events.
/// </summary>
public delegate void EventSourceEventHandler(object? sender, EventSourceEventArgs e);


/// <summary>
/// Represents the method that will handle <see cref="EventSource3D.Click"/> event.
/// </summary>
public delegate void EventSourceHitEventHandler(object? sender, EventSourceHitEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="EventSource3D.MouseDown"/>, <see cref="EventSource3D.MouseUp"/>, <see cref="EventSource3D.MouseMove"/> and <see cref="EventSource3D.TouchMove"/> events.
/// </summary>
public delegate void EventSourceDragHitEventHandler(object? sender, EventSourceDragEventArgs e);

/// <summary>
/// Represents the method that will handle <see cref="EventSource3D.Wheel"/> event.
/// </summary>
public delegate void PointerWheelHitEventHandler(object? sender, PointerWheelHitEventArgs e);


/// <summary>
/// Represents the method that will handle <see cref="CoordinateAxes.CoordinateAxesChanged"/> events.
/// </summary>
public delegate void CoordinateAxesEventHandler(object sender, CoordinateAxesEventArgs e);
