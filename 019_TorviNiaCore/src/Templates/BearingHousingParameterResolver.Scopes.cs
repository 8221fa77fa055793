using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class BearingHousingParameterResolver
{
    /// <summary>The evidence record element the Read* helpers take their properties from.</summary>
    private struct ia
    {
        public JsonElement e;
    }
}
