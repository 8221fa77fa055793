/*
 * Small enums for scribble mode, drawing tool and generated-source kind, each numbered from zero.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Layout;

namespace TorviNia.Core.Models;

public enum CadScribbleMode { Stroke, Contour }
public enum CadScribbleTool { Freehand, Line, Ellipse, Rectangle, Eraser }
public enum CadGeneratedSourceKind { Scribble, SystemText }
