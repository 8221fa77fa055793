/*
 * Maps the napkin-ring row kind, scope, path conclusion, target state and path state enums to
 * short lowercase string keys, and declares data records for runs, phases, process positions,
 * bundle poses, targets and witnesses. Each key method matches its listed members and sends every
 * other value to a catch-all key, so an unlisted member quietly gets that key.
 */
using TorviNia.Core.Templates;

using MachiningClass = TorviNia.Core.Templates.NapkinRingRelationClass;

namespace TorviNia.Geometry.Templates.NapkinRing;

public static class NapkinRingRelationKeys
{
	public static string ToKey(this NapkinRingRowKind k) => k switch
	{
		NapkinRingRowKind.Ring => "ring",
		NapkinRingRowKind.Plaque => "plq",
		_ => "all"
	};
	/// <summary>
	/// Only Off and Unknown have their own keys; every other scope becomes "known".
	/// </summary>
	public static string ToKey(this NapkinRingScope s) => s switch
	{
		NapkinRingScope.Off => "off",
		NapkinRingScope.Unknown => "unk",
		_ => "known"
	};
	/// <summary>
	/// PossibleTouch gives "ptouch", the same key as NapkinRingPathState.PTouch; unlisted values
	/// give "off".
	/// </summary>
	public static string ToKey(this NapkinRingPathConclusion c) => c switch
	{
		NapkinRingPathConclusion.Ok => "ok",
		NapkinRingPathConclusion.Touch => "touch",
		NapkinRingPathConclusion.PossibleTouch => "ptouch",
		NapkinRingPathConclusion.Unknown => "unk",
		NapkinRingPathConclusion.Hit => "hit",
		_ => "off"
	};
	/// <summary>
	/// Uncovered maps to "short", and any unlisted state becomes "part".
	/// </summary>
	public static string ToKey(this NapkinRingTargetState t) => t switch
	{
		NapkinRingTargetState.Ok => "ok",
		NapkinRingTargetState.Off => "off",
		NapkinRingTargetState.Uncovered => "short",
		NapkinRingTargetState.Maybe => "maybe",
		_ => "part"
	};
	/// <summary>
	/// Unlisted path states fall back to "idle".
	/// </summary>
	public static string ToKey(this NapkinRingPathState s) => s switch
	{
		NapkinRingPathState.Hit => "hit",
		NapkinRingPathState.Poss => "poss",
		NapkinRingPathState.PTouch => "ptouch",
		NapkinRingPathState.Touch => "touch",
		NapkinRingPathState.Clear => "clear",
		NapkinRingPathState.Out => "out",
		NapkinRingPathState.Unknown => "unk",
		NapkinRingPathState.Off => "off",
		_ => "idle"
	};
}

/// <summary>
/// Point is false when the argument is omitted.
/// </summary>
public readonly record struct NapkinRingRun(double T0, double T1, MachiningClass Class, bool Point = false);

public sealed record NapkinRingPhase(string Phase, double T0, double T1);

public sealed record NapkinRingProcessPosition(
	double Z0,
	double ZT,
	double Lb,
	double Zc,
	(double X, double Y) Start,
	(double X, double Y) Target,
	double Move);

public readonly record struct NapkinRingBundlePose(
	double Front,
	double Back);

public sealed record NapkinRingTarget(
	bool InHole,
	bool Sure,
	bool AllOut,
	bool Covered,
	double? Gap,
	double Zc,
	bool NominalOnly,
	NapkinRingTargetState State);

public readonly record struct NapkinRingWitness(
	(double X, double Y)? Pen,
	(double X, double Y)? Sep);
