/*
 * Turns one scan snapshot into a decision, checked in order. Any BluFi device found wins. A native
 * scan failure, or a scan with no advertisements, gets one recovery attempt before it is reported.
 * Otherwise the search continues.
 */
namespace PriraFen.Core.Printers;

public readonly record struct BluetoothScanHealthSnapshot(
    int AdvertisementCount,
    int BlufiDeviceCount,
    bool NativeScanFailed,
    bool RecoveryAttempted);

public static class BluetoothScanHealthPolicy
{
    public static BluetoothScanHealthDecision Evaluate(BluetoothScanHealthSnapshot snapshot)
    {
        if (snapshot.BlufiDeviceCount > 0) return BluetoothScanHealthDecision.TargetFound;
        if (snapshot.NativeScanFailed)
            return snapshot.RecoveryAttempted
                ? BluetoothScanHealthDecision.ReportScannerUnavailable
                : BluetoothScanHealthDecision.RecoverScanner;
        // Reached only when the native scan did not fail, so advertisements without a BluFi device
        // keep the search going instead of asking for recovery.
        if (snapshot.AdvertisementCount > 0) return BluetoothScanHealthDecision.ContinueTargetSearch;
        return snapshot.RecoveryAttempted
            ? BluetoothScanHealthDecision.ReportPossibleSystemFault
            : BluetoothScanHealthDecision.RecoverScanner;
    }
}
