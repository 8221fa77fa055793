using System;
using System.Linq;

namespace TorviNia.Core.Templates;

// port krabičky na zvolené straně: poloha v souřadnicích zařízení i v rovině stojanku
public sealed record DeviceStandPort(
    double U, double V, double X, double S,   // bod v souřadnicích zařízení + jeho obraz v rovině stojanku
    double Dx, double Ds,                     // směr normály strany v rovině stojanku
    string Current, string Edge,              // strana, kam normála míří po otočení; zvolená strana zařízení
    bool OnEdge,                              // |posun| + polovina šířky konektoru ≤ polovina délky strany
    double EdgeLength);                       // délka zvolené strany [mm]

// osově zarovnaný obdélník v rovině stojanku (rozsah X a S)
public readonly record struct DeviceStandRect(double X0, double X1, double S0, double S1);

public sealed record DeviceStandCam(DeviceStandRect Rect, double P, bool Inside);  // Inside ⇔ kamera leží celá na zařízení

// Převody poloh na zařízení (displej, kamera, port) do roviny stojanku přes DeviceStandPose.
public static class DeviceStandFrames
{
    /// <summary>
    /// Any orient other than exactly "landscape" gives a non-landscape pose.
    /// </summary>
    public static DeviceStandPose Pose(double w, double h, double t, string orient) =>
        new DeviceStandPose(w, h, t, orient == "landscape");

    // port na zvolené straně zařízení, posunutý o position od středu strany; neznámá strana = spodní
    public static DeviceStandPort Port(DeviceStandPose pose, string edge, double position, double connectorWidth)
    {
        double w = pose.W, h = pose.H;
        double u, v, du, dv;

        switch (edge)
        {
            case "top": (u, v, du, dv) = (w / 2 + position, h, 0, 1); break;
            case "left": (u, v, du, dv) = (0, h / 2 + position, -1, 0); break;
            case "right": (u, v, du, dv) = (w, h / 2 + position, 1, 0); break;
            // Any unrecognised edge becomes "bottom", so the returned Edge and EdgeLength always
            // describe the side actually used.
            default: (u, v, du, dv) = (w / 2 + position, 0, 0, -1); edge = "bottom"; break;
        }

        var (x, s) = pose.Map(u, v);
        var (dx, ds) = pose.MapDirection(du, dv);
        // Pick the side from the mapped normal's dominant component; a ±0.5 threshold separates
        // the axes for any quarter-turn pose.
        string current = ds < -0.5 ? "bottom" : ds > 0.5 ? "top"
            : dx > 0.5 ? "right" : "left";
        double edgeLength = (edge == "top" || edge == "bottom") ? w : h;

        // The 1e-9 slack lets a connector that exactly fills its edge still count as on it, e.g.
        // edge 70, width 10, position 30: 30 + 5 = 35 ≤ 35.
        return new DeviceStandPort(u, v, x, s, dx, ds, current, edge,
            Math.Abs(position) + connectorWidth / 2 <= edgeLength / 2 + 1e-9,
            edgeLength);
    }

    // rozměry displeje bez okrajů: (W − 2·bok, H − spodek − horní)
    public static (double W, double H) ScreenCombo(double w, double h, double bottom, double top, double side) =>
        (w - 2 * side, h - bottom - top);

    public static DeviceStandRect Screen(DeviceStandPose pose, double bottom, double top, double side)
    {
        // All four corners are mapped and then boxed, because a rotated pose can swap which corner
        // is the minimum.
        var pts = new[] { (side, bottom), (pose.W - side, bottom), (pose.W - side, pose.H - top), (side, pose.H - top) }
            .Select(c => pose.Map(c.Item1, c.Item2)).ToArray();
        return new DeviceStandRect(
            pts.Min(m => m.X), pts.Max(m => m.X),
            pts.Min(m => m.S), pts.Max(m => m.S));
    }

    public static DeviceStandCam Cam(DeviceStandPose pose, double cx, double cy, double cw, double ch, double cp)
    {
        double x0 = cx - cw / 2, x1 = cx + cw / 2;
        // cy is measured from the top, so it is flipped into the bottom-origin frame that Map
        // expects.
        double y1 = pose.H - cy + ch / 2, y0 = pose.H - cy - ch / 2;       // Y′ = H − Y
        var pts = new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) }
            .Select(c => pose.Map(c.Item1, c.Item2)).ToArray();
        var rect = new DeviceStandRect(pts.Min(m => m.X), pts.Max(m => m.X), pts.Min(m => m.S), pts.Max(m => m.S));
        // Inside is tested in device coordinates before mapping, so the pose does not affect it.
        return new DeviceStandCam(rect, cp, x0 >= 0 && x1 <= pose.W && y0 >= 0 && y1 <= pose.H);
    }
}

// Kapsa ve stěně stojanku. X,Y od levého horního rohu krabičky.
public sealed record DeviceStandPocket(
    double X, double Y, double R, double S,
    string? Host, string? Rect, double Edge)              // Host null = bez hostitele
{
    /// <summary>
    /// Without a host, Wall is negative infinity instead of Edge − R.
    /// </summary>
    public double Wall => Host is null ? double.NegativeInfinity : Edge - R;  // vnitřní líc stěny [mm]
}
