/*
 * Flags choosing which device sources a catalog refresh includes; Legacy enables all three.
 */
namespace Brinelor.Desktop.Devices;
public sealed record PrinterDeviceCatalogRefreshOptions(bool IncludeLocalNetwork, bool IncludeCloudDevices, bool RememberNewLocalDevices = false)
{public static PrinterDeviceCatalogRefreshOptions Legacy{get;}=new(true,true,true);}
