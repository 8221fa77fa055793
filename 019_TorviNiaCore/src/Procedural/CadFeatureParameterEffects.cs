/*
 * Declares an empty static class with no members.
 */
namespace TorviNia.Core.Procedural;

public static class CadFeatureParameterEffects
{
}
