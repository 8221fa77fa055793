/*
 * Defines internal enumerations and one delegate; the enums marked Flags hold only zero or powers
 * of two, so members combine with bitwise OR, as in RGBA = RGB | Alpha = 2 | 4 = 6. Level,
 * StatusCode, ModeKind and ToggleState are plain numbered choices that start at zero.
 */
#pragma warning disable

internal enum Level : int
{
	Lowest, 
	Low, 
	Medium,
	High, 
	Highest
}

internal enum StatusCode : int
{
	Default,
}

[System.Flags]
internal enum FileFlags : byte
{
	None = 0, 
	Palette = 1, 
	RGB = 2, 
	Alpha = 4, 
	RGBA = RGB | Alpha,
}

internal enum ModeKind : byte
{
	Default=0,
}

internal enum ToggleState : byte
{
	Disabled,
	Enabled,
}

[System.Flags]
internal enum ProcessingOptions : int
{
	None = 0,
	HasTransparentPixels = 1,
	IsPreMultipliedAlpha = 2,
	IsDedicatedAllocation = 4,
	IsDataWritePostponed = 8,
	IsSceneCached = 16,
	IsGpuDeviceCached = 32,
	ImageViewWasCopied = 64,
}

[System.Flags]
internal enum RenderOptions : int
{
	None = 0,
	LockedMesh = 1,
	SceneCached = 2,
	CustomVertexBuffer = 4,
	/// <summary>
	/// CustomIndexBuffer is 16, not 8, so bit value 8 is unused; keep the existing numbers when adding
	/// members.
	/// </summary>
	CustomIndexBuffer = 16,
	CreatingGpuBuffersAsync = 32,
	RegisteredVertexBufferDispose = 64,
	RegisteredIndexBufferDispose = 128,
	DynamicMesh = 256,
}

/// <summary>
/// An implementation receives one float and must assign both out parameters before it returns.
/// </summary>
internal delegate void SplitFloatHandler(float value, out float firstPart, out float secondPart);
