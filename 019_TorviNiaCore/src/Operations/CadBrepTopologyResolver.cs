/*
 * Decides whether a stored topology binding's members can be carried forward to a target revision
 * by walking a chain of history steps, or whether the user must rebind. Resolve starts from the
 * binding's members and revision. Each step must keep the same project, item and origin and begin
 * where the previous one ended. Each member is mapped through a one-to-one, semantics-preserving
 * transition, and the result is checked against the step's recorded selection. Any failure returns
 * no members and a reason code. Confirm builds the replacement binding after a user rebinds.
 */
namespace TorviNia.Core.Operations;
public sealed record CadBrepTopologyTransition(string Previous, IReadOnlyList<string>Current, bool SemanticPreserved);
public sealed record CadBrepTopologyHistoryStep(Guid ProjectId,Guid ItemId,long FromRevision,long ToRevision,CadBrepTopologyOrigin Origin,bool OperatorHistorySupported,IReadOnlyList<CadBrepTopologyTransition>Transitions,IReadOnlyList<string>CurrentSelectionMembers);
public sealed record CadBrepTopologyResolution(bool RequiresRebinding,IReadOnlyList<string>Members,string Reason);
public static class CadBrepTopologyResolver
{
 public static CadBrepTopologyResolution Resolve(CadBrepTopologyBinding binding,long targetRevision,IReadOnlyList<CadBrepTopologyHistoryStep>trustedHistory)
 {ArgumentNullException.ThrowIfNull(binding);ArgumentNullException.ThrowIfNull(trustedHistory);
  if(!Valid(binding)||targetRevision<binding.Revision)return Reject("INVALID_BINDING");
  string[]members=binding.Members.ToArray();long expectedFrom=binding.Revision;
  foreach(CadBrepTopologyHistoryStep step in trustedHistory)
  {if(step is null||step.ProjectId!=binding.ProjectId||step.ItemId!=binding.ItemId||step.Origin!=binding.Origin)return Reject("SOURCE_IDENTITY_CHANGED");
   // Steps must be contiguous. For example, a binding at revision 3 with steps 3→5 then 5→8
   // reaches target 8, while a step 4→6 or one ending past the target is rejected.
   if(!step.OperatorHistorySupported||step.FromRevision!=expectedFrom||step.ToRevision<=expectedFrom||step.ToRevision>targetRevision)return Reject("HISTORY_CHAIN_BROKEN");
   // Previous names are required to be unique, so the SingleOrDefault lookup below finds at most
   // one match and cannot throw on duplicates.
   if(step.Transitions is null||step.Transitions.Any(t=>t is null||string.IsNullOrWhiteSpace(t.Previous)||!Set(t.Current))||step.Transitions.Select(t=>t.Previous).Distinct(StringComparer.Ordinal).Count()!=step.Transitions.Count||!Set(step.CurrentSelectionMembers))return Reject("INVALID_HISTORY");
   List<string>successors=new(members.Length);foreach(string member in members)
   {CadBrepTopologyTransition? t=step.Transitions.SingleOrDefault(t=>t.Previous==member);if(t is null||!t.SemanticPreserved||t.Current.Count!=1)return Reject("ELEMENT_DELETED_SPLIT_OR_CHANGED");
    // The successor must appear in exactly one transition's Current list and not already be
    // claimed by another member. Otherwise two elements have collapsed into one.
    string successor=t.Current[0];if(step.Transitions.Count(t=>t.Current.Contains(successor,StringComparer.Ordinal))!=1||successors.Contains(successor,StringComparer.Ordinal))return Reject("ELEMENT_MERGED");successors.Add(successor);}
   if(!successors.ToHashSet(StringComparer.Ordinal).SetEquals(step.CurrentSelectionMembers))return Reject("SELECTION_MEMBERS_CHANGED");
   members=successors.ToArray();expectedFrom=step.ToRevision;}
  // With empty history, expectedFrom stays at the binding's revision, so the members come back
  // unchanged only when the target equals that revision.
  if(expectedFrom!=targetRevision)return Reject("HISTORY_CHAIN_INCOMPLETE");
  return new(false,members,"SOURCE_CHAIN_VERIFIED");
 }
 public static CadBrepTopologyBinding Confirm(CadBrepTopologyBinding previous,long selectedRevision,long currentRevision,CadBrepTopologyOrigin selectedOrigin,IReadOnlyList<string>? selectedMembers,Guid userConfirmationId)
 {ArgumentNullException.ThrowIfNull(previous);var replacement=previous with{Revision=selectedRevision,Origin=selectedOrigin,Members=selectedMembers?.ToArray(),ConfirmationId=userConfirmationId};
  // A selection taken from any revision other than the current one, or one reusing the prior
  // confirmation id, is refused.
  if(selectedRevision!=currentRevision||selectedRevision<previous.Revision||!Valid(replacement)||userConfirmationId==previous.ConfirmationId)throw new InvalidDataException("TOPOLOGY_REBIND_CONFIRMATION_STALE_OR_INVALID");
  return replacement;
 }
 private static bool Valid(CadBrepTopologyBinding b)=>b.ProjectId!=Guid.Empty&&b.ItemId!=Guid.Empty&&b.Revision>=0&&b.ConfirmationId!=Guid.Empty&&b.Origin is not null&&b.Origin.InstanceId!=Guid.Empty&&!string.IsNullOrWhiteSpace(b.Origin.NodeId)&&!string.IsNullOrWhiteSpace(b.Origin.OutputRole)&&!string.IsNullOrWhiteSpace(b.Origin.ElementRole)&&Set(b.Members)&&b.Members.Count>0;
 /// <summary>
 /// An empty list passes this check, which is why Valid also requires at least one member.
 /// </summary>
 private static bool Set(IReadOnlyList<string>? values)=>values!=null&&values.All(v=>!string.IsNullOrWhiteSpace(v))&&values.Distinct(StringComparer.Ordinal).Count()==values.Count;
 private static CadBrepTopologyResolution Reject(string reason)=>new(true,Array.Empty<string>(),reason);}
