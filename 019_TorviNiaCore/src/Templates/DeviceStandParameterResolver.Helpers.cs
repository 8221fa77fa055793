namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    /// <summary>The placed parts of one tag with their X extent, left to right.</summary>
    private static List<(DeviceStandSegment, PartWork)> Bk(Work w, string tag) =>
        w.Parts.Where(p => p.Tag == tag).Select(p => (new DeviceStandSegment(p.W0, p.W1), p))
            .OrderBy(s => s.Item1.X0).ToList();

    /// <summary>Marks the listed fields active when <paramref name="on"/>; fields not in the definition are skipped.</summary>
    private static void MarkActive(Dictionary<string, TemplateResolvedField> fields, bool on, IEnumerable<string> keys)
    {
        if (!on) return;
        foreach (var key in keys)
            if (fields.TryGetValue(key, out var field)) fields[key] = field with { IsActive = true };
    }
}
