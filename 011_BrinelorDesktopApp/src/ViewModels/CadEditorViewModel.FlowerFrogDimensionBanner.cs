/*
 * Chooses the status banner text for the flower frog dimension editing session by checking its
 * states in a fixed priority order. It also wraps labels for that session and returns the stem
 * axis centre, but only when the stem reference can be relied on.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
	// WS041B3b-2: 「表达被拒绝」的草案取得 + 最近被拒绝候选的图样实体隔离快照。
	private (TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Frames)? _ffgDiagnostic;

	/// <summary>
	/// Order matters here: a pending await outranks a usable result, which hides the banner. A
	/// recorded diagnostic then outranks Building, so conflicts show even during a build.
	/// </summary>
	private string? FlowerFrogDimensionBanner()
	{
		TemplateEditSession<CadPartSetTemplateInstance>? session = this._ffgEdit;
		if (session == null)
		{
			return null;
		}
		if (this._ffgAwait != null)
		{
			return CadTexts["FlowerFrog.Dim.Banner.Await"];
		}
		if (session.CanUseCurrentResult)
		{
			return null;
		}
		if (this._ffgDiagnostic != null)
		{
			return CadTexts["FlowerFrog.Dim.Banner.Conflict"];
		}
		if (session.State == TemplateEditState.Building)
		{
			return CadTexts["FlowerFrog.Dim.Banner.Building"];
		}
		CadPartSetTemplateInstance? committed = session.Committed;
		if (committed == null)
		{
			// Without a committed instance, the preview banner appears only when a result exists;
			// otherwise no banner is shown.
			if (this._ffgResult == null)
			{
				return null;
			}
			return CadTexts["FlowerFrog.Dim.Banner.Preview"];
		}
		return CadTexts.Format("FlowerFrog.Dim.Banner.Committed", new object[] { committed.ResultVersion });
	}

	private static string FlowerFrogWrapLabel(string text)
	{
		// Wraps the label at a width of 40.
		return PlantLabelWrapLabel(text, 40);
	}

	private static (double, double)? FlowerFrogStemAxis(TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogModel model)
	{
		FlowerFrogStem? stem = model.References?.Stem;
		if (stem != null && stem.Use && stem.Known)
		{
			FlowerFrogStemCheck? check = model.Stem;
			// The stem must be used, known, not lost and have a hole; any failed check yields
			// null.
			if (check != null && !check.ReferenceLost && check.Hole != null)
			{
				return (check.Cx, check.Cy);
			}
		}
		return null;
	}
}
