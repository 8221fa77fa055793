/*
 * Records that carry stencil template data: a switch plan with draft parameter values, the state
 * of each field, reported issues, and outer-shape and plate dimensions.
 */
namespace TorviNia.Core.Templates;

public sealed record StencilSwitchPlan(string Key, string Title, IReadOnlyList<string> Lines, Dictionary<string, TemplateParameterValue> Draft, bool Ok)
{
	public static IReadOnlyList<string> Members => StencilTemplateDefinition.MembersOf(null);
}

public sealed record StencilFieldState(string Key, bool Active, string? Dependency, double Value, string? Raw, string? Error)
{
	/// <summary>
	/// True only for an inactive field that still holds an error. An active field never counts,
	/// whatever its Error.
	/// </summary>
	public bool DormantError => !Active && Error != null;
}

public sealed record StencilBasicIssue(string Code, string Level, string Message, string Field, string Tab, string Group)
{
	/// <summary>
	/// Derived from Code and Level by StencilTemplateDefinition on each read, not stored.
	/// </summary>
	public string NativeCode => StencilTemplateDefinition.NativeCode(Code, Level);
}

public sealed record StencilOuterSpec(string Source, string LibraryKey, StencilParamShape Shape, double W, double H, double CornerRadius, double L, double Rotation, CookieCutterDrawing Drawing, IReadOnlyList<string> DrawIds, CookieCutterSvgOutline Svg);

public sealed record StencilPlateSpec(double T, double Margin, double Web, double MinBridge);
