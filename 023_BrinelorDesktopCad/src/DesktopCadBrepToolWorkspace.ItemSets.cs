/*
 * Handles two groups of tools: item sets, which hold several independently authored members under
 * one creation authority, and a one-time local-region search-and-replace workflow. For
 * set_item_set, each member definition is compiled into a program that keeps producer instances
 * from the previous member with the same role. The set is then serialized, checked for identity
 * and resource budgets, and evaluated member by member. Only then are the source, results and
 * cleared selections committed. Local-region work follows a fixed order: attach a frozen scope,
 * run the search once, and only after a FiniteCandidatesExceeded search may one replacement be
 * made and checked against target points.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Cad;
public sealed partial class DesktopCadBrepToolWorkspace
{
    private async Task<object?> DispatchItemSetAsync(DesktopCadBrepToolRequest request,CancellationToken token)
    {
        if(!IsItemSet||CatalogVersion is not ("desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38"))throw new InvalidOperationException("BREP_ITEM_SET_AUTHORITY");
        // Listing tools take no arguments and return the current outputs with an empty edge
        // selection. Any other tool name except set_item_set is rejected below.
        if(request.Tool is "list_items" or "list_edges"){Arguments<Empty>(request);return new{Items=ItemOutputs,EdgeSelection=Array.Empty<object>(),Authority="independent-items-select-after-adoption"};}
        if(request.Tool!="set_item_set")throw new InvalidOperationException("BREP_ITEM_SET_AUTHORITY");
        var input=Arguments<ItemSetInput>(request);ValidateMembers(input.Items);
        var previous=ItemOutputs;
        // Once a set exists, roles and names must match the previous ones in the same order, so
        // only definitions can change. For example, a previous [(a,A),(b,B)] against an input
        // [(b,B),(a,A)] throws.
        if(previous.Count>0&&!previous.Select(x=>(x.Role,x.Name)).SequenceEqual(input.Items.Select(x=>(x.Role,x.Name))))throw new InvalidOperationException("BREP_ITEM_SET_ROLE_CHANGE");
        // ItemId and ObjectId come only from the workspace and role, so resubmitting a role
        // reproduces its identities. A member whose role existed before has its producers carried
        // over from the old source.
        var members=input.Items.Select(x=>{var id=ItemIdentity(_workspaceId,"item",x.Role);var instance=ItemIdentity(_workspaceId,"object",x.Role);var authored=CompileAuthorProgram(request,_creation!.Project,id,x.Definition);var old=previous.SingleOrDefault(p=>p.Role==x.Role);if(old is not null)authored=PreserveItemProducers(authored,old.SourceJson);return new DesktopCadBrepItemOutput(x.Role,x.Name,id,instance,authored);}).ToArray();
        var set=new DesktopCadBrepItemSet(1,_creation!.Project,_creation.Item,_workspaceId,members);
        var candidate=JsonSerializer.Serialize(set,Json);
        // The size limit is measured on the serialized UTF-8 text. 67,108,864 bytes is 64 MiB.
        ValidateItemSet(set,_creation);
        if(System.Text.Encoding.UTF8.GetByteCount(candidate)>67_108_864)throw new InvalidDataException("BREP_ITEM_SET_RESOURCE_LIMIT");
        // No state changes until every member has evaluated and cancellation has been checked, so
        // a failure leaves the previous source and results in place.
        var rebuilt=await EvaluateItemSetAsync(set,token,previous).ConfigureAwait(false);token.ThrowIfCancellationRequested();
        _source=candidate;_itemSetResults=rebuilt;_selections.Clear();
        return new{Items=members.Select(x=>new{x.Role,x.Name,x.ItemId,x.ObjectId,Fingerprint=TorviNia.Core.Procedural.CadBrepDocumentState.Fingerprint(x.SourceJson)}),Source=SourceFingerprint};
    }
    /// <summary>
    /// Members are evaluated in set order, and each result is validated before the next member
    /// starts. A prior source is passed only when the same role existed and its source actually
    /// changed. An identical prior is nulled, so an unchanged member is evaluated with no history.
    /// </summary>
    private async Task<IReadOnlyList<DesktopCadBrepResult>> EvaluateItemSetAsync(DesktopCadBrepItemSet set,CancellationToken token,IReadOnlyList<DesktopCadBrepItemOutput>? previous=null)
    {
        // One exact worker evaluates every authored member. A prior accepted item can
        // be used only as its own immutable historical candidate and cannot authorize
        // or influence another member's topological-identity decision.
        var results=new List<DesktopCadBrepResult>();foreach(var member in set.Items){var prior=previous?.SingleOrDefault(x=>x.Role==member.Role)?.SourceJson;if(prior==member.SourceJson)prior=null;var result=await _evaluate(member.SourceJson,prior,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();ValidateResult(member.SourceJson,prior,result);results.Add(result);}return results;
    }
    /// <summary>
    /// Rebuilds a stored set from JSON and applies the same checks used when the set was authored.
    /// A null deserialization counts as an identity failure.
    /// </summary>
    private static DesktopCadBrepItemSet ReadItemSet(string source,DesktopCadBrepCreationAuthority authority)
    {
        var set=JsonSerializer.Deserialize<DesktopCadBrepItemSet>(source,Json)??throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");
        ValidateItemSet(set,authority);return set;
    }
    private static void ValidateItemSet(DesktopCadBrepItemSet set,DesktopCadBrepCreationAuthority authority)
    {
        // The authority must allow independent items, and the set must be version 1, belong to the
        // authority's project and anchor item, and carry a non-empty workspace.
        if(!authority.IndependentItems||set.Version!=1||set.Project!=authority.Project||set.AnchorItem!=authority.Item||set.Workspace==Guid.Empty)throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");
        if(set.Items is null||set.Items.Any(x=>x is null))throw new InvalidDataException("BREP_ITEM_SET_MEMBERS");
        // Reuses the member rules by projecting to members with a default definition, so stored
        // sets obey the same count and role limits as new input.
        ValidateMembers(set.Items.Select(x=>new ItemSetMember(x.Role,x.Name,default)).ToArray());
        int nodes=0,points=0,bodies=0;
        // Each member's ids must re-derive from its role, and its program must name the set's
        // project and the member's own ItemId. Nodes, control points and logical bodies are summed
        // across all members.
        foreach(var item in set.Items){if(item.ItemId!=ItemIdentity(set.Workspace,"item",item.Role)||item.ObjectId!=ItemIdentity(set.Workspace,"object",item.Role))throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");var p=ReadProgram(item.SourceJson);p.Validate();if(p.Project!=set.Project||p.Item!=item.ItemId)throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");nodes+=p.Nodes.Count;points+=DesktopCadBrepGraphBudget.CountControlPoints(p);bodies+=p.CountLogicalBodies();}
        // The budgets apply to the combined totals, not per member.
        if(nodes>256||points>4096||bodies>256)throw new InvalidDataException("BREP_ITEM_SET_RESOURCE_LIMIT");
    }
    private static void ValidateMembers(IReadOnlyList<ItemSetMember>? members)
    {
        // Rules: 2 to 32 members. Each role is 1 to 48 characters of ASCII letters, digits, '-' or
        // '_'. Each name is non-blank, at most 128 characters and free of control characters. No
        // two roles may be equal under ordinal comparison.
        if(members is null||members.Count is<2 or>32||members.Any(x=>x is null||x.Role is null or {Length:<1 or>48}||x.Role.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'))||string.IsNullOrWhiteSpace(x.Name)||x.Name.Length>128||x.Name.Any(char.IsControl))||members.Select(x=>x.Role).Distinct(StringComparer.Ordinal).Count()!=members.Count)throw new InvalidDataException("BREP_ITEM_SET_MEMBERS");
    }
    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of "workspace/kind/role", with the workspace in N
    /// format. The result is deterministic, and the "item" and "object" kinds give different Guids
    /// for the same role.
    /// </summary>
    private static Guid ItemIdentity(Guid workspace,string kind,string role)=>new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{workspace:N}/{kind}/{role}"))[..16]);
    private static string PreserveItemProducers(string source,string previous)
    {
        var old=ReadProgram(previous);var authored=ReadProgram(source);
        // A node counts as the same only when Id, Kind and Version all match. Its new instance
        // string, quoted, is then replaced ordinally everywhere in the text, which also rewrites
        // references to it.
        foreach(var node in authored.Nodes){var same=old.Nodes.SingleOrDefault(n=>n.Id==node.Id&&n.Kind==node.Kind&&n.Version==node.Version);if(same is not null)source=source.Replace($"\"{node.Instance}\"",$"\"{same.Instance}\"",StringComparison.Ordinal);}
        // The old revision is applied before comparing, so a program that differs only by revision
        // maps back to the exact previous text.
        authored=ReadProgram(source) with{Revision=old.Revision};source=JsonSerializer.Serialize(authored,Json);
        // The revision increases only when content changed, for example from 4 to 5. Overflow
        // throws because of the checked arithmetic.
        return source==previous?previous:JsonSerializer.Serialize(authored with{Revision=checked(old.Revision+1)},Json);
    }
    /// <summary>
    /// Returns a copy made by a JSON round trip, so callers cannot alter the stored state.
    /// </summary>
    public DesktopCadBrepLocalRegionState? LocalRegion=>_localRegion is null?null:JsonSerializer.Deserialize<DesktopCadBrepLocalRegionState>(JsonSerializer.Serialize(_localRegion,Json),Json);
    public async Task AttachLocalRegionAsync(DesktopCadBrepRegionScope scope,CancellationToken cancellationToken=default)
    {
        // The scope is frozen before waiting on the gate, so the later comparisons use a fixed
        // snapshot.
        var frozen=DesktopCadBrepLocalRegionSearch.Freeze(scope);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try{EnsurePersistenceHealthy();if(_localTrim is not null)throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_SCOPE");
            // A region can be attached only once, to a non-empty workspace that has no creation
            // authority and no recorded calls, under one of the listed catalogs.
            if(IsEmpty||_creation is not null||_localRegion is not null||_calls.Count>0||CatalogVersion is not ("desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19" or "desktop-brep-tools-v18"))throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_SCOPE");
            // The frozen scope must match the current catalog, fingerprint and exact source text,
            // and a region evaluator must exist.
            if(frozen.Catalog!=CatalogVersion||frozen.SourceFingerprint!=SourceFingerprint||frozen.Source!=_source||_regionEvaluator is null)throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_SCOPE");
            _localRegion=new(frozen,false,null,null);await PersistCoreAsync().ConfigureAwait(false);
        }finally{_gate.Release();}
    }
    private async Task<object> DispatchLocalRegionAsync(DesktopCadBrepToolRequest request,CancellationToken token)
    {
        var state=_localRegion??throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_REQUIRED");if(_regionEvaluator is null)throw new NotSupportedException("LOCAL_REGION_REPLACEMENT_UNAVAILABLE");
        // A finished search is returned from cache. SearchStarted is persisted before evaluating,
        // so a search that never stored its result is later reported as interrupted rather than
        // run again.
        if(request.Tool=="search_local_region"){Arguments<Empty>(request);if(state.Search is not null)return state.Search;if(state.SearchStarted)throw new InvalidOperationException("LOCAL_REGION_SEARCH_INTERRUPTED");if(_source!=state.Scope.Source)throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_STALE");_localRegion=state with{SearchStarted=true};await PersistCoreAsync().ConfigureAwait(false);var search=await DesktopCadBrepLocalRegionSearch.EvaluateAsync(_regionEvaluator,state.Scope,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();_localRegion=_localRegion with{Search=search};await PersistCoreAsync().ConfigureAwait(false);
            // On StandardAccepted, the last trial's source is adopted if it differs. It is
            // evaluated with the current source as prior and validated before replacing the source
            // and result.
            if(search.Route=="StandardAccepted"){var accepted=search.Trials[^1].Source;if(accepted!=_source){var rebuilt=await _evaluate(accepted,_source,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();ValidateResult(accepted,_source,rebuilt);_source=accepted;_result=rebuilt;_selections.Clear();}}
            return search;
        }
        if(request.Tool is not("replace_local_region" or "replace_local_nurbs_region"))throw new InvalidOperationException("LOCAL_REGION_TOOL");
        // A replacement is allowed only once, and only while the source still equals the scope's
        // source.
        if(state.ReplacementInstance is not null||_source!=state.Scope.Source)throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_STALE");
        if(state.Search is not{Route:"FiniteCandidatesExceeded"})throw new InvalidOperationException("LOCAL_REGION_STANDARD_EVIDENCE_REQUIRED");ValidateLocalRegionState(state,_source);
        // The nurbs tool supplies a rational definition, and the other tool supplies control-net
        // poles. Both are authored against the same scope.
        var next=request.Tool=="replace_local_nurbs_region"?DesktopCadBrepLocalRegionAuthor.ReplaceRational(state.Scope,Arguments<LocalRegionRationalDefinition>(request).Definition):DesktopCadBrepLocalRegionAuthor.Replace(state.Scope,Arguments<LocalRegionControlNet>(request).Poles);
        var result=await _regionEvaluator.ReplaceLocalRegionAsync(next,_source,state.Scope.TargetInstance,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();
        ValidateResult(next,_source,result);DesktopCadBrepLocalRegionAuthor.ValidateProof(state.Scope,next,result);
        // The replaced node's instance is read from the new program, so samples address the
        // surface that was actually produced.
        var instance=ReadProgram(next).Nodes.Single(n=>n.Id==state.Scope.Node).Instance;
        var samples=state.Scope.Targets.Select(p=>new DesktopCadBrepSurfaceSample(new DesktopCadBrepFaceReference(instance,"Surface"),p.U,p.V)).ToArray();
        var inspected=await _regionEvaluator.InspectSurfaceSamplesAsync(next,samples,token).ConfigureAwait(false);token.ThrowIfCancellationRequested();
        // The inspection must describe exactly the new source and return one position per sample.
        if(inspected.SourceFingerprint!=TorviNia.Core.Procedural.CadBrepDocumentState.Fingerprint(next)||inspected.Positions.Count!=samples.Length)throw new InvalidDataException("LOCAL_REGION_RESULT_SOURCE");
        // Euclidean distance to each target. For example, a target at (0,0,0) and a position at
        // (3,4,0) give 5.
        var residuals=inspected.Positions.Select((p,i)=>Math.Sqrt(Math.Pow(p.X-state.Scope.Targets[i].Position.X,2)+Math.Pow(p.Y-state.Scope.Targets[i].Position.Y,2)+Math.Pow(p.Z-state.Scope.Targets[i].Position.Z,2))).ToArray();
        // Any NaN, infinite or over-tolerance residual rejects the replacement before anything is
        // committed.
        if(residuals.Any(r=>!double.IsFinite(r)||r>state.Scope.PositionTolerance))throw new InvalidDataException("LOCAL_REGION_TARGET_DEVIATION");
        _source=next;_result=result;_selections.Clear();_localRegion=state with{ReplacementInstance=instance};
        return new{Source=SourceFingerprint,Replaced=state.Scope.Node,Instance=instance,ScopeFingerprint=state.Search!.ScopeFingerprint,Domain=(string?)"solid",Valid=true,TargetResiduals=residuals};
    }
}
