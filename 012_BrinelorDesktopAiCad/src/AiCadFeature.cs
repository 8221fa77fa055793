/*
 * Exposes a constant feature flag whose value is always true.
 */
namespace Brinelor.Desktop.AiCad;

public static class AiCadFeature
{
    public static bool IsEnabled => true;
}
