/*
 * Edits template parameter dictionaries for mode switches and manual sizing, fills Chinese message
 * templates, and defines the scratch objects that a device stand evaluation fills in. A Work
 * instance wraps the parameter values and collects issues and notes; Setup must run before its
 * geometry helpers, because P, Xp and XpRect depend on the cosine and sine of the angle it
 * computes. P also adds ZB, which Setup does not set. Xp and Zp turn 2D outlines into PartWork
 * prisms in Work.Parts and silently drop degenerate ones. EnvelopeOf bounds parts once their world
 * polygons and ranges are filled. Phrase fills the templates, and PartWork.Name looks up display
 * fragments by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class DeviceStandParameterResolver
{
    /// <summary>
    /// Five parameter keys kept together as one group; dW and dH are also the width and height that
    /// Setup passes to DeviceStandFrames.Pose.
    /// </summary>
    private static readonly string[] ScreenFields =
    {
        "dW", "dH", "scr.s", "scr.b", "scr.t"
    };

    /// <summary>两种方向的切换。</summary>
    public static Dictionary<string, TemplateParameterValue> SwitchMode(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string field,  // "Db" / "lift"
        string to,     // "auto" / "manual"
        DeviceStandModel? current)
    {
        // Every change below goes into the result of Copy, never into values itself.
        var next = Copy(values);
        // Any field other than "Db" is treated as the lift field, so it writes liftMode and later
        // takes current.Lift.
        var mode = field == "Db" ? "DbMode" : "liftMode";
        next[mode] = new TemplateEnumValue(to);

        // Only "manual" also writes a number; any other target only changes the mode entry.
        if (to == "manual")
        {
            // A manual switch needs geometry to copy from, so without it the caller gets null
            // instead of a half-updated dictionary.
            if (current is null || !current.HasGeometry)
            {
                return null;
            }

            // The current computed value is frozen into the field, so switching to manual keeps
            // today's depth or lift as the starting point. For example, with current.Depth 62 and
            // field "Db", the result holds DbMode = manual and Db = 62.
            var value = field == "Db" ? current.Depth : current.Lift;
            next[field] = new TemplateNumberValue(value);
        }

        return next;
    }

    /// <summary>手改尺寸时置位。</summary>
    public static Dictionary<string, TemplateParameterValue> MarkManual(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string field)
    {
        var next = Copy(values);
        // Only sizing keys get a manual flag; for any other field the result differs from values
        // only by whatever Copy does.
        if (DeviceStandTemplateDefinition.SizingKeys.Contains(field))
        {
            // The flag is stored under the id that ManualId derives from the field, and it is
            // always set to true, never cleared here.
            next[DeviceStandTemplateDefinition.ManualId(field)] = new TemplateBooleanValue(true);
        }

        return next;
    }

    /// <summary>
    /// Fills a template from Phrases with invariant culture, so numbers use '.' whatever the UI
    /// culture is. An unknown key throws KeyNotFoundException. Fewer args than the template's
    /// highest {n} placeholder throws FormatException. Keys ending in ".2", ".3" or ".4" are
    /// separate templates that take different argument lists.
    /// </summary>
    public static string Phrase(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Phrases[key], args);

    // ------------------------------------------------------------------
    //  1.2  文字表（中文，模板内键）
    // ------------------------------------------------------------------
    public static IReadOnlyDictionary<string, string> Phrases { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["C-STAND-SCREEN-WIDTH"]          = "有效屏幕宽＝设备宽 {0} − 2×左右边框 {1} ＝ {2} mm：左右边框之和不能大于或等于设备宽（按竖放测量）。",
            ["C-STAND-SCREEN-HEIGHT"]         = "有效屏幕高＝设备高 {0} − 下边框 {1} − 上边框 {2} ＝ {3} mm：上下边框之和不能大于或等于设备高（按竖放测量）。",
            ["N-STAND-DORMANT-SCREEN-WIDTH"]  = "有效屏幕宽 {0} ≤ 0（屏幕区检查关闭，输入保留）。",
            ["N-STAND-DORMANT-SCREEN-HEIGHT"] = "有效屏幕高 {0} ≤ 0（屏幕区检查关闭，输入保留）。",
            ["N-STAND-DORMANT-FIELD"]         = "「{0}」{1}（休眠，不阻止当前生成）",
            ["C-STAND-TONGUE-OVERLAP"]        = "两插舌之间只剩 {0} mm（插舌中心距 {1} − 插舌宽 {2}），需 ≥ {3}。",
            ["C-STAND-TONGUE-OUT"]            = "插舌外缘 {0} 超出支架半宽 {1} − {2}（槽两侧需保留实体）。",
            ["C-STAND-PAD-CUT"]               = "脚垫槽深 {0} 后底板只剩 {1} mm（< {2}）：会削弱或削穿底板。",
            ["N-STAND-PAD-FLUSH"]             = "脚垫实测厚 {0} ≤ 槽深 {1}：装后不露出，桌面接触仍是底板。",
            ["C-STAND-CHARGE-DESK"]           = "{0}离桌面不足：需要设备下缘额外抬高 ≥ {1} mm，当前手动 {2}。",
            ["C-STAND-BASE-SHORT"]            = "手动底深 {0} 时，设备重心投影离底座后缘只剩 {1} mm（< {2}）；自动底深为 {3}。",
            ["C-STAND-STRUT-FLAT"]            = "后撑与桌面只成 {0}°（< {1}°）：不能形成有效三角支撑。",
            ["C-STAND-CHARGE-HIT"]            = "充电通路与结构相碰：{0}（侧向出线不切承托结构）。",
            ["C-STAND-CHARGE-HIT.2"]          = "充电通路与结构相碰：{0}。",
            ["item.hit"]                      = "{0}与{1}相交 {2} mm",
            ["C-STAND-PORT-OFF"]              = "端口位置 {0} ＋ 接头半宽 {1} 超出该边半长 {2}。",
            ["C-STAND-CHARGE-BACK"]           = "两片插接款不支持向后出线：贯通底座会把插接底座分成两半。",
            ["C-STAND-PAD-OUT"]               = "脚垫槽 Ø{0} 放不进{1}：槽边到底座外缘只剩 {2} mm（需 ≥ {3}）。不裁剪槽形、不加外伸脚：请减小槽径、调整中心距边或加宽底座。",
            ["C-STAND-PAD-OUT.2"]             = "脚垫槽 Ø{0} 放不进{1}：槽边到底座外缘只剩 {2} mm（需 ≥ {3}）；侧底座宽 {4} mm。不裁剪槽形、不加外伸脚：请减小槽径、调整中心距边或加宽底座。",
            ["C-STAND-PAD-OUT.3"]             = "脚垫槽 Ø{0} 放不进{1}：槽心落在底座之外（含充电通道切口）。不裁剪槽形、不加外伸脚：请减小槽径、调整中心距边或加宽底座。",
            ["C-STAND-PAD-OUT.4"]             = "脚垫槽 Ø{0} 放不进{1}：槽心落在底座之外（含充电通道切口）；侧底座宽 {2} mm。不裁剪槽形、不加外伸脚：请减小槽径、调整中心距边或加宽底座。",
            ["C-STAND-PAD-OVERLAP"]           = "两个脚垫槽间只剩 {0} mm 实体（需 ≥ {1}）。",
            ["C-STAND-SIDE-OUT"]              = "{0}侧撑（x {1}…{2}）超出设备当前宽度 ±{3}：这一侧撑到设备外，不构成双侧接触。",
            ["C-STAND-BACK-NONE"]             = "后承托与设备背面没有接触区。",
            ["C-STAND-BACK-SHORT"]            = "后承托沿承托方向只接触 {0} mm（< {1}）。",
            ["N-STAND-BACK-LOW"]              = "后承托只覆盖设备当前高度的 {0}%（< {1}%）：上部易前后晃动。",
            ["C-STAND-LEDGE-SHORT"]           = "托台与设备下边缘的接触只有 {0} mm（< {1}）。",
            ["C-STAND-LEDGE-SEGMENT"]         = "托台有一段只接触 {0} mm（< {1}）：通道或侧撑把托台分得太碎。",
            ["N-STAND-LIP-SEGMENT"]           = "前挡有一段宽度不足 {0} mm。",
            ["C-STAND-LIP-NONE"]              = "前挡被通道整段切掉：设备会向前滑出。",
            ["C-STAND-SLOT-CLEARANCE"]        = "槽内净距实测 {0}，应为设备厚 {1} ＋ 总间隙 {2} ＝ {3}。",
            ["C-STAND-SLOT-NEGATIVE"]         = "槽内净距 {0} 小于设备厚度 {1}：放不进。",
            ["C-STAND-DEVICE-HIT"]            = "参考设备与{0}穿插。",
            ["item.device"]                   = "{0}（{1} mm）",
            ["C-STAND-LIP-SCREEN"]            = "前挡高 {0} 超过当前下边框 {1}：挡住有效屏幕区。",
            ["C-STAND-CAM-OUT"]               = "背面凸起超出设备外形。",
            ["C-STAND-CAM-HIT"]               = "背面凸起（沿承托方向 {0}…{1}）落在后承托接触区内：设备不能贴实承托面。",
            ["C-STAND-CONNECT"]               = "{0}被切成 {1} 块不相连的部分：{2}（向后出线的贯通通道切断了连接）。",
            ["C-STAND-CONNECT.2"]             = "{0}被切成 {1} 块不相连的部分：{2}。",
            ["C-STAND-JOINT-PATH"]            = "承托板按所示轨迹装入时在「下降」段相碰（离到位 {0} mm，{1}与{2}穿入 {3} mm，容差 {4}）：不能只看最终姿态判可装。",
            ["C-STAND-JOINT-PATH.2"]          = "承托板按所示轨迹装入时在「贴面后移」段相碰（后移余 {0} mm，{1}与{2}穿入 {3} mm，容差 {4}）：不能只看最终姿态判可装。",
            ["C-STAND-JOINT-PATH.3"]          = "承托板按所示轨迹装入时在「受载转回」段相碰（转角 {0}°，{1}与{2}穿入 {3} mm，容差 {4}）：不能只看最终姿态判可装。",
            ["N-STAND-JOINT-LEAN"]            = "设备重心投影在止肩后缘之前：受载会停在对齐槽轴的 {0}°，不是标注的 {1}°。",
            ["C-STAND-JOINT-FINAL"]           = "装好后承托板与底座穿插：{0}。",
            ["item.final"]                    = "{0}与{1}穿入 {2} mm",
            ["N-STAND-JOINT-WOBBLE"]          = "插接空载晃动约 {0}°（> {1}°）：可减小装配间隙或加深插入。",
            ["C-STAND-STABILITY"]             = "设备重心投影（均匀密度假设）落在{0}之外：明显失稳。",
            ["N-STAND-STABILITY-LOW"]         = "设备重心投影离{0}边缘只有 {1} mm（< {2}）。",
            ["N-STAND-DEF90"]                 = "完整支架 {0} 或某个打印件超出默认推荐 {1}：仍可生成、保存与普通导出；能否打印按设备另判。",
            ["N-STAND-TABLET-UNVERIFIED"]     = "限定小平板：{0}；质量与重心未知，触控与稳定未验证，不是通用平板支架。",
            ["N-STAND-TABLET-UNVERIFIED.2"]   = "限定小平板：{0}；质量 {1} g（用户输入，未验证），触控与稳定未验证，不是通用平板支架。",
            ["N-STAND-SCREEN-UNCHECKED"]      = "未输入有效屏幕区：前挡遮挡未检查（不代表不遮挡）。",
            ["N-STAND-CAM-UNCHECKED"]         = "未输入背面凸起：摄像头、支架环等局部凸起未纳入（参考设备背面按平面）。",
            ["N-STAND-FLEX-UNVERIFIED"]       = "已检查刚性部分：接头壳体在接合位、拔出全程（{0} mm）与退出位的扫掠；柔性线缆在拔插过程中的弯曲、下垂与手指操作空间未验证。",
            ["N-STAND-FLEX-UNVERIFIED.2"]     = "已检查刚性部分：接头壳体与硬护套在接合位、拔出全程（{0} mm）与退出位的扫掠；柔性线缆在拔插过程中的弯曲、下垂与手指操作空间未验证。",
            ["N-STAND-BEND-UNCHECKED"]        = "未输入护套与弯曲包络：线缆弯曲与手指插拔空间待确认（不是“通用接头全部通过”）。",
            ["N-STAND-BEND-UNCHECKED.2"]      = "端口在{0}：只检查接头与插拔行程，线缆下垂与弯曲未检查。"
        };

    /// <summary>
    /// Display names looked up by PartWork.Name through its Key; a part whose Key is missing here
    /// throws when its Name is read.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fragments { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["part.back"]       = "后承托板",
            ["part.back.L"]     = "后承托板（左）",
            ["part.back.R"]     = "后承托板（右）",
            ["part.ledge"]      = "托台",
            ["part.ledge.L"]    = "托台（左）",
            ["part.ledge.R"]    = "托台（右）",
            ["part.lip"]        = "前挡",
            ["part.lip.L"]      = "前挡（左）",
            ["part.lip.R"]      = "前挡（右）",
            ["part.ped"]        = "托台座",
            ["part.ped.L"]      = "托台座（左）",
            ["part.ped.R"]      = "托台座（右）",
            ["part.strut"]      = "后撑",
            ["part.strut.L"]    = "后撑（左）",
            ["part.strut.R"]    = "后撑（右）",
            ["part.beam"]       = "后部横梁",
            ["part.base"]       = "底座",
            ["part.base.L"]     = "底座（左）",
            ["part.base.R"]     = "底座（右）",
            ["part.plate"]      = "承托板",
            ["part.tongue.L"]   = "插舌（左）",
            ["part.tongue.R"]   = "插舌（右）",
            ["part.block"]      = "槽块",
            ["part.slotBack"]   = "槽后壁",
            ["part.slotFront"]  = "槽前壁",
            ["part.slotBottom"] = "槽底",
            ["rigid.seated"]    = "接头（接合位）",
            ["rigid.travel"]    = "接头退出扫掠",
            ["rigid.boot"]      = "护套（接合位）",
            ["rigid.bootSweep"] = "护套退出扫掠",
            ["flex.bend"]       = "使用位弯曲段",
            ["flex.cable"]      = "落桌线段",
            ["desk.connector"]  = "接头（接合位与拔出全程）",
            ["desk.boot"]       = "接头与硬护套（接合位与拔出全程）",
            ["desk.bootBend"]   = "接头与硬护套（接合位与拔出全程）及使用位线缆弯曲",
            ["role.body"]       = "支架主体",
            ["role.plate"]      = "承托板",
            ["role.base"]       = "插接底座",
            ["side.L"]          = "左",
            ["side.R"]          = "右",
            ["basis.pads"]      = "脚垫接触点",
            ["basis.base"]      = "底座实际接触面",
            ["scope.within"]    = "示意范围内（宽 ≤ 150、高 ≤ 215、厚 ≤ 12）",
            ["scope.beyond"]    = "超出本预设示意范围",
            ["cur.bottom"]      = "当前下边缘",
            ["cur.top"]         = "当前上边缘",
            ["cur.right"]       = "当前右侧",
            ["cur.left"]        = "当前左侧",
            ["phase.descend"]   = "下降",
            ["phase.seat"]      = "贴面后移",
            ["phase.lean"]      = "受载转回"
        };

    /// <summary>
    /// Computes the axis-aligned bounds of the placed parts. The two prism kinds put their
    /// extrusion range and polygon coordinates on different axes.
    /// </summary>
    private static DeviceStandEnvelope EnvelopeOf(IEnumerable<PartWork> parts)
    {
        // The starting values are far outside any real size, so the first point replaces them.
        // With no parts, or parts without points, the mins stay 1e9 and the maxes stay -1e9.
        double ax = 1e9, bx = -1e9, ay = 1e9, by = -1e9, az = 1e9, bz = -1e9;
        foreach (var k in parts)
        {
            // For an Xp part, W0..W1 lies along x, and the polygon's X and Y are the y and z
            // coordinates. For example, W0 = -10, W1 = 10 and points (0,5), (20,5), (20,40) give x
            // -10..10, y 0..20 and z 5..40.
            if (k.Kind == DeviceStandSolidKind.Xp)
            {
                ax = System.Math.Min(ax, k.W0);
                bx = System.Math.Max(bx, k.W1);
                foreach (var q in k.World)
                {
                    ay = System.Math.Min(ay, q.X);
                    by = System.Math.Max(by, q.X);
                    az = System.Math.Min(az, q.Y);
                    bz = System.Math.Max(bz, q.Y);
                }
            }
            else
            {
                // For a Zp part, W0..W1 lies along z, and the polygon's X and Y are x and y.
                az = System.Math.Min(az, k.W0);
                bz = System.Math.Max(bz, k.W1);
                foreach (var q in k.World)
                {
                    ax = System.Math.Min(ax, q.X);
                    bx = System.Math.Max(bx, q.X);
                    ay = System.Math.Min(ay, q.Y);
                    by = System.Math.Max(by, q.Y);
                }
            }
        }

        // Arguments go in min/max pairs per axis: x, then y, then z.
        return new DeviceStandEnvelope(ax, bx, ay, by, az, bz);
    }

    /// <summary>
    /// Formats a value as a whole count of thousandths, for example 0.0127 → 12.7 → "13".
    /// </summary>
    internal static string MilliText(double v)
    {
        // Math.Round defaults to round-half-to-even, so exact midpoints go to the even neighbour.
        var s = System.Math.Round(v * 1000).ToString("0", CultureInfo.InvariantCulture);
        // Small negatives such as -0.0004 round to negative zero, which formats as "-0"; it is
        // shown as "0" instead.
        return s == "-0" ? "0" : s;
    }

    /// <summary>
    /// One prism-shaped piece of the stand. Poly and A0..A1 are its local outline and extrusion
    /// range; World and W0..W1 are the placed copy. Role and Tag label it, Key selects its display
    /// name, and Rect is set only when XpRect built it.
    /// </summary>
    private sealed class PartWork
    {
        public required string Role;
        public required string Tag;
        public required string Key;
        public required DeviceStandSolidKind Kind;
        public required CadVector2[] Poly;
        public required double A0;
        public required double A1;
        public DeviceStandLocalRect? Rect;
        public bool Cut;
        public double W0;
        public double W1;
        public List<DeviceStandPocket> Pockets { get; } = new();
        public CadVector2[] World = System.Array.Empty<CadVector2>();
        public string Name => Fragments[Key];

        /// <summary>
        /// Builds the prism from the local outline: an x-prism when Kind is Xp, otherwise a
        /// z-prism.
        /// </summary>
        public DeviceStandSolid LocalSolid()
        {
            return Kind == DeviceStandSolidKind.Xp
                ? DeviceStandSolid.XPrism(Poly, A0, A1)
                : DeviceStandSolid.ZPrism(Poly, A0, A1);
        }

        /// <summary>
        /// Same kind choice, but uses World and W0..W1. World starts as an empty array and W0/W1 as
        /// 0 until something places the part.
        /// </summary>
        public DeviceStandSolid WorldSolid()
        {
            return Kind == DeviceStandSolidKind.Xp
                ? DeviceStandSolid.XPrism(World, W0, W1)
                : DeviceStandSolid.ZPrism(World, W0, W1);
        }

        /// <summary>
        /// Keeps identity and local geometry only. W0, W1, World and Pockets come back at their
        /// defaults, so the copy must be placed again. Poly is the same array object, not a clone.
        /// </summary>
        public PartWork Copy()
        {
            return new PartWork
            {
                Role = Role,
                Tag = Tag,
                Key = Key,
                Kind = Kind,
                Poly = Poly,
                A0 = A0,
                A1 = A1,
                Rect = Rect,
                Cut = Cut
            };
        }
    }

    /// <summary>
    /// Scratch record for the charging path: the port, connector and boot sizes, relative boxes,
    /// bend points, environment boxes and collisions found. Port, SeatedRel and TravelRel must be
    /// given when it is created; Exit starts as "front".
    /// </summary>
    private sealed class ChargeWork
    {
        public required DeviceStandPort Port;
        public double Width;
        public double Thickness;
        public double Length;
        public double Travel;
        public double Cable;
        public bool Along;
        public double Clearance;
        public double Desk;
        public double BootLength;
        public double BootDiameter;
        public double BendRadius;
        public bool BootOn;
        public bool BendChecked;
        public CadVector3 Axis;
        public CadVector3 PortRel;
        public required DeviceStandBox SeatedRel;
        public required DeviceStandBox TravelRel;
        public DeviceStandBox BootRel;
        public DeviceStandBox BootSweepRel;
        public CadVector3 EndRel;
        public double BendDrop;
        public string Exit = "front";
        public double NeedZ;
        public double ChannelBase;
        public double BendLowZ;
        public double CableYEnd;
        public (double A, double B, double? C)? BaseCut;
        public List<(string Tag, DeviceStandBox Box)> Env { get; } = new();
        public List<CadVector3> BendPoints { get; } = new();
        public List<DeviceStandChargeHit> Hits { get; } = new();
    }

    /// <summary>
    /// Scratch record for the joint: its dimensions, tongue and slot segments, the insertion path
    /// steps with the first colliding one, final overlaps, and fit values keyed with ordinal
    /// comparison.
    /// </summary>
    private sealed class JointWork
    {
        public double Tp;
        public double Dj;
        public double Lins;
        public double EEnd;
        public double Wt;
        public double Ct;
        public double Dx;
        public double Wb;
        public double Bh;
        public double DAlpha;
        public double SBottom;
        public CadVector2 D2;
        public CadVector2 N2;
        public List<DeviceStandSegment> Tongues { get; } = new();
        public List<DeviceStandSegment> Slots { get; } = new();
        public List<DeviceStandInsertStep> Path { get; } = new();
        public DeviceStandInsertStep? FirstHit;
        public double PathWorst;
        public double FrontGap;
        public List<string> Final { get; } = new();
        public Dictionary<string, string> FitValues { get; } = new(StringComparer.Ordinal);
        public string FitFingerprint = "";
        public bool LeanBack;
        public CadVector2 Pivot;
        public CadVector2 PivotLocal;
    }

    /// <summary>求值期间共享的工作表。</summary>
    private sealed partial class Work
    {
        /// <summary>
        /// The constructor runs after the field initializers, so these assignments set the starting
        /// state. Half starts as NaN and stays NaN unless Setup takes its single-band branch.
        /// ChargingState starts "off" and ScreenCheck starts "unchecked".
        /// </summary>
        public Work(IReadOnlyDictionary<string, TemplateParameterValue> values)
        {
            V = values;
            Issues = new List<TemplateValidationIssue>();
            Contexts = new List<DeviceStandIssueContext>();
            Notes = new List<DeviceStandNote>();
            Parts = new List<PartWork>();
            BaseRects = new List<(string, double, double, double, double)>();
            Pockets = new List<DeviceStandPocket>();
            Bands = new List<(double, double, string)>();
            S = "";
            Usage = "";
            Orient = "";
            Half = double.NaN;
            ScreenCheck = "unchecked";
            Back = new List<DeviceStandSegment>();
            Ledge = new List<DeviceStandSegment>();
            Lip = new List<DeviceStandSegment>();
            DevicePen = new List<(string Part, double Pen)>();
            Connectivity = new Dictionary<string, IReadOnlyList<IReadOnlyList<string>>>(StringComparer.Ordinal);
            MemberEnvelopes = new Dictionary<string, DeviceStandEnvelope>(StringComparer.Ordinal);
            MemberDims = new Dictionary<string, double[]>(StringComparer.Ordinal);
            DeviceEnvelope = System.Array.Empty<double>();
            ChargingState = "off";
        }

        /// <summary>
        /// The parameter values that every read in Setup goes through; this class never replaces
        /// them.
        /// </summary>
        public IReadOnlyDictionary<string, TemplateParameterValue> V { get; }
        public List<TemplateValidationIssue> Issues { get; }
        public List<DeviceStandIssueContext> Contexts { get; }
        public List<DeviceStandNote> Notes { get; }
        /// <summary>
        /// Settable so the whole part list can be swapped, unlike the other collections.
        /// </summary>
        public List<PartWork> Parts { get; set; }

        /// <summary>
        /// Issues and Contexts are appended together, so index i in both always refers to the same
        /// issue. A missing context is stored as an empty one (null, 0, 0, null) to keep the lists
        /// aligned.
        /// </summary>
        public void Issue(string field, string code, string message,
            DeviceStandIssueContext? context = null)
        {
            Issues.Add(new TemplateValidationIssue(field, code, message));
            Contexts.Add(context ?? new DeviceStandIssueContext(null, 0, 0, null));
        }

        /// <summary>
        /// Notes go to their own list and never affect Has.
        /// </summary>
        public void Note(string field, string code, string message) =>
            Notes.Add(new DeviceStandNote(field, code, message));

        /// <summary>
        /// A linear scan by code over Issues only; notes are not searched.
        /// </summary>
        public bool Has(string code) => Issues.Any(i => i.Code == code);

        internal string S = "", Usage = "", Orient = "";
        internal double A, Ca, Sa, T, Gap, G, Tb, Tl, Hl, Tlip, Ls, Ts, Half = double.NaN, Wtot;
        internal DeviceStandPose Dp;
        internal CadVector2 Nn, Dd;
        /// <summary>
        /// Declared non-null but starts null, so J must be assigned before any code reads it.
        /// </summary>
        internal JointWork J = null!;
        internal ChargeWork? C;
        internal double ZMin, LiftReq, Lift, ZB, PadExp, YF, YB, Depth, DepthAuto, YMid, ZOff;
        internal bool PadOn, PadUse;
        internal CadVector3 ComLocal, Com;
        internal (double A, CadVector2 At, double Points, double H, double SMin, double SMax)? StrutWork;
        internal (double Width, double Height)? BeamWork;
        internal List<(string, double, double, double, double)> BaseRects = new();
        internal List<DeviceStandPocket> Pockets = new();
        internal List<(double X0, double X1, string Label)> Bands = new();
        internal DeviceStandBox DeviceBox, CamBox;
        internal DeviceStandRect? Screen;
        internal DeviceStandCam? Cam;
        internal string ScreenCheck = "unchecked";
        internal List<DeviceStandSegment> Back = new(), Ledge = new(), Lip = new();
        internal double BackLength, LedgeTotal;
        internal double? GMeasured;
        internal DeviceStandStability? Stability;
        internal DeviceStandEnvelope? Envelope;
        internal double[] DeviceEnvelope = System.Array.Empty<double>();
        internal Dictionary<string, IReadOnlyList<IReadOnlyList<string>>> Connectivity = new(StringComparer.Ordinal);
        internal Dictionary<string, DeviceStandEnvelope> MemberEnvelopes = new(StringComparer.Ordinal);
        internal Dictionary<string, double[]> MemberDims = new(StringComparer.Ordinal);
        internal List<(string Part, double Pen)> DevicePen = new();
        internal bool WithinDefault;
        internal bool? TabletWithin;
        internal string ChargingState = "off";

        /// <summary>
        /// Set only at the end of Setup, so it stays false if any parameter read there throws.
        /// </summary>
        internal bool Ready;

        /// <summary>
        /// Reads the structure, usage, orientation, angle and thicknesses from V and derives the
        /// direction vectors and width bands. It must run before P, Prel, Pw, Xp or XpRect are
        /// used.
        /// </summary>
        internal void Setup()
        {
            S = DeviceStandParameterResolver.E(V, "struct");
            Usage = DeviceStandParameterResolver.E(V, "usage");
            Orient = DeviceStandParameterResolver.E(V, "orient");
            // Ca and Sa below are the cosine and sine of this value, and all of the geometry
            // helpers use them.
            A = DeviceStandParameterResolver.N(V, "ang") * Rad;
            Ca = System.Math.Cos(A);
            Sa = System.Math.Sin(A);
            Dp = DeviceStandFrames.Pose(DeviceStandParameterResolver.N(V, "dW"), DeviceStandParameterResolver.N(V, "dH"),
                DeviceStandParameterResolver.N(V, "dT"), Orient);
            // T comes from the posed device rather than straight from dT, so the orientation
            // decides which dimension is used as the thickness.
            T = Dp.T;
            Gap = DeviceStandParameterResolver.N(V, "gap");
            // G is the device thickness plus the gap parameter, for example 8 + 0.6 = 8.6.
            G = T + Gap;
            Tb = DeviceStandParameterResolver.N(V, "tb");
            Tl = DeviceStandParameterResolver.N(V, "tl");
            Hl = DeviceStandParameterResolver.N(V, "hl");
            Tlip = DeviceStandParameterResolver.N(V, "tlip");
            Ls = DeviceStandParameterResolver.N(V, "Ls");
            // Only structure "S03" reads its thickness from "tp"; every other structure reads
            // "ts".
            Ts = S == "S03" ? DeviceStandParameterResolver.N(V, "tp") : DeviceStandParameterResolver.N(V, "ts");
            // Dd = (cos A, sin A) and Nn = (-sin A, cos A) are perpendicular unit vectors; Nn is
            // Dd turned a quarter turn counter-clockwise.
            Dd = new CadVector2(Ca, Sa);
            Nn = new CadVector2(-Sa, Ca);
            // "S02" has two bands of width ws2 centred at ±cc/2, and Wtot spans from the outer
            // edge of one band to the other. For example, cc = 80 and ws2 = 20 give L = -50..-30,
            // R = 30..50 and Wtot = 100.
            if (S == "S02")
            {
                var cc = DeviceStandParameterResolver.N(V, "cc");
                var ws2 = DeviceStandParameterResolver.N(V, "ws2");
                Bands.Add((-cc / 2 - ws2 / 2, -cc / 2 + ws2 / 2, "L"));
                Bands.Add((cc / 2 - ws2 / 2, cc / 2 + ws2 / 2, "R"));
                Wtot = cc + ws2;
            }
            else
            {
                // Every other structure has one unlabelled band centred on 0 with total width Ws.
                Half = DeviceStandParameterResolver.N(V, "Ws") / 2;
                Bands.Add((-Half, Half, ""));
                Wtot = DeviceStandParameterResolver.N(V, "Ws");
            }

            Ready = true;
        }

        /// <summary>
        /// Maps local coordinates to the plane as s·Dd + n·Nn, then adds ZB to the second
        /// coordinate. With A = 90°, this gives P(n, s) = (-n, ZB + s).
        /// </summary>
        internal CadVector2 P(double n, double s) => new(s * Ca - n * Sa, ZB + s * Sa + n * Ca);

        /// <summary>
        /// The same mapping as P, with z0 in place of ZB.
        /// </summary>
        internal CadVector2 Prel(double n, double s, double z0) => new(s * Ca - n * Sa, z0 + s * Sa + n * Ca);

        /// <summary>
        /// The P point shifted by -YMid on the first coordinate and +ZOff on the second.
        /// </summary>
        internal CadVector2 Pw(double n, double s)
        {
            var q = P(n, s);
            return new CadVector2(q.X - YMid, q.Y + ZOff);
        }

        /// <summary>
        /// Adds an x-extruded part; outlines that collapse to nothing are dropped without any issue
        /// being recorded.
        /// </summary>
        internal void Xp(string role, string tag, string key, IReadOnlyList<CadVector2> yz,
            double x0, double x1, DeviceStandLocalRect? rect = null)
        {
            // Ranges narrower than 1e-6, including reversed ones, give no part.
            if (x1 - x0 < 1e-6)
            {
                return;
            }

            // After Clean, fewer than three points or an area below Epsilon means the outline has
            // no real extent.
            var q = DeviceStandConvex.Clean(yz);
            if (q.Length < 3 || System.Math.Abs(DeviceStandConvex.Area(q)) < Epsilon)
            {
                return;
            }

            // The outline is reversed in place so every stored Poly has a positive signed area,
            // whichever winding the caller used.
            if (DeviceStandConvex.Area(q) < 0)
            {
                System.Array.Reverse(q);
            }

            Parts.Add(new PartWork
            {
                Role = role,
                Tag = tag,
                Key = key,
                Kind = DeviceStandSolidKind.Xp,
                Poly = q,
                A0 = x0,
                A1 = x1,
                Rect = rect
            });
        }

        /// <summary>
        /// The four corners are mapped through P in the order (n0,s0), (n1,s0), (n1,s1), (n0,s1),
        /// and the local bounds are kept as Rect. Swapped bounds still work, because Xp fixes the
        /// winding. A zero-width side makes the area too small, so no part is added.
        /// </summary>
        internal void XpRect(string role, string tag, string key, double n0, double n1, double s0, double s1,
            double x0, double x1) =>
            Xp(role, tag, key, new[] { P(n0, s0), P(n1, s0), P(n1, s1), P(n0, s1) }, x0, x1,
                new DeviceStandLocalRect(n0, n1, s0, s1));

        /// <summary>
        /// Adds a z-extruded part. It uses the same clean, area and winding steps as Xp, but has no
        /// range-width check and never sets Rect.
        /// </summary>
        internal void Zp(string role, string tag, string key, IReadOnlyList<CadVector2> xy, double z0, double z1)
        {
            var q = DeviceStandConvex.Clean(xy);
            if (q.Length < 3 || System.Math.Abs(DeviceStandConvex.Area(q)) < Epsilon)
            {
                return;
            }

            if (DeviceStandConvex.Area(q) < 0)
            {
                System.Array.Reverse(q);
            }

            Parts.Add(new PartWork
            {
                Role = role,
                Tag = tag,
                Key = key,
                Kind = DeviceStandSolidKind.Zp,
                Poly = q,
                A0 = z0,
                A1 = z1
            });
        }
    }
}
