/*
 * Fills the bearing-housing readout blocks of a template settings view model from the edited
 * parameter values and an evaluation result. Each block is built with BrhReadout and stored
 * through vm.SetBlock under a string id, and a block that does not apply to the chosen structure
 * is set to null. Both methods first ask BearingHousingSourceNotice for one optional notice,
 * tagged "seat" or "fit", and append it after the rule notice of most of their blocks. Derived
 * figures come from `source`, which may be null; the lines that need it are then left out, while
 * the rule notices still appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	/// <summary>
	/// Builds the seat, front, retainer-fix, base, flange, mount, split and envelope blocks.
	/// Structure and retainer are read from `values`, not from `source`, so the rule texts follow
	/// the current input even when `source` holds derived figures from another evaluation.
	/// </summary>
	private void RefreshBearingHousingSeatBlocks(
		TemplateSettingsViewModel vm,
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		BearingHousingEvaluation? current,
		bool pending,
		BearingHousingEvaluation? source,
		CadPartSetTemplateInstance shown)
	{
		// Holds either nothing or the single source notice, and is appended to every block here
		// except retfix-readout.
		var notices = Array.Empty<DeskPlateNotice>();
		var sourceNotice = BearingHousingSourceNotice(current, pending, source, shown, "seat");
		if (sourceNotice is not null)
		{
			notices = [sourceNotice];
		}

		var structure = BearingHousingParameterResolver.Structure(values);
		var hasRetainer = BearingHousingParameterResolver.RetainerOn(values);
		// BearingHousingDerivedLine can yield null for a missing figure, and OfType drops those
		// nulls, so a missing diameter simply leaves its line out.
		var lines = new[]
		{
			BearingHousingDerivedLine(source, "d.Ds", 3),
			BearingHousingDerivedLine(source, "d.Rb", 2)
		}.OfType<DeskPlateLine>().ToList();
		// Either contact may be null; the rear one drives the two extra seat lines below.
		var (rear, frontContact) = BearingHousingContacts(source);
		if (rear is not null)
		{
			lines.Add(new DeskPlateLine(
				BearingHousingDerivedName("d.cArea"),
				BrhF("Design.BearingHousing.Contact.AreaValue", BrhMm3(rear.Area),
					BearingHousingArgumentText(rear.Formula),
					rear.PolyArea is { } area ? BrhMm3(area) : "—"),
				"Design.BearingHousing.Contact.Rear.Area")
			{
				WrapLabel = true
			});
			lines.Add(new DeskPlateLine(
				BrhT("Design.BearingHousing.Contact.Band"),
				BrhF("Design.BearingHousing.Contact.BandValue",
					BrhMm3(rear.Zones.Ci), BrhMm3(rear.Zones.Co)),
				"Design.BearingHousing.Contact.Rear.Band")
			{
				WrapLabel = true
			});
		}
		// Notice order in the block is the fixed seat rule first, then the source notice.
		vm.SetBlock(
			"seat-readout",
			BrhReadout(
				"seat-readout",
				lines,
				[
					new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT("Design.BearingHousing.Seat.Rule"),
						"Design.BearingHousing.Seat.Rule"),
					.. notices
				]));

		var frontLines = new List<DeskPlateLine>();
		var topGap = BearingHousingDerivedLine(source, "d.Lstop", 3);
		if (topGap is not null)
		{
			frontLines.Add(topGap);
		}
		// A NaN or infinite d.gAx skips the line rather than printing a non-number.
		if (source is not null &&
			double.IsFinite(source.Derived("d.gAx")))
		{
			// The label changes with the layout: a structure other than S03 without a retainer
			// shows the figure as free room, for example S01 with the retainer off, while S03 or
			// any retainer shows the derived name.
			frontLines.Add(new DeskPlateLine(
				structure != BearingHousingStructure.S03 && !hasRetainer
					? BrhT("Design.BearingHousing.Front.Room")
					: BearingHousingDerivedName("d.gAx"),
				BearingHousingParameterResolver.R(
					source.Derived("d.gAx"), 3) + " mm",
				"Design.BearingHousing.Derived.d.gAx")
			{
				WrapLabel = true
			});
		}
		// A touching front contact shows its area; otherwise the gap value d.gAx is shown, without
		// the finiteness check used above.
		if (frontContact is not null && source is not null)
		{
			frontLines.Add(new DeskPlateLine(
				BrhT(structure == BearingHousingStructure.S03
					? "Design.BearingHousing.Contact.FrontHalf"
					: "Design.BearingHousing.Contact.FrontCover"),
				frontContact.Touching
					? BrhF("Design.BearingHousing.Contact.FrontTouchValue",
						BrhMm3(frontContact.Area))
					: BrhF("Design.BearingHousing.Contact.FrontGapValue",
						BrhMm3(source.Derived("d.gAx"))),
				"Design.BearingHousing.Contact.Front.Area")
			{
				WrapLabel = true
			});
		}
		// S03 is tested before the retainer flag, so an S03 housing gets RuleS03 even with a
		// retainer on.
		var frontRuleKey = structure == BearingHousingStructure.S03
			? "Design.BearingHousing.Front.RuleS03"
			: hasRetainer
				? "Design.BearingHousing.Front.RuleRet"
				: "Design.BearingHousing.Front.RuleNone";
		vm.SetBlock(
			"front-readout",
			BrhReadout(
				"front-readout",
				frontLines,
				[
					new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT(frontRuleKey),
						"Design.BearingHousing.Front.Rule"),
					.. notices
				]));
		// Only shown with a retainer on a structure other than S03; S02 gets its own rule and
		// every other structure the S01 text. This block carries no source notice.
		vm.SetBlock(
			"retfix-readout",
			hasRetainer && structure != BearingHousingStructure.S03
				? BrhReadout(
					"retfix-readout",
					[],
					[
						new DeskPlateNotice(Controls.PpNoticeKind.Info,
							BrhT(structure == BearingHousingStructure.S02
								? "Design.BearingHousing.RetFix.RuleS02"
								: "Design.BearingHousing.RetFix.RuleS01"),
							"Design.BearingHousing.RetFix.Rule")
					])
				: null);
		// Base and flange blocks exclude each other: S02 gets only the flange block, all other
		// structures only the base block.
		vm.SetBlock(
			"base-readout",
			structure == BearingHousingStructure.S02
				? null
				: BrhReadout(
					"base-readout",
					[],
					[
						new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT("Design.BearingHousing.Base.Rule"),
						"Design.BearingHousing.Base.Rule"),
						.. notices
					]));
		vm.SetBlock(
			"flange-readout",
			structure == BearingHousingStructure.S02
				? BrhReadout(
					"flange-readout",
					[],
					[
						new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT("Design.BearingHousing.Flange.Rule"),
						"Design.BearingHousing.Flange.Rule"),
						.. notices
					])
				: null);

		var mountNotices = new List<DeskPlateNotice>
		{
			new(Controls.PpNoticeKind.Info,
				BrhT("Design.BearingHousing.Mount.Rule"),
				"Design.BearingHousing.Mount.Rule")
		};
		// A tool choice of "unk" adds a warning after the mount rule.
		if (BearingHousingParameterResolver.T(values, "hw.tool") == "unk")
		{
			mountNotices.Add(new DeskPlateNotice(
				Controls.PpNoticeKind.Warning,
				BrhT("Design.BearingHousing.Mount.ToolUnknown"),
				"Design.BearingHousing.Mount.ToolUnknown"));
		}
		var toolLines = new List<DeskPlateLine>();
		if (source is not null)
		{
			// One line per tool: its state text, followed by the names of the parts listed in Who,
			// joined with the localized separator, when that list is not empty.
			foreach (var tool in source.Tools)
			{
				toolLines.Add(new DeskPlateLine(
					BearingHousingArgumentText(tool.Name),
					BrhT($"Design.BearingHousing.Dim.Tool.{tool.StateKey}") +
					(tool.Who.Count > 0
						? BrhF("Design.BearingHousing.Mount.ToolWho",
							string.Join(BrhT("Design.BearingHousing.Arg.ListSeparator"),
								tool.Who.Select(w => BearingHousingPartName(source, w))))
						: ""),
					"Design.BearingHousing.Mount.Tool." + BearingHousingSafeId(tool.Key))
				{
					WrapLabel = true
				});
			}
		}
		vm.SetBlock(
			"mount-readout",
			BrhReadout("mount-readout", toolLines, [.. mountNotices, .. notices]));
		// The split block exists only for the S03 structure.
		vm.SetBlock(
			"split-readout",
			structure == BearingHousingStructure.S03
				? BrhReadout(
					"split-readout",
					[],
					[
						new DeskPlateNotice(Controls.PpNoticeKind.Info,
							BrhT("Design.BearingHousing.Split.Rule"),
							"Design.BearingHousing.Split.Rule"),
						.. notices
					])
				: null);

		var envNotices = new List<DeskPlateNotice>
		{
			new(Controls.PpNoticeKind.Info,
				BrhT("Design.BearingHousing.Env.Rule"),
				"Design.BearingHousing.Env.Rule")
		};
		// An outside mount with a blank or whitespace-only reason puts a Danger notice at index 0,
		// so it is listed before the environment rule.
		if (BearingHousingParameterResolver.T(values, "env.mount") == "out" &&
			BearingHousingParameterResolver.T(values, "env.mountWhy").Trim().Length == 0)
		{
			envNotices.Insert(0, new DeskPlateNotice(
				Controls.PpNoticeKind.Danger,
				BrhT("Design.BearingHousing.Env.WhyMissing"),
				"Design.BearingHousing.Env.WhyMissing"));
		}
		var envLines = new List<DeskPlateLine>();
		// The overall envelope line is shown only when the size has exactly three components.
		if (source?.EnvelopeSize is { Count: 3 } envSize)
		{
			envLines.Add(new DeskPlateLine(
				BearingHousingDerivedName("d.env"),
				BrhT3(envSize),
				"Design.BearingHousing.Derived.d.env")
			{
				WrapLabel = true
			});
		}
		// A null source or product gives an empty sequence, so no part lines are added.
		foreach (var part in source?.Product?.Parts ??
			Enumerable.Empty<BearingHousingProductPart>())
		{
			envLines.Add(new DeskPlateLine(
				BearingHousingArgumentText(part.Name),
				BrhF("Design.BearingHousing.Env.PartValue",
					BearingHousingPurposeName(part.Purpose),
					BrhT(part.InProduct
						? "Design.BearingHousing.Env.In"
						: "Design.BearingHousing.Env.Out"),
					BrhT3(BearingHousingEnvelope.SizeOf(part.Box))),
				"Design.BearingHousing.Env.Part." + BearingHousingSafeId(part.Key))
			{
				WrapLabel = true
			});
		}
		vm.SetBlock(
			"env-readout",
			BrhReadout("env-readout", envLines, [.. envNotices, .. notices]));
	}

	/// <summary>
	/// Builds the fit and BOM blocks and hands the process, status and pose blocks to their
	/// helpers. Unlike the seat method, structure and retainer come from source.Spec, so they match
	/// the evaluation whose figures are shown.
	/// </summary>
	private void RefreshBearingHousingFitBlocks(
		TemplateSettingsViewModel vm,
		IReadOnlyDictionary<string, TemplateParameterValue> values,
		BearingHousingEvaluation? current,
		bool pending,
		BearingHousingEvaluation? source,
		CadPartSetTemplateInstance shown)
	{
		// Maps the in-product flag to the localized in or out text used in the BOM values.
		string Scope(bool inProduct) =>
			BrhT(inProduct
				? "Design.BearingHousing.Env.In"
				: "Design.BearingHousing.Env.Out");
		var notices = Array.Empty<DeskPlateNotice>();
		var sourceNotice = BearingHousingSourceNotice(current, pending, source, shown, "fit");
		if (sourceNotice is not null)
		{
			notices = [sourceNotice];
		}
		var lines = new[]
		{
			BearingHousingDerivedLine(source, "d.Ds", 3),
			BearingHousingDerivedLine(source, "d.cD", 3),
			BearingHousingDerivedLine(source, "d.cr", 3)
		}.OfType<DeskPlateLine>().ToList();
		// The fit mode line goes first and is shown even when there is no source.
		lines.Insert(0, new DeskPlateLine(
			BrhT("Design.BearingHousing.Fit.Mode"),
			BearingHousingChoiceName(
				"fit.mode",
				BearingHousingParameterResolver.T(values, "fit.mode")),
			"Design.BearingHousing.Fit.Mode"));
		var fitNotices = new List<DeskPlateNotice>
		{
			new(Controls.PpNoticeKind.Info,
				BrhT("Design.BearingHousing.Fit.Rule"),
				"Design.BearingHousing.Fit.Rule")
		};
		if (source is not null)
		{
			var fitMembers = source.Spec.Members;
			var fitStructure = source.Spec.Structure;
			// A retainer is detected by the "ret" member key in the evaluated spec.
			var fitHasRetainer = fitMembers.Contains("ret");
			var fitCoverFixed = fitStructure == BearingHousingStructure.S03 ||
				fitHasRetainer;
			if (double.IsFinite(
				source.Derived("d.gAx")))
			{
				// With a fixed cover, S03 or a retainer, the text pairs d.gAx with the stop length
				// d.Lstop; otherwise it reports d.gAx as free room.
				lines.Add(new DeskPlateLine(
					BrhT("Design.BearingHousing.Fit.Axial"),
					fitCoverFixed
						? BrhF("Design.BearingHousing.Fit.AxialStop",
							BrhMm3(source.Derived("d.gAx")),
							BrhMm3(source.Derived("d.Lstop")))
						: BrhF("Design.BearingHousing.Fit.AxialRoom",
							BrhMm3(source.Derived("d.gAx"))),
					"Design.BearingHousing.Fit.Axial")
				{
					WrapLabel = true
				});
			}
			var (rearFit, frontFit) = BearingHousingContacts(source);
			if (rearFit is not null)
			{
				lines.Add(new DeskPlateLine(
					BrhT("Design.BearingHousing.Fit.RearTrue"),
					BearingHousingContactValue(rearFit),
					"Design.BearingHousing.Fit.RearTrue")
				{
					WrapLabel = true
				});
				// A contact notice, when one is returned, goes to index 0. If both rear and front
				// give one, the front notice is inserted later and so ends first: front, rear, fit
				// rule, source notice.
				var rearOutside = BearingHousingContactNotice(rearFit,
					"Design.BearingHousing.Fit.RearOutside");
				if (rearOutside is not null)
				{
					fitNotices.Insert(0, rearOutside);
				}
			}
			// The front line is always added once a source exists: no contact, touching with its
			// value, or apart.
			lines.Add(new DeskPlateLine(
				BrhT("Design.BearingHousing.Fit.FrontTrue"),
				frontFit is null
					? BrhT("Design.BearingHousing.Fit.FrontNone")
					: frontFit.Touching
						? BearingHousingContactValue(frontFit)
						: BrhT("Design.BearingHousing.Fit.FrontApart"),
				"Design.BearingHousing.Fit.FrontTrue")
			{
				WrapLabel = true
			});
			if (frontFit is not null)
			{
				var frontOutside = BearingHousingContactNotice(frontFit,
					"Design.BearingHousing.Fit.FrontOutside");
				if (frontOutside is not null)
				{
					fitNotices.Insert(0, frontOutside);
				}
			}
		}
		vm.SetBlock(
			"fit-readout",
			BrhReadout(
				"fit-readout",
				lines,
				fitNotices.Concat(notices).ToArray()));
		// The process block is refreshed between the fit and status blocks.
		RefreshBearingHousingProcessBlock(vm, values, source);
		vm.SetBlock(
			"status-readout",
			BrhReadout(
				"status-readout",
				BearingHousingStatusLines(source, "Design.BearingHousing.Check"),
				[
					new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT("Design.BearingHousing.Check.Rule"),
						"Design.BearingHousing.Check.Rule"),
					.. notices
				]));
		var bomLines = new List<DeskPlateLine>();
		if (source is not null)
		{
			var bomStructure = source.Spec.Structure;
			// Each required member becomes one printed line, always counted as in the product.
			foreach (var key in source.RequiredMembers)
			{
				bomLines.Add(new DeskPlateLine(
					BearingHousingRoleName(key, bomStructure),
					BrhF("Design.BearingHousing.Bom.PrintedValue", Scope(true)),
					"Design.BearingHousing.Bom.Print." + key)
				{
					WrapLabel = true
				});
			}
			// Only the purchased lines of the spec's BOM are listed here; their scope follows each
			// line's own InProduct flag.
			foreach (var line in BearingHousingParameterResolver.BomLines(source.Spec)
				.Where(l => l.Purpose == CadPartPurpose.Purchased))
			{
				bomLines.Add(new DeskPlateLine(
					BearingHousingArgumentText(line.Name),
					BrhF("Design.BearingHousing.Bom.PurchasedValue",
						line.Quantity,
						BearingHousingArgumentText(line.SpecSource),
						Scope(line.InProduct)),
					"Design.BearingHousing.Bom.Purchased." + line.PositionKey)
				{
					WrapLabel = true
				});
			}
			// A part keyed "shaft" is listed once, as a reference or as another purchased item,
			// depending on its purpose.
			if (source.Product?.Parts.FirstOrDefault(p =>
					p.Key == "shaft") is { } part)
			{
				bomLines.Add(new DeskPlateLine(
					BearingHousingArgumentText(part.Name),
					BrhF(part.Purpose == CadPartPurpose.Reference
						? "Design.BearingHousing.Bom.RefValue"
						: "Design.BearingHousing.Bom.OtherPurchased",
						Scope(part.InProduct)),
					"Design.BearingHousing.Bom.Part." + part.Key)
				{
					WrapLabel = true
				});
			}
			// Mount and tool always get a reference line outside the product, whatever the
			// parameters say.
			foreach (var refKey in new[] { "mount", "tool" })
			{
				bomLines.Add(new DeskPlateLine(
					BrhT("Design.BearingHousing.Bom." +
						(refKey == "mount" ? "RefMount" : "RefTool")),
					BrhF("Design.BearingHousing.Bom.RefValue", Scope(false)),
					"Design.BearingHousing.Bom.Ref." + refKey)
				{
					WrapLabel = true
				});
			}
		}
		vm.SetBlock(
			"bom-readout",
			BrhReadout(
				"bom-readout",
				bomLines,
				[
					new DeskPlateNotice(Controls.PpNoticeKind.Info,
						BrhT("Design.BearingHousing.Bom.Rule"),
						"Design.BearingHousing.Bom.Rule"),
					.. notices
				]));
		// The pose blocks are refreshed last, after every readout above.
		RefreshBearingHousingPoseBlocks(vm, values, source);
	}
}
