/*
 * Holds print-check data as immutable records: a build volume defaulting to 220 on each axis,
 * per-object issues, and a result that allows slicing only when it lists no issues.
 */
using System.Collections.Generic;
namespace TorviNia.Core.Printing;
public sealed record BuildVolume(double Width,double Depth,double Height){public static BuildVolume Default{get;}=new(220,220,220);}
public sealed record PrintIssue(PrintIssueKind Kind,System.Guid ObjectId,string Message,bool CanAutoFix);
public sealed record PrintCheckResult(IReadOnlyList<PrintIssue> Issues){public bool CanSlice=>Issues.Count==0;}
