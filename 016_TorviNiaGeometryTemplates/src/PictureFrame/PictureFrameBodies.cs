/*
 * Holds several named lists of PictureFrameBox values plus one PictureFramePathPhoto, all set once
 * through init accessors.
 */
using System.Collections.Generic;

namespace TorviNia.Geometry.Templates.PictureFrame;

internal sealed class PictureFrameBodies
{
    public required List<PictureFrameBox> Frame { get; init; }
    public required List<PictureFrameBox> Photo { get; init; }
    public required List<PictureFrameBox> Sheet { get; init; }
    public required List<PictureFrameBox> Back { get; init; }
    /// <summary>
    /// Unlike the required lists, Base, Wall and Enclosure start empty, so an initializer may leave
    /// them out without them being null.
    /// </summary>
    public List<PictureFrameBox> Base { get; init; } = [];
    public List<PictureFrameBox> Wall { get; init; } = [];
    public List<PictureFrameBox> Enclosure { get; init; } = [];

    public required PictureFramePathPhoto Ph { get; init; }
    public required List<PictureFrameBox> Keep { get; init; }

    public required List<PictureFrameBox> Nut { get; init; }
}
