using System.Numerics;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Represents the method that will handle the ViewSizeChanged event.
/// </summary>
public delegate void ViewSizeChangedEventHandler(object sender, ViewSizeChangedEventArgs e);

/// <summary>
/// Event args with the pointer position and the pressed pointer buttons. The instance can be reused by calling Init.
/// </summary>
public class PointerStateEventArgs : EventArgs
{
    public Vector2 PointerPosition { get; private set; }
    public PointerButtons PressedButtons { get; private set; }

    public PointerStateEventArgs(Vector2 pointerPosition, PointerButtons pressedButtons)
    {
        RefreshPointerData(pointerPosition, pressedButtons);
    }

    internal void Init(Vector2 pointerPosition, PointerButtons pressedButtons) => RefreshPointerData(pointerPosition, pressedButtons);

    protected void RefreshPointerData(Vector2 pointerPosition, PointerButtons pressedButtons)
    {
        PointerPosition = pointerPosition;
        PressedButtons = pressedButtons;
    }
}

/// <summary>
/// Pointer event args with the mouse wheel delta.
/// </summary>
public class PointerWheelStateEventArgs : PointerStateEventArgs
{
    public float WheelDelta { get; private set; }
    public bool IsHorizontalWheel { get; private set; }

    public PointerWheelStateEventArgs(Vector2 pointerPosition, PointerButtons pressedButtons, float wheelDelta, bool isHorizontalWheel)
        : base(pointerPosition, pressedButtons)
    {
        WheelDelta = wheelDelta;
        IsHorizontalWheel = isHorizontalWheel;
    }

    internal void Init(Vector2 pointerPosition, PointerButtons pressedButtons, float wheelDelta, bool isHorizontalWheel)
    {
        RefreshPointerData(pointerPosition, pressedButtons);
        WheelDelta = wheelDelta;
        IsHorizontalWheel = isHorizontalWheel;
    }
}

/// <summary>
/// Event args of a mouse wheel change over a hit object of an InputEventsSource.
/// </summary>
public class PointerWheelHitEventArgs : EventSourceHitEventArgs
{
    public float WheelDelta { get; private set; }
    public bool IsHorizontalWheel { get; private set; }

    public PointerWheelHitEventArgs(InputEventsSource eventSource, RayHitTestResult rayHitResult, Vector2 pointerPosition, PointerButtons pressedButtons, float wheelDelta, bool isHorizontalWheel)
        : base(eventSource, rayHitResult, pointerPosition, pressedButtons)
    {
        WheelDelta = wheelDelta;
        IsHorizontalWheel = isHorizontalWheel;
    }

    internal void Init(InputEventsSource eventSource, RayHitTestResult rayHitResult, Vector2 pointerPosition, PointerButtons pressedButtons, float wheelDelta, bool isHorizontalWheel)
    {
        UpdateHitResult(eventSource, rayHitResult, pointerPosition, pressedButtons);
        WheelDelta = wheelDelta;
        IsHorizontalWheel = isHorizontalWheel;
    }
}

/// <summary>
/// Event args of the ModelMover: the move vector; set PreventMove to stop the move.
/// </summary>
public class ModelMovedEventArgs : EventArgs
{
    public Vector3 MoveVector;
    public bool PreventMove;

    public ModelMovedEventArgs(Vector3 moveVector)
    {
        MoveVector = moveVector;
    }
}

/// <summary>
/// Event args of the ModelScalar: the scale vector.
/// </summary>
public class ModelScaledEventArgs : EventArgs
{
    public Vector3 ScaleVector { get; private set; }

    public ModelScaledEventArgs(Vector3 scaleVector)
    {
        ScaleVector = scaleVector;
    }

    internal void SetScaleVector(Vector3 scaleVector) => ScaleVector = scaleVector;
}

/// <summary>
/// Event args of the ModelRotator: the rotation angles (in degrees) around the X, Y and Z axes.
/// </summary>
public class ModelRotatedEventArgs : EventArgs
{
    public float RotationX { get; private set; }
    public float RotationY { get; private set; }
    public float RotationZ { get; private set; }

    public ModelRotatedEventArgs(float rotationX, float rotationY, float rotationZ)
    {
        SetRotation(rotationX, rotationY, rotationZ);
    }

    internal void SetRotation(float rotationX, float rotationY, float rotationZ)
    {
        RotationX = rotationX;
        RotationY = rotationY;
        RotationZ = rotationZ;
    }
}

/// <summary>
/// Event args of the OutOfMemory event of the VulkanDevice; set IsMemoryFreed when the handler freed some memory so the allocation is tried again.
/// </summary>
public class OutOfMemoryEventArgs : EventArgs
{
    public uint MemoryTypeIndex { get; }
    public ulong RequestedMemorySize { get; }
    public MemoryPropertyFlags MemoryProperties { get; }
    public bool IsImage { get; }
    public bool IsDedicatedAllocation { get; }
    public uint MemoryTypeBits { get; }
    public string? Name { get; }

    /// <summary>Set to true when the event handler freed some memory.</summary>
    public bool IsMemoryFreed { get; set; }

    public OutOfMemoryEventArgs(uint memoryTypeIndex, ulong requestedMemorySize, MemoryPropertyFlags memoryProperties, bool isImage, bool isDedicatedAllocation, uint memoryTypeBits, string? name)
    {
        MemoryTypeIndex = memoryTypeIndex;
        RequestedMemorySize = requestedMemorySize;
        MemoryProperties = memoryProperties;
        IsImage = isImage;
        IsDedicatedAllocation = isDedicatedAllocation;
        MemoryTypeBits = memoryTypeBits;
        Name = name;
    }
}

/// <summary>
/// Event args that are sent after a rendering layer sorted its items.
/// </summary>
public class RenderingLayerSortingCompletedEventArgs : EventArgs
{
    public List<RenderingItem> RenderingItems { get; internal set; }
    public int[] SortedIndexes { get; internal set; }

    public RenderingLayerSortingCompletedEventArgs(List<RenderingItem> renderingItems, int[] sortedIndexes)
    {
        RenderingItems = renderingItems;
        SortedIndexes = sortedIndexes;
    }
}

/// <summary>
/// Event args with the current RenderingContext.
/// </summary>
public class RenderingEventArgs : EventArgs
{
    public RenderingContext RenderingContext { get; }

    public RenderingEventArgs(RenderingContext renderingContext)
    {
        RenderingContext = renderingContext;
    }
}
