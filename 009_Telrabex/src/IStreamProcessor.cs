/*
 * Declares a single Process call taking a stream, two typed values and two byte arrays.
 */
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

using System.Diagnostics;
using System.IO;

internal interface IStreamProcessor
{
    void Process(System.IO.Stream changeParameter2, fl changeParameter, fa changeParameter3, byte[] changeParameter4, byte[] changeParameter5);
}
