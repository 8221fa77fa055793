using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Vulkan;

// ReSharper disable UseStringInterpolation
// ReSharper disable once CheckNamespace
namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// StlImporter reads a STL file and create a <see cref="MeshModelNode"/> with <see cref="StandardMesh"/> from it.
/// <para>
/// ASCII and binary files are supported by the importer.
/// </para>
/// </summary>
public class StlImporter
{
    private List<PositionNormalTextureVertex> _vertexList = new List<PositionNormalTextureVertex>(256);

    private int _lineNumber;

    /// <summary>
    /// Gets or sets the default material color that is used when no color is specified as a parameter of Import method (when this parameter is null).
    /// <para>
    /// Default value is gray color (Colors.Silver).
    /// </para>
    /// </summary>
    public Color4 DefaultMaterialColor { get; set => field = value; } = Colors.Silver;

    /// <summary>
    /// Gets or sets a bool that defines if BackMaterial property is set to a material that can render
    /// both the positive side and the negative side of each triangle (when this is true) or if only positive side is rendered (depending on what side vertices are defined).
    /// <para>
    /// Default is true.
    /// </para>
    /// </summary>
    public bool UseTwoSidedMaterials { get; set => field = value; } = true;

    /// <summary>
    /// Gets or sets a bool that specifies if the positions and normals are converted from z-up to y-up coordinate system.
    /// <para>
    /// STL files specify z-up axis up. Default is false and y-up is assumed.
    /// </para>
    /// </summary>
    public bool ConvertToYUp { get; set => field = value; } = false;

    /// <summary>
    /// Gets or sets a bool that specifies if normals should be calculated from triangle vertices.
    /// <para>
    /// STL supports normals, but if normals are not specified, then this property can be specified to calculate them.
    /// </para>
    /// <para>
    /// Default value is false.
    /// </para>
    /// </summary>
    public bool CalculateNormals { get; set => field = value; } = false;

    /// <summary>
    /// Gets or sets a bool that defines if triangle indices are created in the imported <see cref="Mesh"/>.
    /// <para>
    /// STL format defines triangles that are consisted of 3 vertices, which are also given with a triangle.
    /// This means that it is not possible to share vertices between triangles.
    /// Because of that, we would need to create a triangle index for each vertex.
    /// </para>
    /// <para>
    /// The index would have the same value as vertex index, so we do not really need to create the indices.
    /// Setting GenerateTriangleIndices to true can be helpful if, after reading the STL file, we also want to for example
    /// calculate normals with MeshUtils.CalculateNormals (which currently requires that the mesh has triangle indices).
    /// </para>
    /// <para>
    /// Default value is true.
    /// </para>
    /// </summary>
    public bool GenerateTriangleIndices { get; set => field = value; } = true;


    /// <summary>
    /// Gets the binary header text from last loaded STL file that has binary format.
    /// <para>
    /// This text can contain color info.
    /// </para>
    /// </summary>
    public string? LastBinaryHeaderText { get; private set; }

    /// <summary>
    /// Gets the color loaded from last loaded STL file that has binary format.
    /// </summary>
    public Color4? LastReadModelColor { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="StlImporter"/> class.
    /// </summary>
    public StlImporter()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StlImporter"/> class.
    /// </summary>
    /// <param name="scene"><see cref="Scene"/> object that will be used for creating new <see cref="MeshModelNode"/>.</param>
    public StlImporter(Scene scene) 
        : this(scene, scene?.GpuDevice)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="StlImporter"/> class.
    /// </summary>
    /// <param name="gpuDevice"><see cref="VulkanDevice"/> object that will be used for creating new <see cref="MeshModelNode"/>.</param>
    public StlImporter(VulkanDevice gpuDevice)
        : this(null, gpuDevice)
    {
    }

    // For internal use
    private StlImporter(Scene? scene, VulkanDevice? gpuDevice)
    {
    }

    /// <summary>
    /// Import the STL file from the specified fileName.
    /// </summary>
    /// <param name="stlFileName">File name of the STL file.</param>
    /// <returns><see cref="MeshModelNode"/> with <see cref="StandardMesh"/> from the read STL.</returns>
    public MeshModelNode Import(string stlFileName)
    {
        ArgumentNullException.ThrowIfNull(stlFileName);

        using FileStream data = File.OpenRead(stlFileName);

        return Import(data);
    }

    /// <summary>
    /// Import the STL file from the specified byte[].
    /// </summary>
    /// <param name="stlBytes">Byte array that contains data of a STL file.</param>
    /// <returns><see cref="MeshModelNode"/> with <see cref="StandardMesh"/> from the read STL.</returns>
    public MeshModelNode Import(byte[] stlBytes)
    {
        ArgumentNullException.ThrowIfNull(stlBytes);

        using (var stream = new MemoryStream(stlBytes))
        {
            return Import(stream);
        }
    }

    /// <summary>
    /// Import the STL file from the specified stream.
    /// </summary>
    /// <param name="stlStream">Stream with data of a STL file.</param>
    /// <returns>MeshModelNode with StandardMesh from the read STL.</returns>
    public MeshModelNode Import(Stream stlStream)
    {
        ArgumentNullException.ThrowIfNull(stlStream);

        LastBinaryHeaderText = null;
        LastReadModelColor = null;

        if (IsAsciiStlFile(stlStream))
        {
            using var streamReader = new StreamReader(stlStream, Encoding.ASCII, true, -1, true);

            var meshModelNode = ReadAsciiFile(streamReader);

            return meshModelNode;
        }
        else
        {
             using var streamReader = new BinaryReader(stlStream, Encoding.ASCII, true);

             var meshModelNode = ReadBinaryFile(streamReader);

             return meshModelNode;
        }
    }

    private MeshModelNode ReadAsciiFile(StreamReader streamReader)
    {
        _lineNumber = 0;

        // Read the header and solid name (because of left trim, leading blank spaces are removed that are added by exporter for binary format))
        // Note keywords "solid" and "endsolid" are with lowercase because that is how the format defines it
        if (!ReadSubValue(streamReader, "solid", out var solidName, false))
            throw new Exception("Expected \"solid\" at the beginning of the STL file");

        _vertexList.Clear();

        bool moreTriangles;

        // read triangles
        do
        {
            moreTriangles = ReadTriangle(streamReader);
        } while (moreTriangles);

        var vertices = _vertexList.ToArray();

        // Geometry must be made with triangles.
        // We can use the vertex indices as triangle indices because they are counted like geometry is counted on GPU.
        int[]? triangleIndices;

        if (GenerateTriangleIndices)
        {
            var vertexCount = vertices.Length;

            triangleIndices = new int[vertexCount];

            for (var i = 0; i < vertexCount; i++)
                triangleIndices[i] = i;
        }
        else
        {
            triangleIndices = null;
        }
        
        if (CalculateNormals && triangleIndices != null)
            MeshUtils.CalculateNormals(vertices, triangleIndices);

        var outputMesh = new StandardMesh(vertices, triangleIndices, solidName);
        
        // Use StandardMaterial with BackMaterial - this way, we will be able to see the model from both sides
        var material = new StandardMaterial(DefaultMaterialColor, "McmvStlImporterMaterial");
        var mesh3Dmodel = new MeshModelNode(outputMesh, material, solidName);

        if (UseTwoSidedMaterials)
            mesh3Dmodel.BackMaterial = mesh3Dmodel.Material;

        return mesh3Dmodel;
    }

    private bool ReadTriangle(StreamReader streamReader)
    {
        // Line: facet normal 0 0 -1
        if (!ReadSubValue(streamReader, "facet normal", out var vector3Text, false))
        {
            // facet normal could not be detected - check if endsolid is detected
            if (vector3Text == null || !vector3Text.StartsWith("endsolid", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Expected \"endsolid\" or \"facet normal\" in line {_lineNumber - 1}");

            return false;
        }

        if (vector3Text == null)
            return false;

        Vector3 normal = ReadVector3(vector3Text);

        if (ConvertToYUp)
            normal = new Vector3(normal.X, normal.Z, -normal.Y);

        var textureCoordinate = new Vector2(0.0f, 0.0f);


        // Line: outer loop
        ReadSubValue(streamReader, "outer loop", true, true);


        // Lines: "vertex x y z" until "endloop"
        bool success = true;

        while (success)
        {
            // "vertex 0 0 0"
            success = ReadSubValue(streamReader, "vertex", out var vector3Text2, false, true);

            if (!success)
            {
                if (vector3Text2 == null || !vector3Text2.Equals("endloop", StringComparison.OrdinalIgnoreCase))
                    throw new Exception($"Expected \"endloop\" or \"vertex ¤ ¤ ¤\" in line {_lineNumber-1}");
            }

            if (success && vector3Text2 != null)
            {
                var position = ReadVector3(vector3Text2);

                if (ConvertToYUp)
                    position = new Vector3(position.X, position.Z, -position.Y);

                _vertexList.Add(new PositionNormalTextureVertex(position, normal, textureCoordinate));
            }
        }


        // Line: endfacet
        ReadSubValue(streamReader, "endfacet", true, true);


        return true;
    }

    private bool ReadSubValue(StreamReader streamReader, string? name, bool throwOnWrongName = true, bool mustFindValue = true)
    {
        return ReadSubValue(streamReader, name, out _, throwOnWrongName, mustFindValue);
    }

    private bool ReadSubValue(StreamReader streamReader, string? name, out string? valueText, bool throwOnWrongName = true, bool mustFindValue = true)
    {
        string? line = streamReader.ReadLine();
        _lineNumber++;

        if (line == null)
        {
            valueText = null;
            return false;
        }

        line = line.Trim();

        // remove all empty lines (but we must avoid endless loop
        if (string.IsNullOrEmpty(line))
        {
            if (mustFindValue)
                return ReadSubValue(streamReader, name, out valueText, throwOnWrongName, mustFindValue);

            valueText = null;
            return false;
        }

        // Note that we do not test the value
        if (name == null)
        {
            valueText = line;
            return true;
        }

        if (!line.StartsWith(name, StringComparison.OrdinalIgnoreCase))
        {
            if (throwOnWrongName)
                throw new Exception($"Expected \"{name}\" in line {_lineNumber - 1}");

            valueText = line;
            return false;
        }

        if (line.Length > name.Length + 1)
            valueText = line.Substring(name.Length + 1).Trim();
        else
            valueText = null;

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private Vector3 ReadVector3(string vector3Text)
    {
        vector3Text = vector3Text.Trim();
        string[] arrayVector3 = vector3Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (arrayVector3.Length != 3)
            throw new Exception("Expected exactly 3 parts in the Vector3 value, but got: " + vector3Text + ".");

        return new Vector3(
            float.Parse(arrayVector3[0], NumberStyles.Float, CultureInfo.InvariantCulture),
            float.Parse(arrayVector3[1], NumberStyles.Float, CultureInfo.InvariantCulture),
            float.Parse(arrayVector3[2], NumberStyles.Float, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the STL file in binary format.
    /// </summary>
    /// <returns>MeshModelNode</returns>
    private MeshModelNode ReadBinaryFile(BinaryReader binaryReader)
    {
        var headerBytes = binaryReader.ReadBytes(80);

        var zeroIndex = Array.IndexOf(headerBytes, (byte)0);

        if (zeroIndex == -1)
            zeroIndex = headerBytes.Length;

        if (zeroIndex > 0)
            LastBinaryHeaderText = Encoding.ASCII.GetString(headerBytes, 0, zeroIndex);
        else
            LastBinaryHeaderText = null;


        // check for color in binary file
        Color4 materialColor;

        int tagIndex = IndexOfBytes(headerBytes, "Color=");

        if (tagIndex != -1 && tagIndex + "Color=".Length + 4 <= headerBytes.Length)
        {
            tagIndex += "Color=".Length;

            byte b1 = headerBytes[tagIndex];
            byte b2 = headerBytes[tagIndex + 1];
            byte b3 = headerBytes[tagIndex + 2];
            byte b4 = headerBytes[tagIndex + 3];

            materialColor = Color4.FromByteRgba(b1, b2, b3, b4);

            // Save read model color so the user of this class can use it
            LastReadModelColor = materialColor;
        }
        else
        {
            materialColor = DefaultMaterialColor;
        }


        int totalTriangles = binaryReader.ReadInt32();

        // each triangle takes 50 bytes: normal (12), 3 positions (36) and attribute byte count (2)
        long remainingBytes = binaryReader.BaseStream.Length - binaryReader.BaseStream.Position;

        if (totalTriangles < 0 || totalTriangles > int.MaxValue / 3 || totalTriangles > remainingBytes / 50)
            throw new Exception($"Invalid triangles count ({totalTriangles}) in the binary STL file");

        var vertices = new PositionNormalTextureVertex[totalTriangles * 3];

        if (ConvertToYUp)
        {
            for (int i = 0; i < totalTriangles; ++i)
            {
                var normalVector = ReadVector3(binaryReader);
                normalVector = new Vector3(normalVector.X, normalVector.Z, -normalVector.Y);

                for (int j = 0; j < 3; ++j)
                {
                    var position = ReadVector3(binaryReader);
                    position = new Vector3(position.X, position.Z, -position.Y);

                    vertices[i * 3 + j] = new PositionNormalTextureVertex(position, normalVector, new Vector2(0f, 0f));
                }

                // two byte extra
                binaryReader.ReadByte();
                binaryReader.ReadByte();
            }            
        }
        else
        {
            for (int i = 0; i < totalTriangles; ++i)
            {
                var normalVector = ReadVector3(binaryReader);

                for (int j = 0; j < 3; ++j)
                {
                    var position = ReadVector3(binaryReader);

                    vertices[i * 3 + j] = new PositionNormalTextureVertex(position, normalVector, new Vector2(0f, 0f));
                }

                // two byte extra
                binaryReader.ReadByte();
                binaryReader.ReadByte();
            }
        }

        // Geometry must be made with triangles.
        // We can use the vertex indices as triangle indices because they are counted like geometry is counted on GPU.
        int[]? triangleIndices;

        if (GenerateTriangleIndices)
        {
            var vertexCount = vertices.Length;

            triangleIndices = new int[vertexCount];

            for (var i = 0; i < vertexCount; i++)
                triangleIndices[i] = i;
        }
        else
        {
            triangleIndices = null;
        }

        if (CalculateNormals && triangleIndices != null)
            MeshUtils.CalculateNormals(vertices, triangleIndices);
        
        var outputMesh = new StandardMesh(vertices, triangleIndices, "LoadedFromStl");

        // Use StandardMaterial with BackMaterial - this way, we will be able to see the model from both sides
        var material = new StandardMaterial(materialColor, "LoadedFromStlMaterial");
        var mesh3Dmodel = new MeshModelNode(outputMesh, material, "LoadedFromStl");

        if (UseTwoSidedMaterials)
            mesh3Dmodel.BackMaterial = mesh3Dmodel.Material;

        return mesh3Dmodel;
    }

    private Vector3 ReadVector3(BinaryReader stlBinReader)
    {
        return new Vector3(
            stlBinReader.ReadSingle(),
            stlBinReader.ReadSingle(),
            stlBinReader.ReadSingle()
        );
    }

    private static int IndexOfBytes(byte[] source, string target)
    {
        byte[] t = Encoding.ASCII.GetBytes(target);

        for (int i = 0; i <= source.Length - t.Length; i++)
        {
            bool found = true;

            for (int j = 0; j < t.Length; j++)
            {
                if (source[i + j] != t[j])
                {
                    found = false;
                    break;
                }
            }

            if (found)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Check out whether the file is from ASCII
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <returns>true if the file is from ASCII</returns>
    private static bool IsAsciiStlFile(string fileName)
    {
        using FileStream data = File.OpenRead(fileName);

        return IsAsciiStlFile(data);
    }

    private static bool IsAsciiStlFile(Stream? stream)
    {
        if (stream == null)
        {
            throw new NullReferenceException("Argument stream cannot be null");
        }

        byte[] buff = new byte[84];
        
        stream.Seek(0, SeekOrigin.Begin);

        int readBytesCount = stream.ReadAtLeast(buff, buff.Length, throwOnEndOfStream: false);

        if (readBytesCount < 5)
        {
            throw new Exception("Can't read from input stream");
        }

        stream.Seek(0, SeekOrigin.Begin);

        // Binary files can also start with "solid" in their 80-byte header; their length is given by the triangles count after the header
        if (readBytesCount == buff.Length && stream.Length == 84 + 50L * BitConverter.ToUInt32(buff, 80))
            return false;

        return Encoding.ASCII.GetString(buff, 0, 5).Equals("solid", StringComparison.InvariantCultureIgnoreCase);
    }
}
