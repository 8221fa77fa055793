
namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Record of an offset fix for one item, with area and volume before and after.</summary>
public sealed record CookieCutterFixAsk(string ItemId, double From, double? To, double? Global, double? SourceWidth, double AreaBefore, double AreaAfter, double? VolumeBefore, double? VolumeAfter);
