/// <summary>
/// Fixed values of the SPIR-V shaders that the engine loads.
/// </summary>
internal static class SpvMagicNumbers
{
    /// <summary>Name of the entry point function in the engine's shaders.</summary>
    public const string ShaderEntryPointName = "main";
}
