/*
 * Immutable value record carrying identifiers, template parameter values, origin and result
 * version for generating a knob pull.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.KnobPull;

public sealed record KnobPullGenerationRequest(Guid InstanceId, IReadOnlyDictionary<string, TemplateParameterValue> Parameters, Guid ItemId, string Name,
	CadVector3 Origin, string SuiteName, int ResultVersion)
{
	/// <summary>
	/// Stays null unless set in an initializer, since the constructor omits it.
	/// </summary>
	public CadPartSetTemplateInstance? Previous { get; init; }
	public KnobPullModel? Model { get; init; }
}
