/*
 * Builds the output condition for one export or slice of a bearing housing and turns it into
 * manifest, bill-of-materials and history text. Build places each selected member's mesh under its
 * output transform, checks the placed envelope against the device volume and the engineering size
 * policy, and stores the members with a fit condition for the current device and body direction,
 * next to the project-level fit fingerprint and J03 state. ManifestFile, ManifestBom and Entry
 * read a built context, and SummaryLine renders a stored entry back into one line. Every
 * user-facing string goes through T, which looks up a key in the fixed Phrases table.
 */
using System.Globalization;
using System.Security.Cryptography;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// All seven properties are required and init-only, so an object initializer must set every one, as
/// Build does.
/// </summary>
public sealed record BearingHousingOutputContext
{
    public required BearingHousingOutputMode Mode { get; init; }
    public required BearingHousingOutputDevice Device { get; init; }
    public required IReadOnlyList<BearingHousingOutputMember> Members { get; init; }
    public required string Direction { get; init; }
    public required BearingHousingOutputFit Fit { get; init; }
    /// <summary>
    /// The project fingerprint and project J03 come from the spec alone and sit beside Fit so the
    /// manifest can report both conditions and flag when they differ.
    /// </summary>
    public required string ProjectFitFingerprint { get; init; }
    public required BearingHousingJ03Result ProjectJ03 { get; init; }

    /// <summary>
    /// These pass through to Fit, so they describe this output's device and direction, not the
    /// project settings; a null FitFingerprint is reported in the manifest as not generated.
    /// </summary>
    public BearingHousingOutputCondition Condition => Fit.Condition;
    public BearingHousingJ03Result J03 => Fit.J03;
    public string? FitFingerprint => Fit.FitFingerprint;
    public string? ComparedScope => BearingHousingParameterResolver.ComparedScope(Fit.J03);
    /// <summary>
    /// All is true on an empty list, so a context with no members counts as fitting.
    /// </summary>
    public bool AllFit => Members.All(m => m.Fits);
    /// <summary>整体导出的输出尺寸门禁：未做尺寸检查的成员视为通过。</summary>
    public bool SizeOk => Members.All(m => m.Size?.Ok != false);
    /// <summary>
    /// Export only needs the size gate, while slicing also needs every member's envelope to fit the
    /// device; with no members both are true.
    /// </summary>
    public bool CanExport => SizeOk;
    public bool CanSlice => SizeOk && AllFit;

    /// <summary>
    /// Matches the role by exact ordinal string equality and returns null when the role is absent;
    /// ManifestFile and Entry turn that null into an ArgumentException.
    /// </summary>
    public BearingHousingOutputMember? Member(string role)
        => Members.FirstOrDefault(m => m.Role == role);

    /// <summary>本次输出固定短语。</summary>
    public static string T(string key, params object[] args)
    {
        // First throws when the key is not in Phrases, and keys are case-sensitive. Without
        // arguments the phrase is returned unformatted; with arguments string.Format uses the
        // invariant culture, so decimal points stay fixed.
        var text = Phrases.First(p => p.Key == key).Text;
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    /// <summary>主入口：逐成员求变换并求包络，再做放得下判定，得出一条本次输出条件。</summary>
    public static BearingHousingOutputContext Build(
        BearingHousingSpec spec,
        IReadOnlyDictionary<string, BearingHousingSolidResult> solids,
        IReadOnlyDictionary<string, string> poses,
        string bodyPoseId,
        BearingHousingOutputMode mode,
        BearingHousingOutputDevice device,
        BearingHousingFitProfile profile,
        BearingHousingFitServiceStatus service,
        IReadOnlyDictionary<string, IReadOnlyList<double>>? editMatrices = null)
    {
        // Only these references are checked here; the overload taking roles relies on this set for
        // solids, device and service.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(solids);
        ArgumentNullException.ThrowIfNull(poses);
        ArgumentNullException.ThrowIfNull(bodyPoseId);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(service);

        // The body transform is resolved even when body is not a selected member, because its
        // direction feeds the fit condition; a body edit matrix, if given, is applied first.
        var direction = BearingHousingOutput.Transform(
            spec, "body", bodyPoseId,
            editMatrices?.GetValueOrDefault("body")).Direction;
        var members = new List<BearingHousingOutputMember>();
        // Members follow spec order, not dictionary order, and only roles that have a pose are
        // output.
        foreach (var role in spec.Members.Where(poses.ContainsKey))
        {
            // A missing solid or an empty mesh aborts the whole build, so no context is ever
            // returned with some members left out.
            if (!solids.TryGetValue(role, out var solid) || solid.Mesh.Vertices.Length == 0)
                throw new ArgumentException($"成员 {role} 没有生成网格：不能建立本次输出条件。", nameof(solids));
            var transform = BearingHousingOutput.Transform(
                spec, role, poses[role], editMatrices?.GetValueOrDefault(role));
            // Place applies the transform to the mesh, so the envelope reflects the rotated
            // geometry rather than the modelled axes.
            var placement = BearingHousingOutput.Place(solid.Mesh, transform);
            // The size check runs only when the policy covers this template; otherwise size stays
            // null, which SizeOk treats as a pass.
            var size = EngineeringSizePolicy.AppliesTo("engineering-parts.bearing-housing")
                ? EngineeringSizePolicy.Check(EngineeringSizeScope.Member, role, placement.Envelope)
                : null;
            // The fits flag comes from the device volume. The output-pose fingerprint mixes pose
            // id, device target, mesh signature and matrix, while the project pose fingerprint
            // depends on the spec only.
            members.Add(new BearingHousingOutputMember(
                role, BearingHousingTemplateDefinition.RoleName(role, spec.Structure),
                solid.Signature, placement, device.Fits(placement.Envelope), size,
                BearingHousingParameterResolver.OutputPoseFingerprint(
                    spec, role, transform.PoseId, device.Target, solid.Signature, transform.Matrix),
                BearingHousingParameterResolver.PoseFingerprint(spec, role)));
        }
        // Foreign roles are checked only after the loop, so a missing mesh is reported before an
        // unknown role. The message lists every foreign role joined with "、".
        if (poses.Keys.Any(r => !spec.Members.Contains(r)))
            throw new ArgumentException(
                "本次所选成员不属于当前结构：" + string.Join("、", poses.Keys.Where(r => !spec.Members.Contains(r))),
                nameof(poses));
        // Fit uses this output's device target and direction, whereas ProjectJ03 is evaluated
        // against the spec's own J03 reference.
        return new BearingHousingOutputContext
        {
            Mode = mode,
            Device = device,
            Members = members,
            Direction = direction,
            Fit = BearingHousingParameterResolver.OutputFit(spec, device.Target, direction, profile, service),
            ProjectFitFingerprint = BearingHousingParameterResolver.FitFingerprint(spec),
            ProjectJ03 = BearingHousingParameterResolver.J03State(spec, spec.J03Reference, profile, service)
        };
    }

    /// <summary>按角色集合求条件：各成员与座体取本模式的默认姿态。</summary>
    public static BearingHousingOutputContext Build(
        BearingHousingSpec spec,
        IReadOnlyDictionary<string, BearingHousingSolidResult> solids,
        IEnumerable<string> roles,
        BearingHousingOutputMode mode,
        BearingHousingOutputDevice device,
        BearingHousingFitProfile profile,
        BearingHousingFitServiceStatus service,
        IReadOnlyDictionary<string, IReadOnlyList<double>>? editMatrices = null)
    {
        // Only spec and roles are checked here; the other overload checks the rest.
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(roles);
        // Distinct comes before ToDictionary, because a repeated role would otherwise make
        // ToDictionary throw on a duplicate key. Each role gets the mode's default pose, and body
        // gets its own default pose for the direction.
        var poses = roles.Distinct(StringComparer.Ordinal)
            .ToDictionary(
                r => r,
                r => BearingHousingOutput.PoseId(spec, r, mode),
                StringComparer.Ordinal);
        return Build(
            spec, solids, poses, BearingHousingOutput.PoseId(spec, "body", mode), mode, device, profile, service,
            editMatrices);
    }

    /// <summary>
    /// Builds a one-line outer description from the structure name, the bearing, the outer form and
    /// any cover. The outer and cover phrases begin with " · ", so an empty cover adds nothing to
    /// the result.
    /// </summary>
    public static string OuterLabel(BearingHousingSpec spec)
    {
        // Decimal places are fixed per field: 2 for bearing sizes and Hc, 3 for the seat diameter,
        // 1 for flange sizes.
        string F(double v, int d) => BearingHousingChecks.Fmt(v, d);
        ArgumentNullException.ThrowIfNull(spec);
        var c = spec.Chain;
        var brg = spec.Bearing.Ok
            ? T("bho.outer.brg", F(c.D, 2), F(c.InnerD, 2), F(c.B, 2), F(c.Ds, 3))
            : T("bho.outer.brgUnk");
        // S02 shows flange width and height; every other structure shows Hc.
        var outer = spec.Structure == BearingHousingStructure.S02
            ? T("bho.outer.flange", F(c.FlangeW, 1), F(c.FlangeH, 1))
            : T("bho.outer.hc", F(c.Hc, 2));
        // A retainer takes precedence: when RetainerOn is set, an S03 housing shows the front
        // cover instead of its upper cover.
        var cap = c.RetainerOn ? T("bho.outer.ret")
            : spec.Structure == BearingHousingStructure.S03 ? T("bho.outer.cap")
            : string.Empty;
        // Only the text before the first space of the structure name is kept; a name without
        // spaces is used whole.
        return T("bho.outer",
            BearingHousingTemplateDefinition.StructureName(spec.StructureKey).Split(' ')[0], brg, outer, cap);
    }

    public static string J03Label(BearingHousingJ03Result j03)
    {
        ArgumentNullException.ThrowIfNull(j03);
        // The service-unconnected note is appended to the J03 label rather than replacing it.
        return j03.ServiceUnconnected ? T("bho.svc", j03.Label) : j03.Label;
    }

    public static BearingHousingManifestFile ManifestFile(
        BearingHousingSpec spec, BearingHousingOutputContext context, string role,
        BearingHousingProductEnvelope product, BearingHousingMemberEnvelope member,
        string instanceName, int instanceVersion, int memberVersion, int geometryRule,
        string projectStatusLine, BearingHousingRecordFacts facts,
        IReadOnlyDictionary<string, string>? official = null)
    {
        // Joins every axis value with "×" at the given number of decimals, so a three-axis
        // envelope becomes one a×b×c string.
        string Size(IReadOnlyList<double> v, int d) => string.Join("×", v.Select(x => BearingHousingChecks.Fmt(x, d)));
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(projectStatusLine);
        ArgumentNullException.ThrowIfNull(facts);
        // The role must be one that Build placed, or this throws.
        var m = context.Member(role) ?? throw new ArgumentException($"成员 {role} 不在本次输出里。", nameof(role));
        var dev = context.Device;
        var c = context.Condition;
        var pose = m.Transform.PoseName;
        // When the project has no recorded device, a fixed "unrecorded" phrase stands in for it in
        // the notes.
        var outDev = c.ProjectDevice ?? BearingHousingParameterResolver.Phrase("j03.unrecorded");
        // Three cases: an unknown output device, which also covers both devices being null; a
        // device that differs from the project; or the same device.
        var outNote = c.Device == null ? T("bho.note.unk", outDev)
            : c.Device != c.ProjectDevice ? T("bho.note.differs", c.Device!, outDev)
            : T("bho.note.same");
        // Any direction other than "V" is reported as horizontal. The reason is added only when a
        // J03 state exists, and a difference note is added when the output and project J03 states
        // differ.
        var outJ03 = T("bho.outJ03", c.Device ?? BearingHousingParameterResolver.Phrase("out.devUnk"),
            T("bho.bodyDir." + (c.Direction == "V" ? "V" : "H")), J03Label(context.J03))
            + (context.J03.State != BearingHousingJ03State.None ? T("bho.why", context.J03.Why) : string.Empty)
            + (context.J03.State != context.ProjectJ03.State ? T("bho.outJ03.differs") : string.Empty);
        // Record states are computed from project values and facts, one label per record kind
        // joined with " · ", not from this output's condition.
        var records = string.Join(" · ", BearingHousingTemplateDefinition.RecordKinds.Select(k =>
            T("bho.record", BearingHousingTemplateDefinition.RecordName(k),
                BearingHousingParameterResolver.RecordLabel(
                    BearingHousingParameterResolver.RecordState(
                        spec.Values, facts, k, spec.Raw, official), false))));
        // Fields prefixed Output describe this export, while PoseFp, FitFp, J03, Status and
        // Records describe the project condition, as the sources phrase spells out.
        return new BearingHousingManifestFile
        {
            Role = m.Name,
            Member = role,
            Template = T("bho.template", "engineering-parts.bearing-housing",
                1,
                BearingHousingTemplateDefinition.GeometryRuleName(geometryRule), BearingHousingCheckRules.Current),
            InstanceVersion = instanceVersion,
            MemberVersion = memberVersion,
            MemberGeometrySig = m.Signature,
            Geometry = T("bho.geometry", m.Name, Size(member.Size, 2), OuterLabel(spec)),
            Product = T("bho.product", Size(product.Size, 3)),
            OutputPose = pose,
            OutputPoseId = m.Transform.PoseId,
            OutputEnvelope = T("bho.outputEnvelope", Size(m.Envelope, 3)),
            Device = T(m.Fits ? "bho.device.fit" : "bho.device.out", dev.Name),
            TargetManufacturing = T("bho.target",
                m.Fits ? T("bho.target.fit") : T("bho.target.out", Size(dev.Volume, 2)),
                dev.Name, pose, Size(m.Envelope, 2)),
            OutputPoseFp = m.OutputPoseFingerprint,
            OutputCondition = new BearingHousingManifestCondition(
                c.Target,
                c.Device,
                c.Device == null ? T("bho.src.devUnk", c.DeviceWhy) : c.DeviceWhy,
                c.ProjectDevice,
                T("bho.src.value", c.Material, T("bho.src.inherit")),
                T("bho.src.value", BearingHousingParameterResolver.JsNumber(c.LayerHeight), T("bho.src.inherit")),
                T("bho.src.dir", BearingHousingTemplateDefinition.DirectionName(c.Direction), pose),
                context.ComparedScope,
                outNote),
            OutputFitFp = context.FitFingerprint,
            OutputFitFpNote = context.FitFingerprint == null
                ? T("bho.fitFp.none")
                : T("bho.fitFp.note", c.Device),
            OutputJ03 = outJ03,
            PoseFp = m.ProjectPoseFingerprint,
            FitFp = context.ProjectFitFingerprint,
            J03 = T("bho.j03", J03Label(context.ProjectJ03)),
            Status = T("bho.status", projectStatusLine),
            Records = T("bho.records", records),
            ConditionSources = T("bho.sources"),
            FileBase = T("bho.fileBase", instanceName, m.Name, memberVersion),
            SizePolicy = SizePolicyId
        };
    }

    /// <summary>
    /// Lists manufactured members, purchased parts, product size and issues. The context may be
    /// null, in which case only the project J03 line can appear.
    /// </summary>
    public static BearingHousingManifestBom ManifestBom(
        BearingHousingSpec spec,
        BearingHousingOutputContext? context,
        BearingHousingJ03Result projectJ03,
        BearingHousingProductEnvelope product,
        IReadOnlyDictionary<string, string> itemLabels,
        IReadOnlyCollection<string> selected,
        IEnumerable<BearingHousingManifestIssue> projectIssues)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(projectJ03);
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(itemLabels);
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(projectIssues);
        // Every spec member is listed, not only the selected ones; unselected members are marked
        // as kept in the full set, and a missing item label becomes empty text.
        var manufactured = spec.Members.Select(r =>
            T(selected.Contains(r) ? "bho.bom.member.out" : "bho.bom.member.kept",
                BearingHousingTemplateDefinition.RoleName(r, spec.Structure),
                itemLabels.GetValueOrDefault(r, string.Empty))).ToList();
        var purchased = new List<string>();
        foreach (var part in BearingHousingParameterResolver.BomLines(spec))
        {
            var name = part.PositionKey == "brg"
                ? T("bho.bom.bearing", part.Name)
                : part.Name;
            // Only mounting, retainer and cap screw groups carry a length; any other group gets
            // NaN, so the finiteness check below leaves its name without a length suffix.
            var len = part.Group switch
            {
                "mnt" => spec.Chain.MountScrewL,
                "ret" => spec.Chain.RetScrewL,
                "cap" => spec.Chain.SplitScrewL,
                _ => double.NaN
            };
            var label = double.IsFinite(len)
                ? T("bho.bom.len", name, BearingHousingChecks.Fmt(len, 2))
                : name;
            // Parts flagged InProduct are marked as counted in the product, and the others as
            // excluded, each followed by its source note.
            purchased.Add(T(part.InProduct ? "bho.bom.purchased.in" : "bho.bom.purchased.out",
                label, part.SourceNote));
        }
        // Issues coded "j03" are dropped because J03 gets its own lines below. The rest are kept
        // if they are warnings or carry one of these codes, and only the text before the first
        // "——" is kept; a message without it is kept whole.
        string[] infoCodes = ["j03Svc", "realUnverified", "mntOut", "frontOpen", "splitZero", "axialZero", "fitZero"];
        var issues = projectIssues
            .Where(i => i.Code != "j03" && (i.Level == "warn" || infoCodes.Contains(i.Code)))
            .Select(i => i.Message.Split("——")[0]).ToList();
        // Whether J03 lines appear depends on the project state alone. The output line is added
        // only when a context exists, even if the context's own J03 state is None.
        if (projectJ03.State != BearingHousingJ03State.None)
        {
            if (context is not null)
                issues.Add(T("bho.bom.j03.out", context.Condition.Device ?? BearingHousingParameterResolver.Phrase("out.devUnk"),
                    BearingHousingTemplateDefinition.DirectionName(context.Condition.Direction), context.J03.Label));
            issues.Add(T("bho.bom.j03.proj", projectJ03.Label));
        }
        return new BearingHousingManifestBom(manufactured, purchased,
            T("bho.bom.product", string.Join("×", product.Size.Select(v => BearingHousingChecks.Fmt(v, 3))),
                "E/J 产品尺寸策略 ej-product-100 v1：成品、每个打印件、规定输出姿态各轴 0＜extent≤100 mm（硬上限，数值比较容差 1e-9 mm，与制造余量分开）"),
            issues);
    }

    public static string SizePolicyId => "ej-product-100@" + 1.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Creates the history record for one member's export or slice, copying the identifiers that
    /// SummaryLine later reads back.
    /// </summary>
    public static BearingHousingOutputEntry Entry(
        BearingHousingOutputContext context, string role,
        int instanceVersion, int memberVersion, int geometryRule,
        bool slice, DateTimeOffset at,
        string? item = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        var m = context.Member(role) ?? throw new ArgumentException($"成员 {role} 不在本次输出里。", nameof(role));
        return new BearingHousingOutputEntry
        {
            Member = role,
            Item = item,
            InstanceVersion = instanceVersion,
            MemberVersion = memberVersion,
            Signature = m.Signature,
            Rule = geometryRule,
            Pose = m.Transform.PoseId,
            Rotation = m.Transform.Rotation,
            Size = [.. m.Envelope.Select(v => Math.Round(v, 3, MidpointRounding.AwayFromZero))],
            Device = context.Device.Id,
            Fits = m.Fits,
            OutputPoseFingerprint = m.OutputPoseFingerprint,
            Direction = context.Direction,
            ProcessDevice = context.Condition.Device,
            OutputFitFingerprint = context.FitFingerprint,
            J03 = context.J03.Key,
            J03Fixture = context.J03.Fixture,
            Action = slice ? "slice" : "export",
            At = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            SizePolicy = SizePolicyId
        };
    }

    /// <summary>
    /// Renders a record into one line, showing the "unrecorded" phrase for fields the entry does
    /// not report as present.
    /// </summary>
    public static string SummaryLine(BearingHousingOutputEntry entry, BearingHousingStructure structure)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var un = T("bho.rec.unrecorded");
        // Only the first 8 characters of the signature are shown, or the whole signature when it
        // is shorter.
        var sig = entry.Signature is { } v ? v[..Math.Min(8, v.Length)] : un;
        // A value counts only when the entry reports the key as present and the value is non-null.
        string Done(string key, string? val) => entry.Has(key) && val != null ? val : un;
        // A recorded but null process device is shown as unconfirmed, which is kept distinct from
        // unrecorded.
        var dev = entry.Has("procDev") ? entry.ProcessDevice ?? T("bho.rec.unconfirmed") : un;
        // A known J03 key shows its state name, and an unknown key shows as raw text. A fixture
        // flag adds the fixture note; otherwise a key other than "none" with no recorded fixture
        // field gets the "fixture unrecorded" note.
        var j03 = entry.J03 is { Length: > 0 } key
            ? (BearingHousingJ03Key(key) is { } state
                ? BearingHousingParameterResolver.J03StateName(state)
                : key)
              + (entry.J03Fixture == true ? T("bho.rec.fixture")
                 : key != "none" && !entry.Has("j03Fx") ? T("bho.rec.fixtureUnrecorded") : string.Empty)
            : un;
        // The size policy fills placeholder {11}, which the phrase places before the signature,
        // and a null rotation prints as 0.
        return T("bho.rec.line", entry.Action == "slice" ? T("bho.rec.slice") : T("bho.rec.export"),
            Done("ver", IntText(entry.InstanceVersion)), BearingHousingTemplateDefinition.RoleName(entry.Member, structure),
            Done("mv", IntText(entry.MemberVersion)), Done("rule", IntText(entry.Rule)), sig,
            Done("pose", entry.Pose), BearingHousingParameterResolver.JsNumber(entry.Rotation ?? 0),
            Done("dev", entry.Device), dev, j03, Done("sizePolicy", entry.SizePolicy));
    }

    /// <summary>
    /// The cast to nullable makes FirstOrDefault return null when no state key matches, instead of
    /// the enum's first value.
    /// </summary>
    private static BearingHousingJ03State? BearingHousingJ03Key(string key)
        => Enum.GetValues<BearingHousingJ03State>().Cast<BearingHousingJ03State?>()
            .FirstOrDefault(s => BearingHousingParameterResolver.J03StateKey(s!.Value) == key);

    /// <summary>
    /// Formats with the invariant culture and keeps null as null, so Done can treat a missing
    /// number as unrecorded.
    /// </summary>
    internal static string? IntText(int? v) => v?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Each key must be unique because T returns the first match, and each placeholder count must
    /// match what its callers pass to T.
    /// </summary>
    public static IReadOnlyList<(string Key, string Text)> Phrases { get; } = new[]
    {
        ("bho.edit", "编辑摆放"),
        ("bho.template", "{0} v{1} · {2} · 检查口径 {3}"),
        ("bho.geometry", "{0} · 包络 {1} mm · {2}"),
        ("bho.outer", "{0} · {1}{2}{3}"),
        ("bho.outer.brg", "轴承 {0}×{1}×{2} · Dseat {3}"),
        ("bho.outer.brgUnk", "轴承未解析"),
        ("bho.outer.flange", " · 法兰 {0}×{1}"),
        ("bho.outer.hc", " · Hc {0}"),
        ("bho.outer.ret", " · 前盖"),
        ("bho.outer.cap", " · 上盖"),
        ("bho.product", "{0} mm（整套来源的成品门禁已通过；只选部分成员不绕过）"),
        ("bho.outputEnvelope", "{0} mm（本次输出变换；先真实旋转后取包络）"),
        ("bho.device.fit", "{0} · 放得下"),
        ("bho.device.out", "{0} · 放不下（制造限制）"),
        ("bho.target", "本次输出：{0} · {1} · {2} · {3} mm"),
        ("bho.target.fit", "放得下"),
        ("bho.target.out", "放不下（制造限制：{0}）"),
        ("bho.src.devUnk", "未确认（{0}）"),
        ("bho.src.inherit", "继承工程配置（本版本没有一次性覆盖入口）"),
        ("bho.src.value", "{0} · {1}"),
        ("bho.src.dir", "{0} · 本次输出姿态（{1}）"),
        ("bho.note.unk",
            "工艺设备身份未确认：不生成本次配合指纹，本次试配适用性未核对；不回退到工程配置的 {0}"),
        ("bho.note.differs",
            "本次工艺设备 {0} 与工程配置 {1} 不同：J03 与配合指纹按本次条件计算，不改工程参数、档位原文或历史记录"),
        ("bho.note.same", "本次工艺设备与工程配置相同"), ("bho.fitFp.note", "本次有效条件（含本次工艺设备 {0} 与方向）的配合指纹"),
        ("bho.fitFp.none", "未生成：本次工艺设备身份未确认（不拿工程 fitFp 顶替）"),
        ("bho.outJ03", "本次输出条件（工艺设备 {0} · {1}）：{2}"),
        ("bho.why", "——{0}"), ("bho.outJ03.differs", "——与工程配置条件不同：一次输出覆盖不改工程参数，也不改历史试配记录"),
        ("bho.svc", "{0} · 真实 J03 未接入"),
        ("bho.bodyDir.H", "座体孔轴水平"), ("bho.bodyDir.V", "座体孔轴竖直"),
        ("bho.j03", "工程配置条件：{0}"), ("bho.status", "工程配置条件（不含目标制造）：{0} · 实物 待验证"),
        ("bho.records", "工程配置条件：{0}（不声称适用于本次输出）"), ("bho.record", "{0} {1}"),
        ("bho.sources",
         "poseFp／fitFp／j03／status／records＝工程配置条件（工程保存的输出姿态、工艺设备、材料与层高）；outputPose*（含 outputPoseFp）／outputCondition／outputFitFp／outputJ03／targetManufacturing＝本次输出条件：变换与方向来自本次姿态，工艺设备来自本次目标设备的工艺身份（未确认时如实标注、不回退到工程设备），材料与层高继承工程配置；bom 的 J03 两行分别标注本次与工程配置条件"),
        ("bho.fileBase", "{0} - {1} v{2}"),
        ("bho.bom.member.out", "{0} {1}（本次输出）"), ("bho.bom.member.kept", "{0} {1}（本次未选，仍属整套来源）"),
        ("bho.bom.bearing", "轴承：{0}"), ("bho.bom.purchased.in", "{0}（计入成品） · {1}"),
        ("bho.bom.purchased.out", "{0}（按声明不计入成品） · {1}"), ("bho.bom.len", "{0} L{1}"),
        ("bho.bom.product", "{0} mm（{1}）"),
        ("bho.bom.j03.out", "J03（本次输出条件：工艺设备 {0} · {1}）：{2}"),
        ("bho.bom.j03.proj", "J03（工程配置条件，不代表本次输出）：{0}"),
        ("bho.rec.line", "{0} 实例 v{1} · {2} v{3} · 规则 {4} · 尺寸策略 {11} · 签名 {5} · {6} {7}° · 目标设备 {8} · 本次工艺设备 {9} · 本次 J03 {10}"),
        ("bho.rec.export", "导出"), ("bho.rec.slice", "发送到切片"),
        ("bho.rec.unrecorded", "未记录"), ("bho.rec.unconfirmed", "未确认"), ("bho.rec.fixture", "（测试夹具）"), ("bho.rec.fixtureUnrecorded", "（是否测试夹具：未记录）")
    };
}
