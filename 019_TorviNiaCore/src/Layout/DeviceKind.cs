namespace TorviNia.Core.Layout;

/// <summary>按真实设备类别划分。手机横屏不等于平板；可折叠设备和大屏平板保持独立。</summary>
public enum DeviceKind
{
    /// <summary>手机设备类别。</summary>
    Phone,

    /// <summary>平板设备类别。</summary>
    Tablet,

    /// <summary>可折叠设备类别。</summary>
    Foldable
}

/// <summary>将平台原生形态探测结果转为跨平台设备类别，避免 Core 依赖 MAUI 或宿主 API。</summary>
public static class DeviceKindResolver
{
    /// <summary>根据平台探测结果返回设备类别。</summary>
    /// <param name="isTabletIdiom">宿主操作系统报告为平板。</param>
    /// <param name="hasHingeAngleSensor">真实铰链传感器或已验证的 Surface Duo 细长横屏几何。</param>
    /// <returns>手机 / 平板 / 可折叠设备类别。</returns>
    public static DeviceKind Resolve(bool isTabletIdiom, bool hasHingeAngleSensor)
    {
        // The hinge check comes first, so a foldable that also reports the tablet idiom still
        // resolves to Foldable, never Tablet.
        if (hasHingeAngleSensor)
            return DeviceKind.Foldable;
        return isTabletIdiom ? DeviceKind.Tablet : DeviceKind.Phone;
    }
}
