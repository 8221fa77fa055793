using System;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>Raised when an EmbossTool instance cannot be generated from its request. It names the offending
/// field and a machine-readable code.</summary>
public sealed class EmbossToolGenerationException : InvalidOperationException
{
    /// <summary>
    /// Only the message reaches the base exception. Field and Code are stored as given, with no
    /// null or empty check, so callers must supply both.
    /// </summary>
    public EmbossToolGenerationException(string field, string code, string message) : base(message)
    {
        Field = field;
        Code = code;
    }

    /// <summary>
    /// Names the request field that failed, for pointing a user at the bad input.
    /// </summary>
    public string Field { get; }

    public string Code { get; }
}
