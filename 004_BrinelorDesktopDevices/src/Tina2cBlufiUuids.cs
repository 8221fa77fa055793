/*
 * Fixed GUIDs for a service and its write and notify characteristics, each parsed once when the
 * class initializes.
 */
namespace Brinelor.Desktop.Devices;

public static class Tina2cBlufiUuids
{
    public static readonly Guid Service =
        Guid.Parse("0000ffff-0000-1000-8000-00805f9b34fb");

    public static readonly Guid WriteCharacteristic =
        Guid.Parse("0000ff01-0000-1000-8000-00805f9b34fb");

    public static readonly Guid NotifyCharacteristic =
        Guid.Parse("0000ff02-0000-1000-8000-00805f9b34fb");
}
