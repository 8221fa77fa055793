/// <summary>
/// Bit flags for texture sharing. GlobalSharedHandle and NtHandle, alone or together, choose which
/// shared handle the texture exports.
/// </summary>
[Flags]
internal enum SharedHandleType : int
{
    None = 0,
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
    Flag16 = 16,
    Flag32 = 32,
    Flag64 = 64,
    Flag128 = 128,
    GlobalSharedHandle = 256,
    Flag512 = 512,
    NtHandle = 2048,
    Flag4096 = 4096,
    Flag8192 = 8192,
    Flag16384 = 16384,
    Flag32768 = 32768,
    Flag131072 = 131072,
    Flag262144 = 262144,
    Flag524288 = 524288,
}
