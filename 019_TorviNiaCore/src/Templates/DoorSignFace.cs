using System;

namespace TorviNia.Core.Templates;

/// <summary>
/// One face of the double-sided door sign as the plate script's properties
/// describe it. Each of the face's own fields is named with
/// <see cref="Prefix"/> in front of it.
/// </summary>
public sealed record DoorSignFace(
    string Face,
    string Prefix,
    bool TextOn,
    string Title,
    bool SubOn,
    string Subtitle,
    bool Engrave,
    double Raise,
    double Depth,
    double TextX,
    double TextY,
    double TitleHeight,
    double SubHeight,
    string Pattern,
    string Layout,
    double PatternSize,
    double PatternRotation,
    double PatternX,
    double PatternY,
    double PatternRaise)
{
    /// <summary>Both the title and its subtitle will be set.</summary>
    public bool HasSubtitle => TextOn && SubOn && Subtitle.Length > 0;

    /// <summary>A pattern body will be merged into this face.</summary>
    public bool HasPattern => Pattern != "none";

    /// <summary>How far this face stands out from the plate, in mm.</summary>
    public double MaxRelief => Math.Max(TextOn && !Engrave ? Raise : 0, HasPattern ? PatternRaise : 0);

    /// <summary>
    /// Field names are built by prefixing the face's own name, so a Prefix of "Front" gives
    /// "FrontTitle", "FrontSubtitle" and "FrontPattern". Two faces with the same Prefix would map
    /// to the same script fields, and each face's values would overwrite the other's.
    /// </summary>
    public string TitleField => Prefix + "Title";
    public string SubtitleField => Prefix + "Subtitle";
    public string PatternField => Prefix + "Pattern";
}
