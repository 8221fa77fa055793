/*
 * Fills model.Status with a state and localized text for each check area: geometry, plant, stake,
 * closure, hold, strap, path, manufacturing and real-world evidence. Build splits model.Entries
 * into error and warning lists by Level, and Has tests those lists against sets of Proto tags.
 * Each area runs its conditions in priority order, so the first matching branch sets the state.
 * GoalText builds the goal wording that the plant area reuses, and Join and Why assemble the
 * separated phrase lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;
using P = TorviNia.Core.Templates.PlantClipParameterResolver;

namespace TorviNia.Geometry.Templates.PlantClip;

public static class PlantClipStatusBuilder
{
	/// <summary>
	/// Tolerance for sign tests: a goal gap counts as unmet only below -1e-7, so tiny rounding
	/// negatives still pass, and eccentricity must exceed it to pick the eccentric wording.
	/// </summary>
	private const double E = 1e-07;

	/// <summary>
	/// Returns null when there is no goal state, otherwise full text, short reason and a Hot flag
	/// marking a problem. The kinds empty, invalid and held return early; any other kind requires
	/// plant.Goal to hold a value. Example: gap -0.0005 is below -1e-7, so the result is unmet with
	/// shortfall 0.0005 and Hot true; gap -5e-8 reports ok.
	/// </summary>
	public static (string Text, string Why, bool Hot)? GoalText(PlantClipFitCheck plant, PlantClipAxisReference r)
	{
		if (plant.GoalState == null) return null;
		var (kind, la) = plant.GoalState.Value;
		switch (kind)
		{
			case "empty":
				return (P.Phrase("goal.empty"), "", false);
			case "invalid":
				return (P.Phrase("goal.invalid", r.DgRaw), P.Phrase("goal.invalidShort"), true);
			case "held":
				return (P.Phrase("goal.held", P.R(r.Dg.GetValueOrDefault(), 3), la), P.Phrase("goal.heldShort", P.R(r.Dg.GetValueOrDefault(), 3)), false);
		}
		var (gap, _) = plant.Goal!.Value;
		if (!(gap < -E))
			return (P.Phrase("goal.ok", P.R(r.Dg.GetValueOrDefault(), 3), P.R(gap, 4)), "", false);
		return (
			P.Phrase("goal.unmet", P.R(r.Dg.GetValueOrDefault(), 3), P.R(plant.Effective, 3), P.R(-gap, 4)),
			P.Phrase("goal.unmetShort", P.R(r.Dg.GetValueOrDefault(), 3), P.R(plant.Effective, 3)),
			true);
	}

	/// <summary>
	/// Lists distinct issue heads joined by the ideographic comma, so two issues sharing a Head
	/// appear once; no issues yields an empty string.
	/// </summary>
	static string Why(IEnumerable<PlantClipIssue> issues) =>
		string.Join("、", issues.Select(i => i.Head).Distinct());

	/// <summary>
	/// Drops empty parts before joining with the full-width semicolon, so skipped conditions leave
	/// no doubled separators; all-empty input yields "".
	/// </summary>
	static string Join(params string[] parts) => string.Join("；", parts.Where(p => p.Length > 0));

	public static void Build(PlantClipModel model, IReadOnlySet<string> fieldErrors)
	{
		var s = model.Status;
		var shape = model.Shape;
		var refs = model.References;
		// Entries with any other Level are left out of both lists; the strap area later reads the
		// full entry list instead.
		var errs = model.Entries.Where(i => i.Level == "error").ToList();
		var warns = model.Entries.Where(i => i.Level == "warn").ToList();
		var style = model.Style;
		// Tag groups: earBig marks geometry out of range, earHard marks hard geometry errors, and
		// wallErr tags are looked up among warnings and lead only to a partial state.
		var earBig = new[] { "earTall", "ribBig" };
		var earHard = new[] { "derive", "cavSmall", "bandOver", "earShort", "seatThin",
			"cavMerge", "cavTouch", "notchMerge", "notchTouch", "slotOverlap", "slotTouch", "meshOpen", "meshInvalid", "disconnected", "closePen" };
		var wallErr = new[] { "wallThin", "zResThin", "slotWeb", "ligThin", "floorThin", "bridgeThin" };
		// Range errors count as hard only when their Dependency is geo.
		var hard = errs.Where(i => earHard.Contains(i.Proto) || (i.Proto == "range" && i.Dependency == "geo")).ToList();

		// Coverage text appears only for partial coverage with a Coverage object, listing its
		// unknown intervals.
		string CovText(PlantClipFitCheck x) =>
			x.Cover == "part" && x.Coverage != null ? P.Phrase("st.cov", PlantClipReferences.IntervalsText(x.Coverage.Unknown)) : "";

		// ---- 几何
		if (Has(errs, earBig))
			s.Set("geom", "out", P.Phrase("st.geom.out", Why(errs.Where(i => earBig.Contains(i.Proto)))));
		else if (hard.Count > 0)
			s.Set("geom", "bad", Why(hard));
		else if (Has(warns, wallErr))
			s.Set("geom", "partial", Why(warns.Where(i => wallErr.Contains(i.Proto))));
		else if (model.Drawable)
		{
			// The ok text names each member's role; when the shape has webs it also reports the
			// thinnest web value to 3 decimals.
			var roles = string.Join("、", model.Members.Select(r => PlantClipTemplateDefinition.RoleName(r, style)));
			s.Set("geom", "ok", shape?.Webs is { Count: > 0 }
				? P.Phrase("st.geom.okWeb", roles, P.R(shape.Webs.Min(w => w.Value), 3))
				: P.Phrase("st.geom.ok", roles));
		}
		else
			s.Set("geom", "unknown", "");

		// ---- 植物
		var pl = model.Plant;
		var refP = refs.Plant;
		if (!refP.Use)
			s.Set("plant", "off", P.Phrase("st.plant.off"));
		else if (shape == null)
			s.Set("plant", "unknown", P.Phrase("st.plant.noGeo"));
		else
		{
			// pos gathers reasons the plant result is limited: partial coverage, an unknown node
			// while a current gap exists, unknown spec mode and the goal's short reason. A
			// non-empty pos alone is enough to push the plant state to partial.
			var outGoal = GoalText(pl, refP);
			var pos = Join(
				CovText(pl),
				pl.Unknown is { } uk && pl.Current != null ? P.Phrase("st.plant.unkNode", uk) : "",
				refP.SpecMode == "unk" ? P.Phrase("st.plant.nodeUnk") : "",
				outGoal?.Why ?? "");
			var curTxt = "";
			PlantClipGapMin? cur = pl.Current;
			if (cur != null)
			{
				// Current-gap wording uses the gap to 4 decimals plus the At and By labels.
				curTxt = P.Phrase(pl.Eccentricity > E ? "st.plant.curEcc" : "st.plant.cur",
					P.R(cur.Gap, 4), cur.At, cur.By);
				// The base gap is added only when a spec exists and Base is a different object
				// from Current, which avoids repeating the same gap.
				if (pl.Base != null && pl.Spec != null && !ReferenceEquals(cur, pl.Base))
					curTxt += "；" + P.Phrase("st.plant.base", P.R(pl.Base.Gap, 4));
				if (pl.Coverage?.UnknownSpec != null)
					curTxt += "；" + P.Phrase("st.plant.specOut");
			}
			// A closure of kind gap forces the plant area to partial and, outside S03, makes hold
			// bad.
			var hasStop = model.Closure is { Kind: "gap" };

			// Priority: penetration errors, then seat errors, then no current gap, then warnings
			// or limits, else ok.
			if (Has(errs, "plantPen", "nodePen"))
				s.Set("plant", "bad", Why(errs.Where(i => i.Proto is "plantPen" or "nodePen"))
					+ (pl.Unknown is { } ukb ? "；" + P.Phrase("st.also", ukb) : ""), pos);
			else if (Has(errs, "plantSeat"))
			{
				// NominalContact picks the touch or no-contact wording for both the column text
				// and the limit text.
				var near = PlantClipEvaluator.NominalContact(pl.Current);
				s.Set("plant", "bad", Join(
					P.Phrase(near ? "st.seat.colTouch" : "st.seat.colNone",
						curTxt, Why(errs.Where(i => i.Proto == "plantSeat"))),
					pos), Join(
					P.Phrase(near ? "st.seat.limTouch" : "st.seat.limNone"),
					pos));
			}
			else if (pl.Current == null)
			{
				// Without a current gap, the unknown reason is preferred; otherwise the no-cover
				// text uses shape.B to 2 decimals and either the Z range text or the bad-Z phrase.
				s.Set("plant", "unknown",
					pl.Unknown is { } ukc ? P.Phrase("st.plant.unk", ukc) : P.Phrase("st.plant.noCover", P.R(shape.B, 2), refP.Z is { } za ? P.Phrase("st.kz.plant", PlantClipReferences.ZText(za.Item1, za.Item2)) : P.Phrase("kz.plantBad")),
					pl.Unknown is { } ukl ? P.Phrase("st.lim.unk", ukl) : P.Phrase("st.lim.cover"));
			}
			else if (Has(warns, "plantTouch", "plantNear", "nodeTouch", "nodeNear", "goalEdge") || pos.Length > 0 || hasStop)
			{
				var which = Has(warns, "plantTouch", "plantNear", "nodeTouch", "nodeNear");
				// The tag is set only when nothing else limits the result, and touch takes
				// precedence over near.
				var stTag = pos.Length == 0 && !hasStop
					? (Has(warns, "plantTouch", "nodeTouch") ? P.Phrase("word.touch") : Has(warns, "plantNear", "nodeNear") ? P.Phrase("word.near") : "")
					: "";
				s.Set("plant", "partial", Join(curTxt,
					which ? Why(warns.Where(i => i.Proto is "plantTouch" or "plantNear" or "nodeTouch" or "nodeNear")) : "",
					hasStop ? P.Phrase("st.plant.stopGap") : ""), pos.Length > 0 ? pos : hasStop ? P.Phrase("st.lim.stopGap") : "", stTag);
			}
			else
				s.Set("plant", "ok", curTxt + (pl.Goal.HasValue && outGoal != null ? "；" + P.Phrase("st.plant.goal", P.R(refP.Dg.GetValueOrDefault(), 3), P.R(pl.Goal.Value.Item1, 4)) : (pl.GoalState.HasValue && pl.GoalState.Value.Item1 == "empty" ? "；" + P.Phrase("st.plant.noGoal") : "")) + "；" + P.Phrase("st.plant.nominal"));
		}

		// ---- 桩
		var ps = model.Stake;
		var refS = refs.Stake;
		// Picks the first built loop wrapping the stake by more than 1e-6; a missing stake key
		// reads as 0 and is skipped.
		var wrap = model.Loops.FirstOrDefault(l => l.Built && l.Wrap.GetValueOrDefault("stake") > 1e-06);
		var sFitErr = new[] { "strapWide", "strapThick", "headBlock", "lenShort", "headSpace", "strapCross", "strapHit", "strapStake" };
		var seatLoop = model.Loops.FirstOrDefault(l => l.Wraps.Contains("stake"));
		// The stake counts as strap-fixed only with a wrapping loop, a used and known strap, and
		// none of the strap fit errors.
		var strapFix = wrap != null && refs.Strap.Use && refs.Strap.Known && !Has(errs, sFitErr);
		if (!refS.Use)
			s.Set("stake", "off", P.Phrase("st.stake.off"));
		else if (shape == null)
			s.Set("stake", "unknown", P.Phrase("st.stake.noGeo"));
		else
		{
			var stPos = Join(
				CovText(ps),
				ps.Unknown is { } ukk && ps.Current != null ? P.Phrase("st.stake.unkCap", ukk) : "",
				refS.SpecMode == "unk" ? P.Phrase("st.stake.capUnk") : "");
			// A seat error names the seat center label, or the stake cavity phrase when none is
			// found. An unfixed stake explains why: strap unused, unknown or bad when a wrap
			// exists, otherwise S02 without a window, the seat loop's reason or no loop. A fixed
			// stake reports loop name, first contact label and wrap to 1 decimal.
			var stStrap = Has(errs, "stakeSeat")
				? P.Phrase("st.fix.seat",
					P.Phrase(PlantClipEvaluator.SeatCenter(shape, "stake")?.Item3 ?? "seat.stakeCavity"))
				: (!strapFix
					? P.Phrase("st.fix.unk", wrap != null
						? (!refs.Strap.Use ? P.Phrase("st.fix.noStrap") : !refs.Strap.Known ? P.Phrase("st.fix.strapUnk") : P.Phrase("st.fix.strapBad"))
						: (style == "S02" && !shape.Window ? P.Phrase("st.fix.noWindow") : (seatLoop != null && seatLoop.Why is { Length: > 0 } ? seatLoop.Why : P.Phrase("st.fix.noLoop"))))
					: P.Phrase("st.fix.ok", wrap!.Name, wrap.Contact.Count > 0 ? wrap.Contact[0].Item2 : P.Phrase("ref.stake"), P.R(wrap.Wrap["stake"], 1)));
			var stCur = "";
			PlantClipGapMin? curS = ps.Current;
			if (curS != null)
			{
				stCur = P.Phrase("st.stake.cur", P.R(curS.Gap, 4), curS.At, curS.By);
				if (ps.Base != null && ps.Spec != null && !ReferenceEquals(curS, ps.Base))
					stCur += "；" + P.Phrase("st.stake.base", P.R(ps.Base.Gap, 4));
				if (ps.Coverage?.UnknownSpec != null)
					stCur += "；" + P.Phrase("st.stake.specOut");
			}

			// Same priority as the plant area, with cap penetration standing in for node
			// penetration.
			if (Has(errs, "stakePen", "capPen"))
				s.Set("stake", "bad", Why(errs.Where(i => i.Proto is "stakePen" or "capPen"))
					+ (ps.Unknown is { } ukb ? "；" + P.Phrase("st.also", ukb) : ""), stPos);
			else if (Has(errs, "stakeSeat"))
			{
				var near = PlantClipEvaluator.NominalContact(ps.Current);
				s.Set("stake", "bad", Join(
					P.Phrase(near ? "st.stakeSeat.colTouch" : "st.stakeSeat.colNone", stCur, Why(errs.Where(i => i.Proto == "stakeSeat")), stStrap),
					stPos), Join(
					P.Phrase(near ? "st.seat.limTouch" : "st.seat.limNone"),
					stPos));
			}
			else if (ps.Current == null)
			{
				s.Set("stake", "unknown",
					ps.Unknown is { } ukc ? P.Phrase("st.stake.unk", ukc) + "；" + stStrap : P.Phrase("st.stake.noCover", P.R(shape.B, 2), refS.Z is { } za ? P.Phrase("st.kz.stake", PlantClipReferences.ZText(za.Item1, za.Item2)) : P.Phrase("kz.stakeBad")) + "；" + stStrap,
					ps.Unknown is { } ukl ? P.Phrase("st.lim.unk", ukl) : P.Phrase("st.lim.cover"));
			}
			else if (!strapFix || stPos.Length > 0 || Has(warns, "stakeTouch", "stakeNear", "stakeTight", "capTouch", "capNear"))
			{
				// Touch outranks near; an empty value makes the fit text say ok.
				var which = Has(warns, "stakeTouch", "capTouch") ? P.Phrase("word.touch") : Has(warns, "stakeNear", "capNear") ? P.Phrase("word.near") : "";
				var stLim = Join(!strapFix ? P.Phrase("st.lim.fixUnk") : "", stPos);
				// The limit text leads with the touch/near word when there is a limit; otherwise
				// that word alone becomes the tag.
				s.Set("stake", "partial", Join(P.Phrase("st.stake.fit", which.Length > 0 ? which : P.Phrase("state.ok"), stCur), stStrap, stPos),
					stLim.Length > 0 ? Join(which, stLim) : "", stLim.Length == 0 && which.Length > 0 ? which : "");
			}
			else
				s.Set("stake", "ok", Join(P.Phrase("st.stake.fit", P.Phrase("state.ok"), stCur), stStrap));
		}

		// ---- 封闭
		var cl = model.Closure;
		// S03 has no closure check, so it is marked not applicable before any geometry test.
		if (style == "S03")
			s.Set("close", "na", P.Phrase("st.close.na"));
		else if (!model.Drawable)
			s.Set("close", "unknown", P.Phrase("st.close.noGeo"));
		else if (Has(errs, "closePen", "stopMissing"))
			s.Set("close", "bad", Why(errs.Where(i => i.Proto is "closePen" or "stopMissing")));
		else if (cl is { Kind: "line" })
			s.Set("close", "partial", P.Phrase("st.close.line"), P.Phrase("st.lim.line"));
		else
			s.Set("close", "ok", P.Phrase("st.close.ok", P.R(cl?.Area ?? 0, 3), cl?.Count ?? 0));

		// ---- 捆扎
		var hl = model.Loops.FirstOrDefault(l => style == "S03" ? l.Id == "plant" : l.Id is "hold" or "both");
		// Unlike the stake set, lenShort is left out here and counted only when its message starts
		// with the hold loop's name.
		var holdErr = new[] { "strapWide", "strapThick", "headBlock", "headSpace", "strapCross", "strapHit", "strapPlant", "strapStake" };
		if (shape == null)
			s.Set("hold", "unknown", "");
		else if (Has(errs, "plantSeat"))
			s.Set("hold", "bad", P.Phrase(style == "S03" ? "st.hold.seat3" : "st.hold.seat", P.Phrase(PlantClipEvaluator.SeatCenter(shape, "plant")!.Value.Item3)), P.Phrase("st.lim.seat"));
		else if (!refs.Strap.Use)
			s.Set("hold", "off", P.Phrase(style == "S03" ? "st.hold.off3" : "st.hold.off"));
		else if (!refs.Strap.Known)
			s.Set("hold", "unknown", P.Phrase("st.hold.strapUnk"), P.Phrase("st.lim.strap"));
		else if (hl == null || !hl.Built)
			s.Set("hold", "unknown", hl is { Why.Length: > 0 } ? hl.Why : P.Phrase("st.loopNone"), P.Phrase("st.lim.unk", hl is { WhyShort.Length: > 0 } ? hl.WhyShort : hl is { Why.Length: > 0 } ? hl.Why : P.Phrase("st.loopNone")));
		else if (Has(errs, holdErr) || errs.Any(i => i.Proto == "lenShort" && i.Message.StartsWith(hl.Name, StringComparison.Ordinal)))
			s.Set("hold", "bad", P.Phrase("st.hold.strapBad", Why(errs.Where(i => holdErr.Contains(i.Proto) || i.Proto == "lenShort"))));
		else if (style != "S03" && cl is { Kind: "gap" })
			s.Set("hold", "bad", P.Phrase("st.hold.stopGap"));
		else
		{
			// Missing needed length or available strap length turns into a length limit.
			var nc = hl.Lneed == null || refs.Strap.La == null;
			var plGap = hl.RefGap.GetValueOrDefault("plant");
			// In S03 a non-contact plant loop is loose when the plant reference is used and its
			// gap is missing, not fully covered or has an unknown spec.
			var stemLoose = style == "S03" && refs.Strap.PlantLoop != "contact" && refP.Use &&
				(plGap == null || plGap.Cover != "full" || plGap.UnknownSpec != null);
			var head = hl.HeadUnknown.Count > 0;
			// S03 describes contact or loose wording around the stem; other styles report the ring
			// wrap to 0 decimals.
			var txt = style == "S03"
				? (refs.Strap.PlantLoop == "contact"
					? P.Phrase("st.hold.contact", hl.Name, hl.Contact.Count > 0 ? hl.Contact[0].Item2 : P.Phrase("ref.stem"))
					: stemLoose
						? P.Phrase(plGap?.UnknownSpec != null ? "st.hold.looseSpec" : plGap?.Cover == "part" ? "st.hold.loosePart" : "st.hold.looseNone", hl.Name)
						: P.Phrase("st.hold.loose", hl.Name))
				: P.Phrase("st.hold.ring", hl.Name, P.R(hl.Wrap.GetValueOrDefault("ring"), 0));
			var lim = Join(
				nc ? P.Phrase("st.lim.len") : "",
				stemLoose ? P.Phrase(plGap?.UnknownSpec != null ? "st.lim.specBand" : "st.lim.stemBand") : "",
				head ? P.Phrase("st.lim.head") : "");
			// Any limit makes the hold partial and is also passed as the limit text.
			s.Set("hold", lim.Length > 0 ? "partial" : "ok", Join(txt, lim), lim);
		}

		// ---- 扎带 / 路径 / 装置 / 真实/证据
		var sFit = new[] { "strapWide", "strapThick", "headBlock", "lenShort", "headSpace", "strapPlant", "strapStake", "strapCross", "strapHit" };
		var sLim = new[] { "strapWideNear", "strapThickNear", "strapAxial" };
		var entries = model.Entries.ToList();
		if (shape == null)
			s.Set("strap", "unknown", "");
		else if (!refs.Strap.Use)
			s.Set("strap", "off", P.Phrase("st.strap.off"));
		else if (!refs.Strap.Known)
			s.Set("strap", "unknown", model.Strap.Unknown ?? P.Phrase("st.strap.unk"), P.Phrase("st.lim.strap"));
		else if (Has(errs, sFit))
			s.Set("strap", "bad", Why(errs.Where(i => sFit.Contains(i.Proto))));
		else
		{
			// Unknown-length, loop and head tags are searched in all entries, whatever their
			// Level.
			var uk = Has(entries, "lenUnk", "loopUnk", "headUnk");
			var all = model.Loops.Where(l => l.Built).ToList();
			var slot = style == "S02"
				? P.Phrase("st.strap.window", P.R(refs.Strap.B, 2), P.R(refs.Strap.T, 2), P.R(shape.W, 2))
				: P.Phrase("st.strap.slot", P.R(refs.Strap.B, 2), P.R(refs.Strap.T, 2), P.R(shape.W, 2), P.R(shape.H.GetValueOrDefault(), 2));
			var head = P.Phrase(model.Strap.HeadPass == "ok" ? "st.strap.headPass" : "st.strap.headOut");
			// Each built loop lists its needed length to 1 decimal, or ? when unknown.
			var need = string.Join("、", all.Select(l => P.Phrase("st.strap.need", l.ShortName, l.Lneed is { } ln ? P.R(ln, 1) : "?")));
			// Needed-versus-available wording is used only when strap length is known and at least
			// one loop is built.
			var avail = Join(slot, head, refs.Strap.La is { } lav && need.Length > 0 ? P.Phrase("st.strap.needAvail", need, P.R(lav, 1)) : need);
			// Unknown tags rank loop, then length, then head, and the limit text below follows the
			// same order.
			var tag = uk ? (Has(entries, "loopUnk")
				? P.Phrase("st.strap.loopUnk", Why(entries.Where(i => i.Proto == "loopUnk")))
				: Has(entries, "lenUnk")
					? P.Phrase("st.strap.lenUnk")
					: P.Phrase("st.strap.headUnk")) : "";
			var half = uk ? (Has(entries, "loopUnk") ? P.Phrase("st.lim.loop") : Has(entries, "lenUnk") ? P.Phrase("st.lim.len") : P.Phrase("st.lim.headPart")) : "";
			s.Set("strap", uk || Has(warns, sLim) ? "partial" : "ok", Join(avail, tag, Has(warns, sLim) ? Why(warns.Where(i => sLim.Contains(i.Proto))) : ""), half);
		}

		var pa = model.Path;
		if (pa == null)
			s.Set("path", "unknown", P.Phrase("st.path.noGeo"));
		else if (Has(errs, "pathHit"))
			s.Set("path", "bad", Why(errs.Where(i => i.Proto == "pathHit")) + (pa.Partial.Count > 0 ? "；" + P.Phrase("st.also", string.Join("；", pa.Partial)) : ""), string.Join("；", pa.Partial));
		else if (!pa.Any)
			s.Set("path", "off", P.Phrase("st.path.off"));
		else
		{
			// A copy is made so adding grow and zero notes leaves pa.Partial unchanged.
			var pEnts = new List<string>(pa.Partial);
			if (pa.Grow.Blocked) pEnts.Add(P.Phrase("st.path.grow"));
			if (pa.Zero) pEnts.Add(P.Phrase("st.path.zero"));
			var lim = string.Join("；", pEnts);
			s.Set("path", pEnts.Count > 0 ? "partial" : "ok", Join(lim, P.Phrase("st.path.all", PlantClipPaths.Summary(pa, style))), lim);
		}

		if (model.Drawable)
		{
			var dev = model.Device;
			// Members whose print size does not fit the device are listed with role name and size;
			// any one makes manufacturing bad.
			var over = model.Members.Where(r => !dev.Fits(model.PrintSize(r))).ToList();
			s.Set("mfg", over.Count > 0 ? "bad" : "ok",
				over.Count > 0 ? P.Phrase("st.mfg.bad", dev.Name, string.Join("、", over.Select(r => P.Phrase("def.member", PlantClipTemplateDefinition.RoleName(r, style), P.Size(model.PrintSize(r)))))) : P.Phrase("st.mfg.ok", dev.Name));
		}
		else s.Set("mfg", "unknown", "");

		// Only evidence kinds not marked na are used. Stale or incomplete gives partial, else any
		// record gives record, else unverified, which includes an empty list.
		var relevant = PlantClipTemplateDefinition.EvidenceKinds.Select(k => model.Records[k]).Where(x => x.State != "na").ToList();
		s.Set("real", relevant.Any(x => x.State is "stale" or "incomplete") ? "partial"
			: relevant.Any(x => x.State == "record") ? "record" : "unverified",
			string.Join("；", relevant.Select(x => P.Phrase("st.real.item", P.Phrase("recName." + x.Kind), P.Phrase("rec." + x.Kind + "." + x.State)))));
	}

	/// <summary>
	/// True when any issue's Proto is among the given tags.
	/// </summary>
	internal static bool Has(List<PlantClipIssue> l, params string[] cs) => l.Any(i => cs.Contains(i.Proto));
	internal static IEnumerable<PlantClipIssue> Matching(List<PlantClipIssue> l, params string[] cs) => l.Where(i => cs.Contains(i.Proto));
}
