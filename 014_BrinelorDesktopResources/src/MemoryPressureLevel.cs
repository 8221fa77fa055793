/*
 * Three memory pressure levels with implicit values 0, 1 and 2, from Normal up to Critical.
 */
namespace Brinelor.Desktop.Resources;

public enum MemoryPressureLevel
{
    Normal,
    Elevated,
    Critical,
}
