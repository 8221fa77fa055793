using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    private static double Min(string key) => Descriptors[key].Minimum!.Value;

    private static double Max(string key) => Descriptors[key].Maximum!.Value;

    private static string FixPhrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, FixPhrases[key], args);

    /// <summary>Label of another slot named by id; an unknown id stays as given.</summary>
    private static string OtherLabel(ToothbrushRackModel model, string? id) =>
        id is not null && model.Slots.TryGetValue(id, out var slot) ? slot.Label : id ?? "";

    /// <summary>The widest hole a slot cuts: the chamfered top hole or the ring opening.</summary>
    private static double MaxDiameter(ToothbrushRackSlot slot) => Math.Max(slot.Dtop, slot.Dt);

    private static bool Overlaps(IReadOnlyList<TorviNia.Core.Models.CadVector2> a, IReadOnlyList<TorviNia.Core.Models.CadVector2> b) =>
        ToothbrushRackPolygons.Gap(a, b) < 0;
}
