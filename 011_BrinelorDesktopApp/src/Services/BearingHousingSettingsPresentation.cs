/*
 * Declares, once as a static property, the settings layout for the bearing housing template: three
 * tabs, each split into ordered groups of fields keyed by parameter id. Helper builders fill the
 * groups in two ways. Some fields come from BearingHousingTemplateDefinition: numeric fields
 * picked by tab and group, snapshot keys and record keys. Others are choice fields whose label
 * tables map stored codes to display text. TabOf and GroupOf look up, for a parameter id, where
 * that id sits in the finished layout by asking the layout itself.
 */
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.Services;

public static class BearingHousingSettingsPresentation
{
	/// <summary>
	/// Each label table maps a stored code (the dictionary key) to the text shown for it, so a new
	/// stored option needs its entry added to the matching table to get a label here.
	/// </summary>
	private static readonly Dictionary<string, string> StructureLabels = new()
	{
		["S01"] = "S01 立式整体座",
		["S02"] = "S02 法兰座",
		["S03"] = "S03 分体座",
	};

	private static readonly Dictionary<string, string> SpecModeLabels = new() { ["custom"] = "自定义尺寸", ["spec"] = "已有规格快照" };
	private static readonly Dictionary<string, string> SourceLabels = new()
	{
		["demo"] = "虚拟算例",
		["meas"] = "用户提供的测量",
		["unk"] = "资料未知",
		["unrec"] = "来源未记录／待确认",
	};

	private static readonly Dictionary<string, string> OutsideLabels = new()
	{
		["forbid"] = "资料写明禁止接触",
		["unk"] = "资料未说明",
	};

	private static readonly Dictionary<string, string> FitModeLabels = new()
	{
		["clear"] = "间隙候选",
		["zero"] = "名义接触",
		["press"] = "过盈候选",
	};

	private static readonly Dictionary<string, string> FrontLabels = new() { ["none"] = "只有后肩", ["ret"] = "轴向限位盖" };
	private static readonly Dictionary<string, string> MountPatternLabels = new() { ["2"] = "两孔", ["4"] = "四孔" };
	private static readonly Dictionary<string, string> FlangePatternLabels = new() { ["4"] = "四孔 (±px, ±pz)", ["2"] = "二孔 (±px, 0)" };
	private static readonly Dictionary<string, string> MountScopeLabels = new() { ["in"] = "计入成品", ["out"] = "随外部工件" };
	private static readonly Dictionary<string, string> ToolLabels = new() { ["demo"] = "DEMO-T 虚拟包络", ["unk"] = "未知" };
	private static readonly Dictionary<string, string> MaterialLabels = new()
	{
		["PLA"] = "PLA",
		["PETG"] = "PETG",
		["ABS"] = "ABS",
		["other"] = "其它（在工艺说明里写明）",
	};

	private static readonly Dictionary<string, string> RecordStateLabels = new() { ["none"] = "未链接", ["rec"] = "已链接" };

	/// <summary>
	/// Selects every entry of BearingHousingTemplateDefinition.Fields whose Tab and Group both
	/// match, keeping their order, and wraps each key in a field with default settings. For
	/// example, Numbers("seat", "flange") yields the flange numbers, so a new numeric parameter
	/// appears in a group once Fields gives it that tab and group.
	/// </summary>
	private static IEnumerable<TemplateSettingsField> Numbers(string tab, string group) =>
		BearingHousingTemplateDefinition.Fields
			.Where(f => f.Tab == tab && f.Group == group)
			.Select(f => new TemplateSettingsField(f.Key));

	/// <summary>
	/// Every choice field is built with the same editor, number and flag arguments; only the key
	/// and its label table vary.
	/// </summary>
	private static TemplateSettingsField Choice(string key, IReadOnlyDictionary<string, string> labels) =>
		new(key, TemplateSettingsEditor.Default, 4, labels, true);

	/// <summary>
	/// Keeps the key in the group's field list while marking it hidden.
	/// </summary>
	private static TemplateSettingsField Hidden(string key) => new(key, IsHidden: true);

	/// <summary>
	/// Builds one record kind's fields in a fixed order: the hidden state choice kind.st (labelled
	/// by RecordStateLabels), then the record text keys, then the hidden suffix keys, then the
	/// hidden history key.
	/// </summary>
	private static IEnumerable<TemplateSettingsField> Record(string kind)
	{
		List<TemplateSettingsField> fields =
		[
			new(kind + ".st", ChoiceLabels: RecordStateLabels, IsHidden: true),
		];
		// Only keys that begin with kind plus a dot are taken, so kind "ck" picks "ck.note" but
		// not a key of a kind such as "ckx". Keys ending in .obs or .lim, plus ck.note alone, get
		// a multiline text editor; all other keys get the default editor.
		fields.AddRange(BearingHousingTemplateDefinition.RecordTextKeys
			.Where(k => k.StartsWith(kind + ".", StringComparison.Ordinal))
			.Select(k =>
				k.EndsWith(".obs", StringComparison.Ordinal) || k.EndsWith(".lim", StringComparison.Ordinal) || k == "ck.note"
					? new TemplateSettingsField(k, Editor: TemplateSettingsEditor.MultilineText)
					: new TemplateSettingsField(k)));
		// Each shared suffix becomes a hidden key for this kind, e.g. kind "pr" with a suffix s
		// gives "pr." + s.
		fields.AddRange(BearingHousingTemplateDefinition.RecordHiddenSuffixes.Select(s => Hidden(kind + "." + s)));
		// The history key is taken from RecordHistoryKey rather than built from a suffix, and it
		// is always appended last.
		fields.Add(Hidden(BearingHousingTemplateDefinition.RecordHistoryKey(kind)));
		return fields;
	}

	/// <summary>
	/// Every tab opens with the same three groups, none holding fields. The tab id is appended to
	/// each group id so the ids differ across tabs, for example issues-brg and issues-seat.
	/// </summary>
	private static IEnumerable<TemplateSettingsGroup> Top(string tab) =>
	[
		new("issues-" + tab, "需要处理", [], false, "issues", true),
		new("tips-" + tab, "提示（不阻止）", [], false, "tips", true),
		new("identity-" + tab, "生成身份", [], false, "identity", true),
	];

	/// <summary>
	/// Built once when the class is first used. Group order within each tab follows the list order
	/// here, and groups given an empty field list hold no parameters of their own.
	/// </summary>
	public static TemplateSettingsPresentation Definition { get; } = new(
		"Design.BearingHousing",
		[
			new(
				"brg", "结构与轴承",
				[
					.. Top("brg"),
					new(
						"style", "结构（三种基础结构；同一个模板，不另算系列）",
						[Choice("structure", StructureLabels)],
						false, "style-readout", false),
					new(
						"brg", "轴承来源与尺寸",
						[
							Choice("spec.mode", SpecModeLabels),
							Hidden("spec.ref"),
							.. BearingHousingTemplateDefinition.SnapshotKeys.Select(Hidden),
							Choice("brg.src", SourceLabels),
							.. Numbers("brg", "brg"),
							new("brg.note"),
							new("brg.meas"),
						],
						false, "brg-readout", false),
					new(
						"contact", "端面接触与避让资料（允许被肩／盖作用的环带；须落在真实端面 d/2…D/2 内）",
						[
							Choice("brg.cr.src", SourceLabels),
							new("brg.cr.ri"),
							new("brg.cr.ro"),
							Choice("brg.cr.out", OutsideLabels),
							Choice("brg.cf.src", SourceLabels),
							new("brg.cf.ri"),
							new("brg.cf.ro"),
							Choice("brg.cf.out", OutsideLabels),
						],
						false, "contact-readout", false),
					new(
						"tol", "尺寸误差（只在资料支持时填写）",
						[.. Numbers("brg", "tol")],
						true, "tol-readout", false),
					new(
						"preset", "候选预设（换预设先列出变化）",
						[Hidden("preset")],
						true, "preset", true),
					new(
						"sum", "成品摘要 · 状态分开",
						[],
						false, "summary", true),
				]),
			new(
				"seat", "座体与安装",
				[
					.. Top("seat"),
					new(
						"seat", "座孔与后肩（后肩工作面 Y＝0；座孔 Y＝0…Lseat）",
						[
							.. Numbers("seat", "seat"),
							Hidden("sh.on"),
							new("seat.lip.on"),
						],
						false, "seat-readout", false),
					new(
						"front", "前限位",
						[Choice("fr.mode", FrontLabels), .. Numbers("seat", "front")],
						false, "front-readout", false),
					new(
						"retfix", "限位盖连接（螺钉用途、数量、方向与装入顺序）",
						[.. Numbers("seat", "retfix")],
						false, "retfix-readout", false),
					new(
						"base", "底脚与中心高（安装底面 Z＝0，轴心 Z＝Hc）",
						[.. Numbers("seat", "base")],
						false, "base-readout", false),
					new(
						"flange", "法兰（安装面 Y＝−tR，与后肩背面共面；中心高休眠）",
						[.. Numbers("seat", "flange"), Choice("fl.pat", FlangePatternLabels)],
						false, "flange-readout", false),
					new(
						"mount", "安装孔与紧固件（座体安装螺钉、工具接近）",
						[Choice("mnt.pat", MountPatternLabels), .. Numbers("seat", "mount"), Choice("hw.tool", ToolLabels)],
						false, "mount-readout", false),
					new(
						"split", "分体合缝与连接（下座＋上盖；上盖是必需成员）",
						[.. Numbers("seat", "split")],
						false, "split-readout", false),
					new(
						"env", "成品范围与参考（角色与显隐不能改变成品定义）",
						[
							Choice("env.mount", MountScopeLabels),
							new("env.mountWhy"),
							new("env.shaft.use"),
							new("env.shaft.prod"),
							.. Numbers("seat", "env"),
						],
						false, "env-readout", false),
					new(
						"sum-seat", "成品摘要 · 状态分开",
						[],
						true, "summary", true),
				]),
			new(
				"fit", "配合与检查",
				[
					.. Top("fit"),
					new(
						"fit", "座孔配合（直径语义：Dseat＝D＋ΔD）",
						[Choice("fit.mode", FitModeLabels), .. Numbers("fit", "fit")],
						false, "fit-readout", false),
					new(
						"j03", "J03 配合档与验证证据",
						[Hidden("j03.ref")],
						false, "j03-readout", false),
					new(
						"proc", "工艺条件（与 J03 档比对；不改几何）",
						[Choice("proc.mat", MaterialLabels), Hidden("proc.dev"), .. Numbers("fit", "proc")],
						true, "proc-readout", false),
					new(
						"path", "装入与紧固路径（每步沿轴直线平移；全程结论来自解析区间）",
						[],
						false, "path-readout", false),
					new(
						"status", "软件检查（G F P S M J R 分层；不合成总绿灯）",
						[],
						false, "status-readout", false),
					new(
						"bom", "打印件与另备件清单（Print／Purchased／Reference）",
						[],
						true, "bom-readout", false),
					new(
						"out", "逐成员输出姿态与设备（推荐姿态是候选，待切片确认）",
						[Hidden("out.body"), Hidden("out.ret"), Hidden("out.cap")],
						true, "pose-readout", false),
					new("out-ret", "轴向限位盖 · 输出姿态", [], true, "pose-ret", false),
					new("out-cap", "分体上盖 · 输出姿态", [], true, "pose-cap", false),
					new(
						"ck", "软件检查记录（当时的结论与条件快照）",
						[.. Record("ck")],
						true, "ck-record", false),
					new(
						"pr", "实际打印记录（可选链接）",
						[.. Record("pr")],
						true, "pr-record", false),
					new(
						"as", "实际装配／试配记录（可选链接）",
						[.. Record("as")],
						true, "as-record", false),
					new(
						"us", "使用／转动／保持观察（可选链接；不推导承载或寿命）",
						[.. Record("us")],
						true, "us-record", false),
					new(
						"sum-fit", "成品摘要 · 状态分开",
						[],
						true, "summary", true),
				]),
		]);

	/// <summary>
	/// Returns the first element of the location that Definition reports for the id, which is the
	/// tab id.
	/// </summary>
	public static string TabOf(string parameterId) => Definition.Locate(parameterId).Item1;

	/// <summary>
	/// Returns the second element, the group id; calling both TabOf and GroupOf for one id runs the
	/// lookup twice.
	/// </summary>
	public static string GroupOf(string parameterId) => Definition.Locate(parameterId).Item2;
}
