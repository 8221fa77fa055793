/*
 * Calibration access keyed by cloud device id: read the firmware capability, read the current
 * semantic snapshot (null when absent), or submit one command, getting a bool back.
 */
using PriraFen.Core.Printers.Calibration;

namespace Brinelor.Desktop.Devices;

/// Device contract only. The Cloud owns worker RPC shapes and validation.
public interface IPrinterCalibrationGateway
{
    Task<CalibrationFirmwareCapability> ReadCapabilityAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default);

    Task<SemanticCalibrationSnapshot?> ReadStateAsync(
        string cloudDeviceId,
        CancellationToken cancellationToken = default);

    Task<bool> SubmitAsync(
        string cloudDeviceId,
        SemanticCalibrationCommand command,
        CancellationToken cancellationToken = default);
}
