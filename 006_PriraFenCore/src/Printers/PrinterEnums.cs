/*
 * Outcomes of a Bluetooth scan health check, and the two printer communication protocols, legacy
 * and WPCP v2.
 */
namespace PriraFen.Core.Printers;

public enum BluetoothScanHealthDecision
{
  TargetFound = 0,
  ContinueTargetSearch = 1,
  RecoverScanner = 2,
  ReportScannerUnavailable = 3,
  ReportPossibleSystemFault = 4,
}

public enum PrinterCommunicationProtocol
{
  Legacy = 0,
  WpcpV2 = 1,
}
