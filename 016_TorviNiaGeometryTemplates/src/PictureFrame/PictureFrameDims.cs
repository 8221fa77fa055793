/*
 * Builds every working dimension of the picture-frame template once, in the constructor, from a
 * parameter dictionary read through PictureFrameParameterResolver, and exposes the results as
 * read-only properties. Values form a chain, so order matters: Tf feeds ZC0, then ZR0, D and
 * finally ZW, and Wo/Ho feed the rail, pressing-element and stand values. The Use value picks one
 * of two endings: the desk branch computes stand geometry and returns early, leaving the wall
 * properties at 0. Otherwise only the wall values are read, and the stand properties stay 0 with
 * Foot "full". ToW, ToL, YTopAt and ToUse reuse ST, CT, Yo and Zo, so their desk results are
 * meaningful only after the desk branch has run.
 */
using System;
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// Рабочие размеры профиля «Рамка-картинка»: наборы параметров в холсте.
/// </summary>
public sealed class PictureFrameDims
{
    public PictureFrameDims(IReadOnlyDictionary<string, TemplateParameterValue> p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // Use is resolved first because the branch at the end of the constructor depends on it.
        Use = PictureFrameParameterResolver.Use(p);
        double G(string k) => PictureFrameParameterResolver.N(p, k);

        W = G("ph.w"); H = G("ph.h"); T = G("ph.t"); Pr = G("ph.cr");
        MaskSame = PictureFrameParameterResolver.MaskSame(p);
        // When MaskSame is set, all four margins take the single "k.a" value and the per-side keys
        // are ignored.
        Ml = MaskSame ? G("k.a") : G("k.l"); Mr = MaskSame ? G("k.a") : G("k.r");
        Mb = MaskSame ? G("k.a") : G("k.b"); Mt = MaskSame ? G("k.a") : G("k.t");
        E = G("f.e");
        Wo = W + 2 * E; Ho = H + 2 * E;
        // R is capped at half the smaller outer side; e.g. W=200, H=150, E=20 give Wo=240, Ho=190,
        // so RRaw=120 becomes R=95.
        RRaw = G("f.R"); R = Math.Min(RRaw, Math.Min(Wo / 2.0, Ho / 2.0));
        Tf = G("f.tf");
        // Window bounds are the W×H rectangle centred on the origin, inset by the margins; e.g.
        // W=200, Ml=10, Mr=15 give x from -90 to 85.
        Win = new PictureFrameWindow(-W / 2.0 + Ml, W / 2.0 - Mr, -H / 2.0 + Mb, H / 2.0 - Mt, G("f.rw"));

        Cx = G("s.cx"); Cy = G("s.cy");
        Sw = W + 2 * Cx;
        // The Y span is symmetric about 0, widened by Cy on each side, so Sh = H + 2·Cy.
        YP0 = -H / 2.0 - Cy; YP1 = H / 2.0 + Cy; Sh = YP1 - YP0;
        Sd = G("s.d"); Rc = G("s.rc"); Rel = PictureFrameParameterResolver.On(p, "s.rel"); Rr = G("s.rr");
        // ZC0 sits Sd beyond ZP0, and ZR0 and D below build further along Z from it.
        ZP0 = Tf; ZC0 = Tf + Sd;

        Tb = G("b.t"); Ca = G("b.ca"); Cl = G("b.cl"); Shoulder = G("b.sh");
        En = G("b.en"); Tr = G("b.tr"); Cv = G("b.cv");
        Cw = Sw + 2 * Shoulder;
        YC0 = YP0 - Shoulder;
        ZR0 = ZC0 + Tb + Ca;
        D = ZR0 + Tr;
        Bw = Cw - 2 * Cl;
        // Bh spans from YC0 up to Cv short of YP1.
        Bh = YP1 - Cv - YC0;
        Rw = Bw - 2 * En;
        YR0 = YC0 + En;

        Gw = G("b.gw"); Gh = G("b.gh"); Gy = G("b.gy"); Gd = G("b.gd");
        RailW = G("r.w"); Rd = G("r.d");
        ZW = D + Rd;

        // Прижимные элементы
        Xr0 = Wo / 2.0 - RailW;
        Kh = G("kp.h"); Kc = G("kp.c"); Hd = G("kp.hd"); Nw = G("kp.nw");
        Nh = G("kp.nh"); Nd = G("kp.nd"); Hb = G("kp.hb"); Cb = G("kp.cb"); Cd = G("kp.cd");
        Xs = Wo / 2.0 - RailW / 2.0;
        Zs = D + Rd / 2.0;
        Yn = Ho / 2.0 - Nd;
        YHb = Ho / 2.0 - Hb;
        // ZN0 lies Nw/√3 before Zs; e.g. Nw=6 puts it about 3.46 back.
        ZN0 = Zs - Nw / Math.Sqrt(3.0);
        YKt = Ho / 2.0 + Kh;

        // Both sections are inset by Kc on their half-width and on both Z ends; the first runs
        // from Tf to ZC0, the second from ZC0 to ZR0.
        Tongue = new PictureFrameTongue(
            new PictureFrameTongueSection(Sw / 2.0 - Kc, Tf + Kc, ZC0 + Kc),
            new PictureFrameTongueSection(Cw / 2.0 - Kc, ZC0 + Kc, ZR0 - Kc),
            YP1, Ho / 2.0);

        if (Use == "desk")
        {
            Th = G("d.th"); ThR = Th * Math.PI / 180.0;
            L = G("d.L"); Dc = G("d.c"); Ce = G("d.ce"); Ff = G("d.Ff"); Fr = G("d.Fr");
            We = G("d.we"); Dtb = G("d.tb");
            // Foot becomes "two" only for an enum value equal to "two"; a missing key or any other
            // value type gives "full".
            Foot = p.GetValueOrDefault("d.foot") is TemplateEnumValue en && en.Value == "two" ? "two" : "full";
            Fw = G("d.fw");
            ST = Math.Sin(ThR); CT = Math.Cos(ThR);
            YS0 = -Ho / 2.0;
            ZSf = -Dc;
            ZSr = ZW + Dc;
            // Zo is chosen so that ToW(YS0, ZSr), the rear bottom point Qrb, lands exactly at
            // world Z = Dtb.
            Yo = 0; Zo = Dtb - (YS0 * CT - ZSr * ST);
            Qfb = ToW(YS0, ZSf);
            Qrb = ToW(YS0, ZSr);
            // Ztop is the world Z of the front top point, and it sets the level of the whole top
            // edge.
            Ztop = ToW(YS0 + L, ZSf).Item2;
            YTopF = YS0 + L;
            // This solves ToW(y, ZSr).Z = Ztop for y, the same formula YTopAt uses, so the rear
            // top point Qrt shares the front top's world Z.
            YTopR = (Ztop - Zo + ZSr * ST) / CT;
            Qrt = ToW(YTopR, ZSr);
            Qft = ToW(YS0 + L, ZSf);
            Yf = Qfb.Item1 - Ff;
            Yr = Qrt.Item1 + Fr;
            Ls = Wo + 2 * Ce;
            Lb = Ls + 2 * We;
            // Recess is 1 for the two-foot variant and 0 otherwise.
            Recess = Foot == "two" ? 1 : 0;
            return;
        }

        // Стена
        Ksx = G("w.sx"); Ky = G("w.y"); Lk = G("w.Lk"); De = G("w.De");
        Ws = G("w.ws"); Tl = G("w.tl"); Hp = G("w.hp"); Wp = G("w.wp");
        // Kx is half of Ksx.
        Kx = Ksx / 2.0;
    }

    public string Use { get; }
    /// <summary>
    /// Matches the string test in the constructor, so ToUse follows the same branch that filled the
    /// properties.
    /// </summary>
    public bool Desk { get => Use == "desk"; }

    // Фрейм
    public double W { get; }
    public double H { get; }
    public double T { get; }
    public double Pr { get; }
    public bool MaskSame { get; }
    public double Ml { get; }
    public double Mr { get; }
    public double Mb { get; }
    public double Mt { get; }
    public double E { get; }
    public double Wo { get; }
    public double Ho { get; }
    public double RRaw { get; }
    public double R { get; }
    public double Tf { get; }
    public PictureFrameWindow Win { get; }

    // Упор и бортик
    public double Cx { get; }
    public double Cy { get; }
    public double Sw { get; }
    public double YP0 { get; }
    public double YP1 { get; }
    public double Sh { get; }
    public double Sd { get; }
    public double Rc { get; }
    public bool Rel { get; }
    public double Rr { get; }
    public double ZP0 { get; }
    public double ZC0 { get; }

    // Основа
    public double Tb { get; }
    public double Ca { get; }
    public double Cl { get; }
    public double Shoulder { get; }
    public double En { get; }
    public double Tr { get; }
    public double Cv { get; }
    public double Cw { get; }
    public double YC0 { get; }
    public double ZR0 { get; }
    public double D { get; }
    public double Bw { get; }
    public double Bh { get; }
    public double Rw { get; }
    public double YR0 { get; }
    public double Gw { get; }
    public double Gh { get; }
    public double Gy { get; }
    public double Gd { get; }

    // Консольная рейка
    public double RailW { get; }
    public double Rd { get; }
    public double ZW { get; }

    // Прижимные элементы
    public double Xr0 { get; }
    public double Kh { get; }
    public double Kc { get; }
    public double Hd { get; }
    public double Nw { get; }
    public double Nh { get; }
    public double Nd { get; }
    public double Hb { get; }
    public double Cb { get; }
    public double Cd { get; }
    public double Xs { get; }
    public double Zs { get; }
    public double Yn { get; }
    public double YHb { get; }
    public double ZN0 { get; }
    public double YKt { get; }

    public PictureFrameTongue Tongue { get; }

    // Подставка
    public double Th { get; }
    public double ThR { get; }
    public double L { get; }
    public double Dc { get; }
    public double Ce { get; }
    public double Ff { get; }
    public double Fr { get; }
    public double We { get; }
    public double Dtb { get; }
    /// <summary>
    /// The default keeps Foot as "full" in the wall variant, where the desk branch never assigns
    /// it.
    /// </summary>
    public string Foot { get; } = "full";
    public double Fw { get; }
    public double ST { get; }
    public double CT { get; }
    public double YS0 { get; }
    public double ZSf { get; }
    public double ZSr { get; }
    public double Yo { get; }
    public double Zo { get; }
    public double Ztop { get; }
    public double YTopF { get; }
    public double YTopR { get; }
    public double Yf { get; }
    public double Yr { get; }
    public double Ls { get; }
    public double Lb { get; }
    public (double Y, double Z) Qfb { get; }
    public (double Y, double Z) Qrb { get; }
    public (double Y, double Z) Qrt { get; }
    public (double Y, double Z) Qft { get; }
    public double Recess { get; }

    // Стена
    public double Ksx { get; }
    public double Ky { get; }
    public double Lk { get; }
    public double De { get; }
    public double Ws { get; }
    public double Tl { get; }
    public double Hp { get; }
    public double Wp { get; }
    /// <summary>
    /// ToW and ToL are exact inverses: their matrix [ST CT; CT −ST] is its own inverse because ST²
    /// + CT² = 1, so ToL(ToW(y, z)) returns (y, z).
    /// </summary>
    public double Kx { get; }

    // ---- Геометрия подставки (лок. плоскость полки к холст) ---

    /// <summary>Лок. (y,z) к холст (y,z).</summary>
    public (double Y, double Z) ToW(double y, double z)
        => (Yo + y * ST + z * CT, Zo + y * CT - z * ST);

    /// <summary>Холст (y,z) к лок.</summary>
    public (double Y, double Z) ToL(double wy, double wz)
    {
        (double dy, double dz) = (wy - Yo, wz - Zo);
        return (dy * ST + dz * CT, dy * CT - dz * ST);
    }

    /// <summary>Локальная y верхней грани подставки при заданной z.</summary>
    public double YTopAt(double z) => (Ztop - Zo + z * ST) / CT;

    /// <summary>Локальная точка к холсту: для настольного исполнения через поворот полки, для настенного — (x, z, y+Ho/2).</summary>
    public (double X, double Y, double Z) ToUse(double x, double y, double z)
        => Desk ? (x, Yo + y * ST + z * CT, Zo + y * CT - z * ST) : (x, z, y + Ho / 2.0);
}
