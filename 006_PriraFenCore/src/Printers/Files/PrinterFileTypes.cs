/*
 * Contracts for batch deletion of printer files. A context is captured first and passed to every
 * later call, and the transport can check whether it is still current. The transport deletes one
 * target per call and reads pages by index, while the service runs the whole list with a control
 * object and progress reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PriraFen.Core.Printers.Files;

public interface IPrinterFileBatchDeleteService
{
  PrinterFileOperationContext CaptureContext();

  Task<PrinterFileBatchDeleteSummary> DeleteAsync(
    PrinterFileOperationContext context,
    IReadOnlyList<PrinterFileDeleteTarget> targets,
    PrinterFileBatchDeleteControl control,
    IProgress<PrinterFileBatchDeleteProgress> progress,
    CancellationToken cancellationToken);
}

public interface IPrinterFileBatchDeleteTransport
{
  PrinterFileOperationContext CaptureContext();

  bool IsContextCurrent(PrinterFileOperationContext context);

  Task<PrinterFileDeleteDispatchResult> DeleteAsync(
    PrinterFileOperationContext context,
    PrinterFileDeleteTarget target,
    CancellationToken cancellationToken);

  Task<PrinterFileDeletePage> ReadPageAsync(
    PrinterFileOperationContext context,
    int pageIndex,
    CancellationToken cancellationToken);
}

public enum PrinterFileBatchDeleteStatus
{
  Success = 0,
  Failed = 1,
  Unverified = 2,
  NotExecuted = 3,
}

public enum PrinterFileConnectionMode
{
  Local = 0,
  Remote = 1,
}

/// <summary>
/// Unsupported is zero, so a default model value is unsupported.
/// </summary>
public enum PrinterFileDeleteModel
{
  Unsupported = 0,
  Tina2S = 1,
  Tina2Plus = 2,
  Tina2C = 3,
}
