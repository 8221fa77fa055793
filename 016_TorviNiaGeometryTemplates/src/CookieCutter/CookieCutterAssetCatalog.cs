using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorviNia.Geometry.Templates.CookieCutter
{
    /// <summary>
    /// One bundled file exactly as stored.
    /// </summary>
    public sealed record CookieCutterAssetFile(
        string Path,
        string Resource,
        bool Embedded,
        string Origin,
        string Group,
        string Role,
        int Paths,
        long Bytes,
        string Sha256,
        string Status,
        string SourceSha256,
        string Fix);

    /// <summary>Default placement and height of one editable asset text.</summary>
    public sealed record CookieCutterAssetTextSlot(double X, double Y, double Height, string DefaultText);

    /// <summary>
    /// One editable text with its height and position.
    /// </summary>
    public sealed record CookieCutterAssetText(string Text, double Height, double X, double Y);

    /// <summary>Catalogue entry.</summary>
    public sealed record CookieCutterAssetEntry(
        string Key,
        CookieCutterAssetKind Kind,
        string Name,
        string NameKey,
        string Group,
        string GroupName,
        string GroupKey,
        IReadOnlyList<string> Plan,
        bool Fixture,
        string OuterFile,
        string? InnerFile,
        string? RetainedInnerFile,
        CookieCutterAssetTextSlot? TextSlot,
        bool Asymmetric)
    {
        /// <summary>True when this entry is of kind <see cref="CookieCutterAssetKind.Parametric"/>.</summary>
        public bool IsParametric => Kind == CookieCutterAssetKind.Parametric;

        /// <summary>True when this entry is of kind <see cref="CookieCutterAssetKind.AppSet"/>.</summary>
        public bool IsSet => Kind == CookieCutterAssetKind.AppSet;
    }
}
