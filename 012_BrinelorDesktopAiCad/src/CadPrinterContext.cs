/*
 * Checks that the objects of a CAD document fit inside a printer's allowed region before printing.
 * RequireRegion tests each object's transformed bounding box by its minimum and maximum corners,
 * and throws at the first object that falls outside. RequireDraftOrRegion decides which objects
 * get that test. Objects bound by a native CadQuery source are exempt, and so are objects bound by
 * the matching cloud operations source under the draft-first policy. The remaining objects are
 * checked one at a time, each wrapped in a single-object document.
 */
using TorviNia.Core.Models;
using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.AiCad;

internal static class CadPrinterContext
{
    public static void RequireRegion(CadDocument document, CadDesignPrinter printer)
    {
        printer.Validate();
        foreach (var item in document.Objects)
        {
            item.Transform.Validate();
            // An object passes only when both its minimum corner and its maximum corner lie inside
            // the printer region.
            if (!CadPrinterRegion.Contains(
                    printer,
                    item.Transform.MinimumX,
                    item.Transform.MinimumY,
                    item.Transform.MinimumZ) ||
                !CadPrinterRegion.Contains(
                    printer,
                    item.Transform.MaximumX,
                    item.Transform.MaximumY,
                    item.Transform.MaximumZ))
            {
                // The check throws rather than adjusting anything; the message tells the user that
                // the model was not scaled or moved automatically.
                throw new InvalidOperationException(
                    "候选整体包围盒超出当前打印机允许区域，请调整设计或位置后重新检查；模型未自动缩放或移位。");
            }
        }
    }

    public static void RequireDraftOrRegion(CadDocument document, CadDesignPrinter printer)
    {
        printer.Validate();
        var nativeSource = document.CadQuery;
        if (nativeSource?.IsNative == true)
        {
            nativeSource.Validate(document);
            // These are the ids of objects owned by native bindings; these objects skip the region
            // test below.
            var nativeObjects = nativeSource.NativeBindings.Select(binding => binding.ObjectId).ToHashSet();
            foreach (var item in document.Objects)
            {
                if (!nativeObjects.Contains(item.Id))
                    RequireRegion(CadDocument.Empty.Add(item), printer);
            }
            return;
        }

        // This branch is taken only when both the policy string and the cloud service id match
        // exactly.
        if (printer.SafetyPolicy == "draft-first-v4.1" &&
            document.OperationsSource is { CloudServiceId: "ai-cad-server-cn" } source)
        {
            source.Validate(document);
            if (CadDraftPolicy.IsDraft(source.Graph))
                CadDraftPolicy.ValidateMetadata(source.Graph);
            // As in the native branch, objects bound by this source are exempt from the region
            // test.
            var nativeObjects = source.Bindings.Select(binding => binding.ObjectId).ToHashSet();
            foreach (var item in document.Objects)
            {
                item.Transform.Validate();
                if (!nativeObjects.Contains(item.Id))
                    RequireRegion(CadDocument.Empty.Add(item), printer);
            }
            return;
        }

        RequireRegion(document, printer);
    }
}
