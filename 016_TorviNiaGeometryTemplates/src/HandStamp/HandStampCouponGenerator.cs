/*
 * Builds a set of test coupons: one stud piece first, then one notched ring for each clearance
 * level in ThreadCoupon.Levels, in that order. Each coupon is described as stacked planar layers,
 * turned into a solid by HandStampSolid.Build, and unioned with a thread mesh through the injected
 * kernel. The result must pass HandStampGenerator.MeshPassesGate and is then moved so it is
 * centred in X/Y and rests on Z = 0. A failed union is reported with BooleanCode and a failed
 * build or gate with MeshCode, while cancellation passes through unchanged. The first failing
 * coupon stops the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.DeskPlate;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// 试校件：一件柱头样 + 间隙梯度环（spec.stage1 第六步）。
/// </summary>
public sealed class HandStampCouponGenerator
{
	private readonly DeskPlateBooleanKernel kernel;
	private static readonly CookieCutterPoint Axis = new(0, 0);

	public const string BooleanCode = "B-HST-BOOLEAN";
	public const string MeshCode = "B-HST-COUPON";

	public HandStampCouponGenerator(DeskPlateBooleanKernel kernel) => this.kernel = kernel;

	/// <summary>
	/// 整套试校序列：首件为柱头样，余者按 <see cref="HandStampTemplateDefinition.ThreadCoupon.Levels"/>
	/// 逐级生成。任一件未通过即以失败码中止。
	/// </summary>
	public IReadOnlyList<HandStampCoupon> Generate(CancellationToken token = default)
	{
		// A missing kernel is reported as a boolean failure before any geometry is built.
		if (kernel is null) throw BooleanFailure();
		var coupons = new List<HandStampCoupon>(HandStampTemplateDefinition.ThreadCoupon.Levels.Count + 1)
		{
			Stud(kernel, token)
		};
		foreach (var level in HandStampTemplateDefinition.ThreadCoupon.Levels)
		{
			coupons.Add(Ring(kernel, level, token));
		}
		return coupons;
	}

	/// <summary>柱头样：翼环 + 柱体 + 外螺纹。</summary>
	private static HandStampCoupon Stud(DeskPlateBooleanKernel kernel, CancellationToken token)
	{
		// The flange disc (radius 8) spans z -3 to 0 and the stud disc spans z 0 to 5, so the two
		// layers meet at z = 0; -1 is passed where no chamfer step index applies, as for the base
		// hole layer in Ring.
		var layers = new[]
		{
			new HandStampLayer(HandStampLayerKind.HandleFlange, -1,
				-3, 0, HandStampLayers.Disc(Axis, 8)),
			new HandStampLayer(HandStampLayerKind.HandleStud, -1, 0,
				5, HandStampLayers.Disc(Axis, HandStampBodySpec.StudRadius)),
		};
		var thread = HandStampThread.External(HandStampThread.Layout(
			HandStampTemplateDefinition.FieldDefault("hl.cr"), null), null);
		// The stud has no clearance level and no notches, so it gets a null level, a notch count
		// of 0 and FitValues(null).
		return new HandStampCoupon("stud", null, 0,
			Finish(kernel, layers, thread, token), "base-down",
			HandStampTemplateDefinition.ThreadCoupon.FitValues(null));
	}

	/// <summary>
	/// 间隙环：带 notch 缺口的基座孔（含倒角）+ 内螺纹；
	/// 不含柱体。
	/// </summary>
	private static HandStampCoupon Ring(DeskPlateBooleanKernel kernel, double level, CancellationToken token)
	{
		// The notch count depends on the level and sets how many slots Outline cuts into this
		// ring.
		int notches = HandStampTemplateDefinition.ThreadCoupon.NotchCount(level);
		var spec = new HandStampBodySpec(T: 5.5, H: 0, HandleOn: false, HandleHeight: 0, RootDiameter: 0, GripDiameter: 0, HandleX: 0, HandleY: 0)
		{
			Split = true,
			ThreadClearance = level,
		};
		var outline = Outline(notches);
		var layers = new List<HandStampLayer>(HandStampBodySpec.ChamferSteps + 1);
		// Step bounds come from ChamferBoundary(position) and ChamferBoundary(position + 1), so
		// adjacent steps share a boundary and leave no gap in z.
		for (var position = 0; position < HandStampBodySpec.ChamferSteps; position++)
		{
			layers.Add(new HandStampLayer(HandStampLayerKind.BaseHoleChamfer, position,
				spec.ChamferBoundary(position), spec.ChamferBoundary(position + 1),
				CookieCutterPlanar.Difference(outline, HandStampLayers.Disc(
					Axis, spec.ChamferRadiusAt(position)))));
		}
		// The plain hole layer starts at ChamferZTo, where the last chamfer step ends.
		layers.Add(new HandStampLayer(HandStampLayerKind.BaseHole, -1,
			spec.ChamferZ.ChamferZTo, spec.HoleZ.HoleZTo, CookieCutterPlanar.Difference(
				outline, HandStampLayers.Disc(Axis, spec.HoleRadius))));
		// The internal thread is placed from HoleZFrom, using the level itself as the clearance in
		// its layout.
		var thread = HandStampThread.Internal(HandStampThread.Layout(level, null), null,
			z0: spec.HoleZ.HoleZFrom);
		return new HandStampCoupon("ring", level, notches,
			Finish(kernel, layers, thread, token), "open-down",
			HandStampTemplateDefinition.ThreadCoupon.FitValues(level));
	}

	/// <summary>圆及其 notch 缺口；notch 沿半径贯穿外缘。</summary>
	private static Paths64 Outline(int notches)
	{
		const double Out = 10;
		const double Half = 0.75;
		// The disc has radius 9 and each slot runs from r = 8 to r = 10, so every slot cuts
		// through the rim.
		var region = HandStampLayers.Disc(Axis, 9);
		for (var index = 0; index < notches; index++)
		{
			const double In = 8;
			double angle = HandStampTemplateDefinition.ThreadCoupon.NotchAngle(index, notches) * Math.PI / 180;
			double c = Math.Cos(angle);
			double s = Math.Sin(angle);
			// Maps radial r and tangential t into the rotated frame; at angle 0, the corners are
			// (8, -0.75), (10, -0.75), (10, 0.75) and (8, 0.75), giving a slot 1.5 wide.
			CookieCutterPoint At(double r, double t) => new(r * c - t * s,
				r * s + t * c);
			region = CookieCutterPlanar.Difference(region, CookieCutterPlanar.Region(
				[[At(In, -Half), At(Out, -Half),
					At(Out, Half), At(In, Half)]], FillRule.NonZero));
		}
		return region;
	}

	/// <summary>
	/// 建实心并与螺纹件求并，经网格门禁后落地；
	/// 布尔失败与网格失败各以失败码界定。
	/// </summary>
	private static CadMeshData Finish(DeskPlateBooleanKernel kernel,
		IReadOnlyList<HandStampLayer> layers, CadMeshData band, CancellationToken token)
	{
		// Cancellation is checked before the solid build and again after the union, the two costly
		// steps.
		token.ThrowIfCancellationRequested();
		var result = HandStampSolid.Build(layers, token);
		if (!result.Valid) throw MeshFailure();
		CadMeshData mesh;
		try
		{
			mesh = kernel.Union([result.Mesh, band], token);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Any non-cancellation error from the union becomes the boolean failure code; the
			// original exception is not kept.
			throw BooleanFailure();
		}
		token.ThrowIfCancellationRequested();
		if (!HandStampGenerator.MeshPassesGate(mesh, token)) throw MeshFailure();
		return Land(mesh);
	}

	private static HandStampGenerationException BooleanFailure()
	{
		return new HandStampGenerationException("hst.mode", BooleanCode,
			HandStampParameterResolver.Phrase("block.couponBoolean"));
	}

	private static HandStampGenerationException MeshFailure()
	{
		return new HandStampGenerationException("hst.mode", MeshCode,
			HandStampParameterResolver.Phrase("block.coupon"));
	}

	/// <summary>
	/// Translates by the bounding box, with axes left unchanged: for x bounds 2 to 6 and min z 1.5,
	/// the shift is x -4 and z -1.5.
	/// </summary>
	private static CadMeshData Land(CadMeshData mesh)
	{
		var (min, max) = DeskPlateGeometryKit.Bounds(mesh);
		return DeskPlateGeometryKit.Transform(mesh, new CadRigidPose(
			new CadVector3(-(min.X + max.X) / 2, -(min.Y + max.Y) / 2, -min.Z),
			new CadVector3(1, 0, 0), new CadVector3(0, 1, 0), new CadVector3(0, 0, 1)));
	}
}
