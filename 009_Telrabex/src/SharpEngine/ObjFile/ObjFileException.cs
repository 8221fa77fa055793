using System;

namespace Telrabex.SharpEngine.ObjFile;

/// <summary>
/// This exception can be thrown when the .obj file is in incorrect format.
/// </summary>
[Serializable]
public class ObjFileException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ObjFileException"/> class.
    /// </summary>
    public ObjFileException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjFileException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    public ObjFileException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjFileException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The inner exception.</param>
    public ObjFileException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
