/*
 * Holds immutable records for CAD assistant data, mainly a snapshot of an auxiliary fit-coupon
 * item tied to a source instance. Validate runs shared checks first, then picks a rule set by
 * SourceTemplateId: legacy rules when it is null, three named templates, or generic rules for any
 * other id. Any failed check throws InvalidDataException.
 */
using TorviNia.AiServer.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorviNia.Core.Models;

public sealed record CadAuxiliaryItemInfo(string Kind, string Piece, Guid SourceInstanceId, string SourceName, int SourceVersion, string SourceFitFingerprint, double Thickness, double Clearance, double InsertDepth, double Angle, string PrintDirection)
{
/// <summary>
/// Left out of written JSON when null. A null value sends Validate down the legacy branch, which
/// also requires FitValues to be null.
/// </summary>
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public string? SourceTemplateId{get;init;}
[System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyDictionary<string,double>? FitValues{get;init;}
public void Validate()
{
// A null fingerprint also fails, because null?.Length is null and never equals 64. SourceName must
// be non-blank and at most 200 characters.
if(Kind!="fit-coupon" || SourceInstanceId==Guid.Empty || string.IsNullOrWhiteSpace(SourceName) || SourceName.Length>200 || SourceVersion<1 || SourceFitFingerprint?.Length!=64)throw new InvalidDataException("辅助物品来源快照无效。");
// Legacy rules take only tongue or slot pieces and no fit values, and every dimension must be
// strictly positive. So a Clearance of 0 fails here, though the template branches allow it.
if(SourceTemplateId==null){bool old=Piece is "tongue" or "slot";if(!old||PrintDirection is not ("flat" or "base-down")||FitValues!=null||new[]{Thickness,Clearance,InsertDepth,Angle}.Any(v=>!double.IsFinite(v)||v<=0||v>1000))throw new InvalidDataException("辅助物品来源快照无效。");}
else if(SourceTemplateId=="containers.lidded-box"){
bool knownPiece=Piece is "box" or "cap" or "skirt" or "slide" or "plug" or "rail" or "neck";
bool printValid=PrintDirection is "open-up" or "flat";
bool fitValid=FitValues!=null && FitValues.Count>=1 && FitValues.Count<=32;
// True when any entry is bad. Keys must be 1–32 characters and values finite with magnitude at
// most 1000, so -1000 passes but 1000.5 fails.
bool values=fitValid && FitValues!.Any(p=>p.Key.Length<1 || p.Key.Length>32 || !double.IsFinite(p.Value) || Math.Abs(p.Value)>1000);
bool dims=new[]{Thickness,Clearance,InsertDepth,Angle}.Any(v=>!double.IsFinite(v) || v<0 || v>1000);
if(!knownPiece || !printValid || !fitValid || values || dims)throw new InvalidDataException("辅助物品来源快照无效。");
}
else if(SourceTemplateId=="home-hardware.tube-end-cap"){
bool piece=Piece is "cap-ring" or "plug-stub";
bool fit=piece && PrintDirection=="top-down" && FitValues!=null && FitValues.Count>=1 && FitValues.Count<=32;
bool values=fit && FitValues!.Any(p=>p.Key.Length<1 || p.Key.Length>32 || !double.IsFinite(p.Value) || Math.Abs(p.Value)>1000);
bool dims=new[]{Thickness,Clearance,InsertDepth,Angle}.Any(v=>!double.IsFinite(v) || v<0 || v>1000);
if(!fit || values || dims)throw new InvalidDataException("辅助物品来源快照无效。");
}
else if(SourceTemplateId=="craft.hand-stamp"){
bool piece=Piece is "stud" or "ring";
// The required print direction depends on the piece: a stud must be base-down and a ring
// open-down.
bool print=piece && PrintDirection==(Piece=="stud"?"base-down":"open-down") && FitValues!=null && FitValues.Count>=1 && FitValues.Count<=32;
bool values=print && FitValues!.Any(p=>p.Key.Length<1 || p.Key.Length>32 || !double.IsFinite(p.Value) || Math.Abs(p.Value)>1000);
bool dims=new[]{Thickness,Clearance,InsertDepth,Angle}.Any(v=>!double.IsFinite(v) || v<0 || v>1000);
if(!print || values || dims)throw new InvalidDataException("辅助物品来源快照无效。");
}
else{bool valid=SourceTemplateId!=null && SourceTemplateId.Length<=128 && Piece is "rail" or "insert-strip" or "hook" && PrintDirection is "flat" or "base-down" or "side" && FitValues!=null && FitValues.Count>=1 && FitValues.Count<=32 && !FitValues.Any(p=>p.Key.Length<1 || p.Key.Length>32 || !double.IsFinite(p.Value) || Math.Abs(p.Value)>1000) && !new[]{Thickness,Clearance,InsertDepth,Angle}.Any(v=>!double.IsFinite(v) || v<0 || v>1000);if(!valid)throw new InvalidDataException("辅助物品来源快照无效。");}
}}
public sealed record CadActiveRequirementSet(int Version,string[] RequirementIds);
public sealed record CadDesignParameterTarget(string FeatureId,Guid ObjectId,string AfterFeatureId,string PropertyPath,string CoordinateFrame);
public sealed record CadDesignRequirementLink(string InputId,string RequirementId);
