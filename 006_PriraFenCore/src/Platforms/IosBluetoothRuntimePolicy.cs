/*
 * A virtual device never accesses Bluetooth and counts the permission requirement as met, while a
 * real device accesses it and takes the requirement from the actual permission.
 */
namespace PriraFen.Core.Platforms;

public readonly record struct IosBluetoothRuntimeDecision(
    bool ShouldAccessBluetooth,
    bool IsPermissionRequirementSatisfied);

public static class IosBluetoothRuntimePolicy
{
    public static IosBluetoothRuntimeDecision Resolve(bool isVirtualDevice, bool hasBluetoothPermission)
    {
        return isVirtualDevice
            ? new IosBluetoothRuntimeDecision(false, true)
            : new IosBluetoothRuntimeDecision(true, hasBluetoothPermission);
    }
}
