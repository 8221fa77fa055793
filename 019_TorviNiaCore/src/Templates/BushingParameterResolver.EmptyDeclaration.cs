namespace TorviNia.Core.Templates;

public static partial class BushingParameterResolver
{
}
