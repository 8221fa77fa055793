/*
 * Converts an exception into a DesktopDisplayMessage naming a text key and arguments rather than
 * showing the exception's own message. Template-output failures are the exception: their message
 * is passed through as raw text. Checks run in a fixed order: resource-failure unwrapping, a mesh
 * report attached to Data, special exception types, a procedural capacity failure, then a type
 * switch whose first matching arm wins. Format renders the result with a given localization
 * service.
 */
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Procedural;
using TorviNia.Core.Exporting;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.Services;

/// <summary>Formats exceptions as typed user-visible messages.</summary>
internal static class DesktopErrorPresentation
{
    /// <summary>Creates a typed localized error without exposing the original internal message.</summary>
    internal static DesktopDisplayMessage CreateMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // When FindResourceFailure returns an exception, that one is classified instead of the one
        // passed in. A null result keeps the original exception.
        exception = ResourceFailurePolicy.FindResourceFailure(exception) ?? exception;
        // A topology report stored in Data under the report type's name takes precedence over the
        // exception type. A watertight report, or no entry at all, falls through to the checks
        // below.
        if (exception.Data[nameof(StlMeshTopologyReport)] is
            StlMeshTopologyReport { IsWatertight: false } report)
        {
            return DesktopDisplayMessage.Resource(
                "Cad.Error.MeshNotWatertight",
                report.BoundaryEdgeCount,
                report.NonManifoldEdgeCount,
                report.InconsistentWindingEdgeCount);
        }

        // Out-of-memory and resource-budget failures are not traced. Every other exception that
        // reaches this point is written to the trace, including those handled by the special cases
        // below.
        if (exception is not OutOfMemoryException and not ResourceBudgetException)
            Trace.TraceError("{0}", exception);
        if (exception is CadOrdinaryGeometryBlockedException)
            return DesktopDisplayMessage.Resource("Cad.Shape.ExactProjectBlocked");
        if (exception is TemplateOutputBlockedException output)
            return DesktopDisplayMessage.Raw(output.Message);
        if (exception is TemplateHostFailureException host)
            return host.Presentation;

        if (CadProceduralCapacityFailure.From(exception) is { } capacity)
        {
            return DesktopDisplayMessage.Resource(
                "TemplateShared.B-PROC-CAPACITY",
                capacity.LimitMebibytes);
        }

        // Arms are tried top to bottom, so derived types must come before their bases. For
        // example, FileNotFoundException precedes IOException, and an IOException whose low
        // HResult word is 39 or 112 precedes the general IOException arm. MemoryBudgetExceeded
        // takes its key suffix from MemoryAttribution, and unlisted reasons map to WorkerExited.
        var key = exception switch
        {
            CadHoleSemanticsCompatibilityException => "Design.Compatibility.HoleSemantics",
            DesignPendingPreviewException => "Design.Open.PendingPreview",
            ResourceBudgetException resource => "Resource." + resource.Reason switch
            {
                ResourceFailureReason.MemoryBudgetExceeded =>
                    ResourceFailurePolicy.MemoryAttribution(resource),
                ResourceFailureReason.ProbeUnavailable => "ProbeUnavailable",
                ResourceFailureReason.BelowMinimumMemory => "BelowMinimumMemory",
                ResourceFailureReason.DiskBudgetUnavailable => "DiskUnavailable",
                _ => "WorkerExited"
            },
            OutOfMemoryException => "Resource.AllocationFailed",
            CadProjectBudgetExceededException => "Resource.MemoryExceeded",
            OperationCanceledException => "Error.Detail.Cancelled",
            UnauthorizedAccessException => "Error.Detail.Permission",
            FileNotFoundException or DirectoryNotFoundException => "Error.Detail.NotFound",
            PathTooLongException => "Error.Detail.PathTooLong",
            InvalidDataException or JsonException or XmlException => "Error.Detail.InvalidData",
            ArgumentException => "Error.Detail.InvalidInput",
            NotSupportedException => "Error.Detail.NotSupported",
            TimeoutException => "Error.Detail.Timeout",
            HttpRequestException or SocketException => "Error.Detail.Network",
            IOException when (exception.HResult & 0xFFFF) is 39 or 112 => "Error.Detail.DiskFull",
            IOException => "Error.Detail.Io",
            InvalidOperationException => "Error.Detail.InvalidState",
            _ => "Error.Detail.Unknown"
        };
        // Two keys get extra arguments. BelowMinimumMemory receives the fixed value 8.
        // MemoryExceeded is wrapped in MemoryFailureDetail, with itself and the advice text as
        // nested messages that Format localizes before substitution.
        return key == "Resource.BelowMinimumMemory"
            ? DesktopDisplayMessage.Resource("Resource.BelowMinimumMemory", 8L)
            : key == "Resource.MemoryExceeded"
                ? DesktopDisplayMessage.Resource(
                    "Resource.MemoryFailureDetail",
                    DesktopDisplayMessage.Resource(key),
                    DesktopDisplayMessage.Resource("Resource.MemoryAdvice"))
            : DesktopDisplayMessage.Resource(key);
    }

    /// <summary>
    /// Builds and renders the message in one pass for callers that need the final string
    /// immediately.
    /// </summary>
    internal static string Format(Exception exception, Localization.IDesktopLocalizationService texts) =>
        CreateMessage(exception).Format(texts);
}
