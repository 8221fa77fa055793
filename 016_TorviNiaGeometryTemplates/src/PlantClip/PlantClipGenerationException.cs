/*
 * Exception for a failed generation step that carries the failing field name and an error code
 * alongside its message.
 */
using System;

namespace TorviNia.Geometry.Templates.PlantClip;

public sealed class PlantClipGenerationException(string field, string code, string message) : InvalidOperationException(message)
{
    public string Field { get; } = field;
    public string Code { get; } = code;
}
