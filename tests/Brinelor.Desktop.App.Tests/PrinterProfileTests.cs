/*
 * Walks up from the test output directory until some ancestor holds stubs/SlicerRuntime, then
 * loads a slicer runtime catalog from there. It then checks that the catalog resolves the engine
 * of every printer profile the main view model builds.
 */
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Tests;

/// <summary>The built-in printers against the slicer runtimes part 003 runs.</summary>
public sealed class PrinterProfileTests
{
    [Fact]
    public void BuiltInPrinters_EngineResolvesToARuntimeOfTheStandInBundle()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs", "SlicerRuntime"))) repository = repository.Parent!;
        Assert.True(new SlicerRuntimeRegistry(Path.Combine(repository.FullName, "stubs", "SlicerRuntime")).TryLoad(out var catalog));

        Assert.All(MainWindowViewModel.CreatePrinterProfiles(), printer => Assert.NotNull(catalog!.Resolve(printer.Engine, null)));
    }
}
