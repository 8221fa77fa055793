/*
 * Checks that every command descriptor id is unique, that every plain operation kind has a
 * descriptor, and that each advanced geometry kind has exactly one.
 */
using TorviNia.Core.Operations;

namespace TorviNia.Core.Tests;

public class CadCommandRegistryTests
{
    [Fact]
    public void EveryKindHasOneDescriptor()
    {
        var all = CadCommandRegistry.All;
        Assert.Equal(all.Count, all.Select(item => item.Id).Distinct().Count());
        // AdvancedGeometry is skipped because its descriptors are keyed by AdvancedKind. Each
        // other kind needs a descriptor whose AdvancedKind is null.
        foreach (var kind in Enum.GetValues<CadOperationKind>().Where(kind => kind != CadOperationKind.AdvancedGeometry))
            Assert.Contains(all, item => item.Kind == kind && item.AdvancedKind is null);
        foreach (var kind in Enum.GetValues<CadAdvancedGeometryKind>())
            Assert.Equal($"Advanced.{kind}", Assert.Single(all, item => item.AdvancedKind == kind).Id);
    }
}
