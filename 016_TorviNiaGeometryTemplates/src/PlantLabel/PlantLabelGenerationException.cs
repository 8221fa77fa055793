/*
 * An InvalidOperationException that also carries a field name and a code string beside its
 * message.
 */
namespace TorviNia.Geometry.Templates.PlantLabel;

public sealed class PlantLabelGenerationException : InvalidOperationException
{
    public PlantLabelGenerationException(string field, string code, string message) : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }

    public string Code { get; }
}
