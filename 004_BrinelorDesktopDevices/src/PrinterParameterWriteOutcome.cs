/*
 * Result of writing a printer parameter, from confirmed through applied-not-saved to rejected.
 */
namespace Brinelor.Desktop.Devices;

public enum PrinterParameterWriteOutcome
{
    Confirmed,
    NotConfirmed,
    AppliedNotSaved,
    Rejected
}
