/*
 * Declares two immutable positional records holding bookmark name and bookmark art settings, with
 * no logic beyond compiler-generated members.
 */
using System.Collections.Generic;
namespace TorviNia.Core.Templates;
/// <summary>
/// Generated equality compares Slots by reference, so two specs whose sets hold the same strings
/// are unequal unless they share one set instance.
/// </summary>
public sealed record BookmarkNameSpec(bool Enabled,bool On,string Text,int ScalarLength,bool TooLong,string Font,string FontFamily,int FontStyleIndex,string HeightMode,double? ManualHeight,double? MinHeight,double? MaxHeight,double? Spacing,double? Dx,double? Dy,string Direction,double Rotation,IReadOnlySet<string> Slots);
/// <summary>
/// Items is likewise compared by reference in generated equality.
/// </summary>
public sealed record BookmarkArtSpec(bool Enabled,bool On,string Source,string GraphicKey,HandStampGraphicEntry? Graphic,IReadOnlyList<CookieCutterItem> Items,bool ItemsReadable,CookieCutterSvgReference? Svg,double? Dx,double? Dy,double? Scale,double? Rotation,double? LineWidth);
