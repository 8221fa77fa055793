/*
 * Records carrying a print job into dispatch and its outcome back: artifact, target and options go
 * in; success, protocol, remote name and observed printer state come out.
 */
using PriraFen.Core.Printers;
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Buffers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.Devices;

public sealed record PrintDispatchRequest(
    string JobId,
    PrintArtifactReference Artifact,
    PrintDispatchTarget Target,
    PrintSubmissionMode Mode = PrintSubmissionMode.UploadAndStart,
    PrintPreflightPolicy PreflightPolicy = PrintPreflightPolicy.Strict)
{
    /// <summary>
    /// USB options sit outside the positional list, so they stay null unless set in an object
    /// initializer.
    /// </summary>
    public UsbPrintControl? UsbControl { get; init; }

    public IProgress<UsbPrintProgress>? UsbProgress { get; init; }
}

/// <summary>
/// FailureCode defaults to null, so callers may omit it.
/// </summary>
public sealed record PrintDispatchResult(
    string JobId,
    bool Success,
    BelrarenProtocolKind Protocol,
    string RemoteName,
    BelrarenPrinterState ObservedState,
    string Message,
    string? FailureCode = null);
