using Telrabex.SharpEngine.Meshes;
using System.Collections.Generic;
using System.Numerics;

namespace Telrabex.SharpEngine.ObjFile
{
    /// <summary>
    /// ObjFileData contains data that is loaded from a .obj file.
    /// </summary>
    public class ObjFileData
    {
        /// <summary>
        /// Gets the list of vertex positions.
        /// </summary>
        public List<Vector3> Positions { get; set; }

        /// <summary>
        /// Gets the list of vertex normals.
        /// </summary>
        public List<Vector3> Normals { get; set; }

        /// <summary>
        /// Gets the list of vertex texture coordinates.
        /// </summary>
        public List<Vector2> TextureCoordinates { get; set; }


        /// <summary>
        /// Gets the Dictionary with the material name as the key and the ObjMaterial as the value read from a .mtl file.
        /// </summary>
        public Dictionary<string, ObjMaterial> MaterialLibrary { get; private set; }

        /// <summary>
        /// Gets the list of ObjMesh objects read from a .obj file.
        /// </summary>
        public List<ObjMesh> Meshes { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjFileData"/> class.
        /// </summary>
        /// <param name="initialCollectionsCapacity">Initial capacity of Positions, Normals and TextureCoordinates.</param>
        public ObjFileData(int initialCollectionsCapacity = 10)
        {
            MaterialLibrary = new Dictionary<string, ObjMaterial>();
            Meshes          = new List<ObjMesh>();

            Positions = new List<Vector3>(initialCollectionsCapacity);
            Normals   = new List<Vector3>(initialCollectionsCapacity);
            TextureCoordinates = new List<Vector2>(initialCollectionsCapacity);
        }
    }
}
