namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// 平面矩形。Width/Height/HasArea 為純幾何辨別式；
/// 「絕不把 nan 畫進座標」靠此處判斷、不靠呼叫端自律。
/// </summary>
public readonly record struct NapkinRingRect(double X0, double X1, double Y0, double Y1)
{
    public double Width => X1 - X0;

    public double Height => Y1 - Y0;

    /// <summary>面積退化（寬或高≤1e-9）時為 false——呼叫端應跳過該圖元。</summary>
    public bool HasArea => X1 > X0 + 1e-9 && Y1 > Y0 + 1e-9;
}
