/*
 * Fixed per-model offset limits and inspection positions for targets without firmware data; the
 * policy treats models missing here as unsupported.
 */
using System.Collections.Generic;
namespace PriraFen.Core.Printers.Calibration;
public sealed record CalibrationDeviceProfile(CalibrationPrinterModel Model,decimal InspectionX,decimal InspectionY,decimal MinOffset,decimal MaxOffset,decimal MaxSessionAdjustment);
public static class CalibrationDeviceProfileCatalog {
 /// <summary>
 /// Both entries share inspection point 50,50, an offset range of -20 to 20 and a session limit of
 /// 2.
 /// </summary>
 private static readonly IReadOnlyDictionary<CalibrationPrinterModel,CalibrationDeviceProfile> Profiles=new Dictionary<CalibrationPrinterModel,CalibrationDeviceProfile>{
  [CalibrationPrinterModel.Tina2S]=new(CalibrationPrinterModel.Tina2S,50,50,-20,20,2),
  [CalibrationPrinterModel.Tina2C]=new(CalibrationPrinterModel.Tina2C,50,50,-20,20,2)};
 public static bool TryGet(CalibrationPrinterModel model,out CalibrationDeviceProfile? profile)=>Profiles.TryGetValue(model,out profile);
}
