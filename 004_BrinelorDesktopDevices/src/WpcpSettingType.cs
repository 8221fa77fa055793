/*
 * Value type of a setting: a number or an enum choice.
 */
namespace Brinelor.Desktop.Devices;

public enum WpcpSettingType
{
    Number,
    Enum
}
