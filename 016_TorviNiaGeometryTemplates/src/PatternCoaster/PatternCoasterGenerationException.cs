/*
 * An InvalidOperationException subtype that also carries a Field and a Code string, both set once
 * by its only constructor alongside the message.
 */
using System;

namespace TorviNia.Geometry.Templates.PatternCoaster
{
    public sealed class PatternCoasterGenerationException : InvalidOperationException
    {
        public PatternCoasterGenerationException(string field, string code, string message)
            : base(message)
        {
            Field = field;
            Code = code;
        }

        public string Field { get; }
        public string Code { get; }
    }
}
