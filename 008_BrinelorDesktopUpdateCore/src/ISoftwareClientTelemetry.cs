namespace Brinelor.Desktop.Update.Core;

/// <summary>What the update service reports to the software client service.</summary>
public interface ISoftwareClientTelemetry
{
    Task ReportAsync(SoftwareClientEventData data, CancellationToken cancellationToken = default);
}
