namespace TorviNia.Core.Templates;

public static partial class HolidayPendantTemplateDefinition
{
    /// <summary>A bridge number field key such as "br1.w" (slot and field both valid).</summary>
    public static bool IsBridgeNumber(string key) => BridgeFieldOf(key) is not null;
}
