/*
 * Signals a failed stencil generation, tagged with the field that failed and a code.
 */
using System;

namespace TorviNia.Geometry.Templates.Stencil;

// 「寸法（field) code」を運ぶ生成失敗（D_PARAMETER_VALIDATION 契約）。
public sealed class StencilGenerationException : InvalidOperationException
{
    public StencilGenerationException(string field, string code, string message) : base(message)
    {
        Field = field;
        Code = code;
    }

    /// <summary>
    /// Field and code are stored as passed, with no null check.
    /// </summary>
    public string Field { get; }
    public string Code { get; }
}
