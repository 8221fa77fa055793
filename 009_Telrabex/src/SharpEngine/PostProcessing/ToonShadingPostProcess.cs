/*
 * Defines a post-process whose only member is a constructor that gets two shader sources through
 * ResourceStringDecryptor.GetShaderSource and hands them to the SimpleFragmentShaderPostProcess
 * base, so any other behavior comes from that base class.
 */
using System.Numerics;
using System.IO.Compression;
using System.Runtime.CompilerServices;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// Declares no fields or overrides, so changing this effect means changing the shader sources
/// passed in the constructor below.
/// </summary>
public class ToonShadingPostProcess : SimpleFragmentShaderPostProcess
{
    /// <summary>
    /// Both GetShaderSource calls run each time an instance is constructed, before the base
    /// constructor body runs, and their results go to the base in the order written.
    /// </summary>
    public ToonShadingPostProcess() : base(ResourceStringDecryptor.GetShaderSource("\0\0\x8e\x11r\x1e\"p\x95g%\f\xbf\x94M(?\xaa\xceq=\x8e\x15\x8d\xbc1G\x9d\xab\x8a\xf8{L\"u\xa8\x8bŸL\xb7\vj\xefP\x9fkz=\0\0&Qۉ\xe7\x0e\x8e#p>\xef\x10\xf1\xf0\x16\x13\xbbϟ\x81\x02p\r\xe0\x154b\x8b,\x15\x01@\xf7\xd9\xea\xf1\x1a\bU\x92\tљ\xdfj\x85&?Ќ\x88&\xebT\\=\0\0[\x01(\xe65ZZ\x1c\x93\xdef\x82\xbaذ3G9_ {l7_\x97\x1c\x95dE\xb3\x06\x8bz\xab2\n&\xde{\xb2\x1b_\xc6\xe9\xdf8z=\0\0w;\xe7>\xb4*\x12#\x13\a\x8ar5\x10\xd6\xe3\x01ueV{\xf1\xe0\x16\x12F\x91%\x19\x19\xe4\x15\xdc\xfa\x1eiW\xe0\xe6\xfe\xe1\x18u\xef\x9b\x00\x19\x89=\0\0\0\xb5\xca\x12Y\x97yE\x92\xfd%u\vs4\x88n\xed\x05\x04\xcc\x00vm\x999[\x95v`\x1f<\xf1^7s\xeelx~\xaa\xfd?\xc42+\"?\xa5\xf8\x86\xed\xfa\xa4;\xaeZ\xcc\v\xb0/\x90-\x11U\xe3\xf5p\xd6", 61205), ResourceStringDecryptor.GetShaderSource("", 62859)) { }
}
