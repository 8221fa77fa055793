/*
 * Print profile presets, numbered in no quality or speed order: Custom (3) sits between Quality
 * (2) and Turbo (4).
 */
namespace PriraFen.Core.Printing;

public enum PrintProfilePreset
{
  Standard = 0,
  Fast = 1,
  Quality = 2,
  Custom = 3,
  Turbo = 4,
  UltraQuality = 5,
}
