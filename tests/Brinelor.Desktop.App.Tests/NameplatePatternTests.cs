using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The built-in stencil patterns the templates choose from.</summary>
public sealed class NameplatePatternTests
{
    [Fact]
    public void EveryCatalogPattern_LoadsAndValidatesFromItsEmbeddedResource()
    {
        foreach (var id in TemplatePatternCatalog.Ids)
            Assert.Equal(id, NameplatePatternLibrary.Load(id).AssetId);
    }
}
