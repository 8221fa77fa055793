/*
 * Immutable records describing coaster output entries, size fit results, section planes, pattern
 * options and color modes.
 */
using System;
using TorviNia.Core.Procedural;
namespace Brinelor.Desktop.App.ViewModels;
internal sealed record PatternCoasterOutputRecord(Guid ItemId,string Role,int InstanceVersion,int Revision,string Geometry,int Rule,string Pose,double Rotation,double[] Size,string Device,string Time,string Action);
internal sealed record PatternCoasterOutputFit(string Name,double[] Size,bool Fits);
internal sealed record NapkinRingSectionPlane(string Id,double? X,double? Z);
/// <summary>
/// IsSolid is fixed to true for every option, and ToString returns Label so controls that display
/// the object show its label.
/// </summary>
public sealed record CadPatternOption(string Id,string Label,Avalonia.Media.Geometry? Geometry,string AutomationId){public bool IsSolid=>true;public override string ToString()=>Label;}
public sealed record CadOutputColorMode(string Key,string Label){public override string ToString()=>Label;}
