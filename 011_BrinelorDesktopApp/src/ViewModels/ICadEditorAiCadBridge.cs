/*
 * Declares the calls a CAD editor makes into the AI CAD layer. These cover applying a versioned
 * design candidate to the current or a new project, undoing that apply, reporting project saves,
 * and rebuilding a CadDocument from an operation graph or from CadQuery parameters. Every
 * asynchronous member takes a CancellationToken.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Resources;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public interface ICadEditorAiCadBridge
{
	string AccountScope{get;}

	bool CanRebuildOperations{get;}

	Task<CadAiCandidateApplication> ApplyCandidateAsync(string designId,int version,bool toNewProject,CancellationToken token);
	Task<CadProjectSnapshot> UndoApplyAsync(string localProjectId,CancellationToken token);
	/// <summary>
	/// ProjectSavedAsync and ProjectSaveFailed both take the local project id and owner scope, so
	/// the success and failure reports for one save are keyed the same way.
	/// </summary>
	Task<string> ProjectSavedAsync(string localProjectId,CadProjectSnapshot snapshot,string displayName,string locationToken,bool saveAs,string ownerScope,CancellationToken token);
	void ProjectSaveFailed(string localProjectId,string ownerScope);
	Task RecordAppliedSnapshotAsync(string localProjectId,CadProjectSnapshot snapshot,CancellationToken token);
	Task<CadDocument> RebuildOperationsAsync(CadDocument baseline,JsonElement graph,CadFeaturePlanSource plan,CancellationToken token);
	Task<CadDocument> RebuildCadQueryAsync(CadDocument baseline,System.Collections.Generic.IReadOnlyList<CadQueryParameter> parameters,CancellationToken token);
	Task<CadDocument> AcceptCadQueryCandidateAsync(CadDocument baseline,CadDocument candidate,CancellationToken token);
	Task NotifyCadQueryAppliedAsync(CadProjectSnapshot snapshot,CancellationToken token);
	Task<string> QuotaTextAsync(CadDocument document,CancellationToken token);
}
