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
	Option1 = 1, 
	Option2 = 2, 
	Option3 = 4, 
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
	Option1 = 1,
	Option2 = 2,
	Option3 = 4,
	Option4 = 8,
	Option5 = 16,
	Option6 = 32,
	Option7 = 64,
}

[System.Flags]
internal enum RenderOptions : int
{
	None = 0,
	Option1 = 1,
	Option2 = 2,
	Option3 = 4,
	/// <summary>
	/// Option4 is 16, not 8, so bit value 8 is unused; keep the existing numbers when adding
	/// members.
	/// </summary>
	Option4 = 16,
	Option5 = 32,
	Option6 = 64,
	Option7 = 128,
	Option8 = 256,
}

internal delegate void SplitFloatHandler(float value, out float firstPart, out float secondPart);
