/*
 * Checks an assembly's explosion steps and named views, and turns a playback time into a pose for
 * each part. Evaluate starts from the placement poses computed by CadAssemblyPlacement. It then
 * plays the steps in list order as one shared timeline, composing each step's motion onto the
 * current pose of every target that step names. ExpandTargets builds a target set from a selected
 * part and, optionally, everything connected beneath it.
 */
using TorviNia.Core.Models;
namespace TorviNia.Core.Editing;
public static class CadAssemblyExplosion
{
    public static void Validate(CadAssembly assembly){
        if(assembly.ExplosionSteps is null||assembly.ExplosionSteps.Count>1_000||assembly.Views is null||assembly.Views.Count>1_000)throw new InvalidDataException("展示步骤或视角集合无效。");
        var ids=new HashSet<Guid>();var parts=assembly.Occurrences.Select(x=>x.Id).ToHashSet();
        foreach(var s in assembly.ExplosionSteps){
            // Targets must be non-empty, free of duplicates and all present among the occurrences,
            // so Evaluate can index pose[target] without a missing key. Duration is kept within
            // 0.01 to 3600 seconds, so the division in Evaluate stays finite.
            if(s is null||s.Id==Guid.Empty||!ids.Add(s.Id)||!NameValid(s.Name)||s.Description is null||s.Description.Length>4000||s.Targets is null||s.Targets.Count==0||s.Targets.Count>parts.Count||s.Targets.Distinct().Count()!=s.Targets.Count||s.Targets.Any(x=>!parts.Contains(x))||!Enum.IsDefined(s.Operation)||!Finite(s.Translation)||!Finite(s.AxisOrigin)||!Finite(s.AxisDirection)||!double.IsFinite(s.AngleDegrees)||Math.Abs(s.AngleDegrees)>360_000||!double.IsFinite(s.DurationSeconds)||s.DurationSeconds<.01||s.DurationSeconds>3_600)throw new InvalidDataException("展示步骤身份、目标或参数无效。");
            if(s.Operation==CadExplosionOperation.Rotation&&Length(s.AxisDirection)<1e-12)throw new InvalidDataException("展示旋转轴不能为零。");
        }
        ids.Clear();foreach(var v in assembly.Views){
            if(v is null||v.Id==Guid.Empty||!ids.Add(v.Id)||!NameValid(v.Name)||!double.IsFinite(v.Heading)||!double.IsFinite(v.Attitude)||!double.IsFinite(v.Distance)||v.Distance<=0||!Finite(v.Target)||!double.IsFinite(v.SectionPercent)||v.SectionPercent<0||v.SectionPercent>100||v.AssemblySectionZ is { } z&&!double.IsFinite(z))throw new InvalidDataException("命名视角参数无效。");
        }
    }
    public static IReadOnlyDictionary<Guid,CadRigidPose> Evaluate(CadAssembly assembly,double seconds){
        Validate(assembly);if(!double.IsFinite(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds));
        var pose=CadAssemblyPlacement.Evaluate(assembly).ToDictionary(x=>x.Key,x=>x.Value);var elapsed=seconds;
        foreach(var step in assembly.ExplosionSteps){
            // Steps share one timeline. With durations 2 and 3 and seconds 3.5, the first step
            // runs fully (fraction 1) and leaves 1.5 seconds. The second step then gets fraction
            // 0.5, and any later step is skipped once elapsed reaches zero or below.
            if(elapsed<=0)break;var fraction=Math.Clamp(elapsed/step.DurationSeconds,0,1);
            CadRigidPose contribution;
            if(step.Operation==CadExplosionOperation.Translation)contribution=CadRigidPose.Identity with{Origin=Scale(step.Translation,fraction)};
            else{
                var axis=Scale(step.AxisDirection,1/Length(step.AxisDirection));var angle=step.AngleDegrees*fraction*Math.PI/180;
                var c=Math.Cos(angle);var s=Math.Sin(angle);
                // Rodrigues rotation of v about the unit axis by angle; the axis is normalised
                // first because Validate only requires the stored direction to be non-zero.
                CadVector3 Rotate(CadVector3 v)=>Scale(v,c)+Scale(Cross(axis,v),s)+Scale(axis,Dot(axis,v)*(1-c));
                // The origin term AxisOrigin minus its rotated image keeps points on the axis
                // fixed, so parts turn about that line rather than about the world origin; the
                // other three arguments are the rotated unit axes.
                contribution=new(step.AxisOrigin-Rotate(step.AxisOrigin),Rotate(new(1,0,0)),Rotate(new(0,1,0)),Rotate(new(0,0,1)));
            }
            // Composing the contribution on the left applies it after the pose built so far, so
            // reordering steps changes the result.
            foreach(var target in step.Targets)pose[target]=contribution.Compose(pose[target]);elapsed-=step.DurationSeconds;
        }
        return pose;
    }
    public static IReadOnlyList<Guid> ExpandTargets(CadAssembly assembly,Guid selected,bool descendants){
        if(!assembly.Occurrences.Any(x=>x.Id==selected))throw new InvalidOperationException("展示目标不存在。");
        var result=new HashSet<Guid>{selected};
        // Passes over all connections repeat until one adds nothing, so deeper descendants are
        // reached even when their link is listed before their parent's.
        if(descendants)for(var changed=true;changed;){changed=false;foreach(var link in assembly.Connections)if(result.Contains(link.ParentId))changed|=result.Add(link.ChildId);}
        return result.Order().ToArray();
    }
    static bool NameValid(string? value)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=200;
    static bool Finite(CadVector3 v)=>double.IsFinite(v.X)&&double.IsFinite(v.Y)&&double.IsFinite(v.Z);
    static double Length(CadVector3 v)=>Math.Sqrt(Dot(v,v));static double Dot(CadVector3 a,CadVector3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    static CadVector3 Scale(CadVector3 v,double s)=>new(v.X*s,v.Y*s,v.Z*s);
    static CadVector3 Cross(CadVector3 a,CadVector3 b)=>new(a.Y*b.Z-a.Z*b.Y,a.Z*b.X-a.X*b.Z,a.X*b.Y-a.Y*b.X);
}
