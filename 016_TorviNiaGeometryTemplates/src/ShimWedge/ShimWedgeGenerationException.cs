/*
 * Exception carrying the failing field and a code alongside its message, so callers can tell which
 * precondition failed.
 */
namespace TorviNia.Geometry.Templates.ShimWedge;
/// <summary>A named fail-loud generation precondition violation.</summary>
public sealed class ShimWedgeGenerationException:InvalidOperationException
{
    public string Field{get;}
    public string Code{get;}
    public ShimWedgeGenerationException(string field,string code,string message):base(message)
    {Field=field;Code=code;}
}
