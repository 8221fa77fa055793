/*
 * Checks that CadPrinterContext.RequireRegion accepts a one-box document at X 0 for a 100×100×100
 * printer and throws InvalidOperationException at X 60.
 */
using Brinelor.Desktop.AiCad;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad.Tests;

public class CadPrinterContextTests
{
    private static readonly CadDesignPrinter Printer = new("p1", "Cube", "host-current", 100, 100, 100);

    [Theory]
    [InlineData(0, true)]
    [InlineData(60, false)]
    public void A_candidate_must_stay_inside_the_printers_allowed_region(double x, bool fits)
    {
        var box = CadObject.Create(CadShapeKind.Box, "box");
        // Only the position's X is replaced; the nested with-copies keep every other transform
        // value the box was created with.
        box = box with { Transform = box.Transform with { Position = box.Transform.Position with { X = x } } };
        var document = CadDocument.Empty.Add(box);

        // Record.Exception captures a throw instead of failing, so one theory body checks both the
        // passing and the refused case.
        var error = Record.Exception(() => CadPrinterContext.RequireRegion(document, Printer));

        Assert.Equal(fits, error is null);
        if (!fits) Assert.IsType<InvalidOperationException>(error);
    }
}
