/*
 * Checks PNG round trips through PngBitmapIO, BMFont text parsing by BitmapFont, mesh booleans on
 * two overlapping boxes and sharp-edge extraction. Boolean results are judged by the volume that
 * GetVolume computes. Edge extraction is judged by the count and length of the returned segments.
 */
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Tests;

public class PngFontCsgTests
{
    [Theory]
    [InlineData(false, 200)]
    [InlineData(true, 100)] // 200 * 128 / 255
    public void Png_save_and_load_keeps_pixels_and_premultiplies_on_request(bool premultiply, byte expectedRed)
    {
        // 2x2 R8G8B8A8: opaque red, green, blue and a half transparent pixel
        var data = new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 200, 100, 50, 128 };
        var image = new RawImageData(2, 2, 8, Format.R8G8B8A8Unorm, data, checkTransparency: true);
        var bitmapIO = new PngBitmapIO();

        using var stream = new MemoryStream();
        bitmapIO.SaveBitmap(image, stream, ".png");
        stream.Position = 0;
        var loaded = bitmapIO.LoadBitmap(stream, ".png", new BitmapLoadOptions { PremultiplyAlpha = premultiply });

        Assert.Equal((2, 2, Format.R8G8B8A8Unorm), (loaded.Width, loaded.Height, loaded.Format));
        // The first three pixels have alpha 255, so premultiplying leaves their bytes unchanged.
        Assert.Equal(data[..12], loaded.Data[..12]);
        // Byte 12 is the red channel of the half-transparent pixel.
        Assert.Equal(expectedRed, loaded.Data[12]);
        // Byte 15 is that pixel's alpha, which stays 128 with or without premultiplying.
        Assert.Equal(128, loaded.Data[15]);
        Assert.True(loaded.HasTransparentPixels);
        Assert.Equal(premultiply, loaded.IsPreMultipliedAlpha);
    }

    [Fact]
    public void Png_load_rejects_data_that_is_not_png()
    {
        using var stream = new MemoryStream(Encoding.ASCII.GetBytes("GIF89a not a png file"));
        // ThrowsAny accepts IOException or any subclass, so the exact exception type thrown for
        // the GIF header is left open.
        Assert.ThrowsAny<IOException>(() => new PngBitmapIO().LoadBitmap(stream, ".png"));
    }

    [Fact]
    public void BitmapFont_reads_characters_padding_and_kerning_of_a_bmfont_file()
    {
        const string fnt = """
            info face="Roboto" size=64 bold=0 italic=0 stretchH=100 padding=1,2,3,4 spacing=1,1 outline=0
            common lineHeight=76 base=60 scaleW=512 scaleH=256 pages=1 packed=0
            page id=0 file="roboto_64_0.png"
            chars count=2
            char id=32 x=0 y=0 width=0 height=0 xoffset=0 yoffset=60 xadvance=16 page=0 chnl=15
            char id=65 x=10 y=20 width=40 height=50 xoffset=-1 yoffset=12 xadvance=38 page=0 chnl=15
            kernings count=1
            kerning first=65 second=86 amount=-3
            """;

        var font = new BitmapFont(new MemoryStream(Encoding.UTF8.GetBytes(fnt)));

        Assert.Equal(("Roboto", 76, 60, 512, 256), (font.FamilyName, font.LineHeight, font.BaseHeight, font.TextureWidth, font.TextureHeight));
        Assert.Equal(new[] { "roboto_64_0.png" }, font.Pages);
        // The padding line lists its values as top, right, bottom, left, which the tuple order
        // here mirrors.
        Assert.Equal((1, 2, 3, 4), (font.Padding.Top, font.Padding.Right, font.Padding.Bottom, font.Padding.Left));
        var a = font.Characters['A'];
        Assert.Equal((10, 20, 40, 50, -1, 12, 38), (a.X, a.Y, a.Width, a.Height, a.XOffset, a.YOffset, a.XAdvance));
        Assert.Equal(16, font.Characters[' '].XAdvance);
        // 86 is the code point of 'V'. Kerning is looked up as an ordered pair, so the reversed
        // pair V, A has no entry and gives 0.
        Assert.Equal(-3, font.GetKerning('A', 'V'));
        Assert.Equal(0, font.GetKerning('V', 'A'));
    }

    [Theory]
    [InlineData("subtract", 7f)]
    [InlineData("union", 15f)]
    [InlineData("intersect", 1f)]
    public void Boolean_operations_on_two_overlapping_boxes_give_the_expected_volume(string operation, float expectedVolume)
    {
        // Centre 1 with size 2 spans 0..2, and centre 2 with size 2 spans 1..3. Each box is 8 and
        // the shared cube 1..2 is 1, so union = 8 + 8 − 1 = 15, subtract = 8 − 1 = 7 and intersect
        // = 1.
        var box1 = MeshFactory.CreateBoxMesh(new Vector3(1, 1, 1), new Vector3(2, 2, 2)); // 0..2
        var box2 = MeshFactory.CreateBoxMesh(new Vector3(2, 2, 2), new Vector3(2, 2, 2)); // 1..3

        var result = operation switch
        {
            "subtract" => MeshBooleanOperations.Subtract(box1, box2),
            "union" => MeshBooleanOperations.Union(box1, box2),
            _ => MeshBooleanOperations.Intersect(box1, box2)
        };

        Assert.NotNull(result);
        Assert.Equal(expectedVolume, GetVolume(result!), 3);
    }

    [Fact]
    public void EdgeLinesFactory_returns_the_12_sharp_edges_of_a_box()
    {
        // A 2-unit box centred on the origin, so each of its edges is 2 long.
        var boxNode = new MeshModelNode(MeshFactory.CreateBoxMesh(Vector3.Zero, new Vector3(2, 2, 2)));

        // Adjacent box faces meet at 90°, over the 30° start angle, so all 12 edges count. The
        // diagonals inside flat faces, at 0°, are left out, giving 24 endpoints.
        var edgePositions = new EdgeLinesFactory().CreateEdgeLines(boxNode, edgeStartAngleInDegrees: 30);

        Assert.Equal(24, edgePositions.Count);
        for (int i = 0; i < edgePositions.Count; i += 2)
        {
            // each edge runs along one axis over the full box size
            var edge = Vector3.Abs(edgePositions[i + 1] - edgePositions[i]);
            // For an axis-aligned edge the sum of absolute components equals its length of 2. A
            // face diagonal would give 4.
            Assert.Equal(2f, edge.X + edge.Y + edge.Z, 4);
        }
    }

    // Volume of a closed mesh (sum of signed tetrahedra volumes; positive for outward faces)
    private static float GetVolume(StandardMesh mesh)
    {
        // Each triangle and the origin form a tetrahedron of signed volume a·(b×c)/6. Over a
        // closed mesh the parts outside the solid cancel, so the choice of origin does not matter.
        var vertices = mesh.Vertices!;
        var indices = mesh.TriangleIndices!;
        float volume = 0;
        for (int i = 0; i < indices.Length; i += 3)
            volume += Vector3.Dot(vertices[indices[i]].Position, Vector3.Cross(vertices[indices[i + 1]].Position, vertices[indices[i + 2]].Position)) / 6f;

        return volume;
    }
}
