/*
 * Holds the resolved state of one picture frame shape: parameter values, leveled issue entries,
 * per-layer status, fitted and held items, members keyed by role, and derived geometry such as
 * dimensions, outline, envelope and mount. Setters are internal, so code in this assembly fills
 * the model and outside consumers only read it. Derived properties such as Errors, Issues,
 * ProtoCodes, IsValid, Facts and Placement are recomputed from Entries, MemberParts and Envelope
 * on every read. This means they pick up entries or members added after construction.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>Resolved record, built from its parameters once per shape and
/// read by preview and STL alike. Everything here is resolved model data,
/// not reparsed by consumers.</summary>
public sealed class PictureFrameModel
{
	public required string Style { get; init; }
	public string Use => PictureFrameTemplateDefinition.UseOf(Style);
	public IReadOnlyList<string> Members =>
		PictureFrameTemplateDefinition.Members(Style);
	/// <summary>
	/// Takes the stored pose only if it is an enum value listed by PosesFor(role). A missing,
	/// non-enum or unlisted value falls back to the first pose in that list.
	/// </summary>
	public string PoseOf(string role)
	{
		return Values.GetValueOrDefault(
			PictureFrameTemplateDefinition.PoseField(role)) is TemplateEnumValue pose
			&& PictureFrameTemplateDefinition.PosesFor(role).Contains(pose.Value)
			? pose.Value : PictureFrameTemplateDefinition.PosesFor(role)[0];
	}
	public List<PictureFrameIssue> Entries { get; } = [];
	public IEnumerable<PictureFrameIssue> Errors =>
		Entries.Where(i => i.Level == "error");
	public IEnumerable<PictureFrameIssue> Notes =>
		Entries.Where(i => i.Level != "error");
	/// <summary>
	/// Only error-level entries become validation issues. An entry with no Field is reported under
	/// "ph.w".
	/// </summary>
	public IReadOnlyList<TemplateValidationIssue> Issues
	{
		get
		{
			IReadOnlyList<TemplateValidationIssue> issues =
				Errors.Select(i => new TemplateValidationIssue(i.Field ?? "ph.w", i.Code, i.Message)).ToArray();
			return issues;
		}
	}
	/// <summary>
	/// Entries are split by exact level text. An entry whose level is neither "error", "warn" nor
	/// "info" still shows in Notes but lands in none of these three lists.
	/// </summary>
	public (IReadOnlyList<string> Err, IReadOnlyList<string> Warn, IReadOnlyList<string> Info) ProtoCodes =>
		(Entries.Where(i => i.Level == "error").Select(i => i.Proto).ToArray(),
			Entries.Where(i => i.Level == "warn").Select(i => i.Proto).ToArray(),
			Entries.Where(i => i.Level == "info").Select(i => i.Proto).ToArray());
	public PictureFrameStatus Status { get; } = new();
	public List<PictureFrameItem> Fit { get; } = [];
	public string FitPm { get; internal set; } = "off";
	public List<PictureFrameItem> Hold { get; } = [];
	public PictureFrameFasteners Fast { get; internal set; } = new();
	public IReadOnlyDictionary<string, TemplateParameterValue> Values { get; internal set; } =
		new Dictionary<string, TemplateParameterValue>();
	public bool Drawable { get; internal set; }
	/// <summary>
	/// Both conditions are needed: a model with no error entries is still invalid until Drawable
	/// has been set.
	/// </summary>
	public bool IsValid => !Errors.Any() && Drawable;
	public bool GeometryFieldError { get; internal set; }
	public PictureFrameDims? Dims { get; internal set; }
	public PictureFrameReferences? References { get; internal set; }
	public (double X, double Y)? Outline { get; internal set; }
	public (double Inner, double Act, double HoldD)? FastWall { get; internal set; }
	/// <summary>Walled glass open-back seat: glass inner, molding inner,
	/// glass front beyond rebate. Null without glass.</summary>
	public (double Inner, double Act, double Front)? KeepSeat { get; internal set; }
	/// <summary>Walled keep hook-plate rectangle half width; null when the
	/// keep is dense scoop text (continuous strip hooks).</summary>
	public double? KeyWall { get; internal set; }
	public PictureFrameCoverage? Cover { get; internal set; }
	public PictureFrameCoverage? CoverPm { get; internal set; }
	public PictureFrameCoverage? CoverSv { get; internal set; }
	public (double Y0, double Y1)? HoldArea { get; internal set; }
	public double RibOut { get; internal set; }
	public PictureFramePath? Path { get; internal set; }
	public PictureFrameMount? Mount { get; internal set; }
	public PictureFrameMember? Member(string role) => MemberParts.GetValueOrDefault(role);
	public Dictionary<string, PictureFrameMember> MemberParts { get; } =
		new(StringComparer.Ordinal);
	public IReadOnlyDictionary<string, PictureFrameEvidence> Records { get; internal set; } =
		new Dictionary<string, PictureFrameEvidence>();
	public PictureFrameDevice Device { get; internal set; } = PictureFrameDevice.Default;
	public (CadVector3 Lo, CadVector3 Hi)? Envelope { get; internal set; }
	/// <summary>
	/// Extent per axis as Hi minus Lo, e.g. Lo (0,0,0) and Hi (10,20,5) give [10,20,5]. The list is
	/// empty while no envelope is set.
	/// </summary>
	public IReadOnlyList<double> EnvelopeSize =>
		Envelope is { } b ? [b.Hi.X - b.Lo.X, b.Hi.Y - b.Lo.Y, b.Hi.Z - b.Lo.Z] : [];
	public bool Default90 { get; internal set; }
	public PictureFrameTestFixture? Fixture { get; internal set; }
	/// <summary>
	/// Builds a fresh role-to-fingerprint snapshot on each read, so later changes to MemberParts do
	/// not alter a snapshot already taken.
	/// </summary>
	public PictureFrameRecordFacts Facts =>
		new(MemberParts.ToDictionary(
			p => p.Key, p => p.Value.Fingerprint, StringComparer.Ordinal), IsValid);
	public IReadOnlyList<double> PrintSize(string role)
	{
		PictureFrameMember? member = Member(role);
		return member?.PrintSize ?? [];
	}
	/// <summary>Per-layer status line of the preview, layer display order.</summary>
	public string StatusLine => Status.Line();
	/// <summary>
	/// Uses the wider SummaryKeys set, which adds "mfg" to the line keys. A model that is not
	/// drawable gives the fixed "ck.noGeo" phrase instead.
	/// </summary>
	public string CheckSummary =>
		Drawable ? Status.Line(PictureFrameStatus.SummaryKeys)
			: PictureFrameParameterResolver.Phrase("ck.noGeo");
	/// <summary>
	/// Translates the envelope so it is centred on X and Y and its floor sits at Z = 0, with axes
	/// unchanged. For example, Lo (2,4,1) and Hi (10,8,6) give the offset (-6,-6,-1).
	/// </summary>
	public CadRigidPose Placement =>
		Envelope is { } box
			? new CadRigidPose(new CadVector3(
				-(box.Lo.X + box.Hi.X) / 2, -(box.Lo.Y + box.Hi.Y) / 2, -box.Lo.Z),
				new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1))
			: CadRigidPose.Identity;
	/// <summary>Evaluate every path layer at one progress: all layers
	/// share the curve and differ only in offset and band.</summary>
	public PictureFramePathAt PathAt(double progress) => PictureFramePaths.At(this, progress);
	public PictureFramePathView PathView => PictureFramePaths.View(this);
}
