/*
 * Exception that carries a field string and a code string alongside its message; because it
 * derives from InvalidOperationException, handlers for that type also catch it.
 */
using System;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed class HolidayPendantGenerationException : InvalidOperationException
{
    public HolidayPendantGenerationException(
        string field,
        string code,
        string message
    )
        : base(message)
    {
        Field = field;
        Code = code;
    }

    public string Field { get; }
    public string Code { get; }
}
