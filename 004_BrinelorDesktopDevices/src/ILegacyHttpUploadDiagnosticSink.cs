/*
 * Receives one diagnostic record for each report from legacy HTTP upload code.
 */
namespace Brinelor.Desktop.Devices;

public interface ILegacyHttpUploadDiagnosticSink
{
    void Report(LegacyHttpUploadDiagnostic diagnostic);
}
