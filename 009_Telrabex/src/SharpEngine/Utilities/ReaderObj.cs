/*
 * Keeps the old ReaderObj name usable, marked obsolete: each of its three constructors passes its
 * arguments unchanged to the matching ObjImporter constructor, and all import behaviour comes from
 * ObjImporter.
 */
using System;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

[Obsolete("ReaderObj was renamed to ObjImporter so its name is more consistent with AssimpImporter and glTFImporter")]
public class ReaderObj : ObjImporter
{
    public ReaderObj(IBitmapIO? bitmapIO = null)
        : base(bitmapIO)
    {
    }

    public ReaderObj(IBitmapIO? bitmapIO, Scene scene) 
        : base(bitmapIO, scene)
    {
    }

    public ReaderObj(IBitmapIO? bitmapIO, VulkanDevice gpuDevice) 
        : base(bitmapIO, gpuDevice)
    {
    }
}
