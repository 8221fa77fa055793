/*
 * A named build volume whose Validate throws BUILD_SPACE_INVALID for blank or long names or
 * out-of-range sizes.
 */
using System.Linq;
namespace TorviNia.AiServer.Contracts;
public sealed record CadBuildSpace(string Name,double Width,double Depth,double Height){public void Validate(){if(string.IsNullOrWhiteSpace(Name)||Name.Length>120||new[]{Width,Depth,Height}.Any(n=>!double.IsFinite(n)||n<=0||n>10_000))throw new InvalidDataException("BUILD_SPACE_INVALID");}}
