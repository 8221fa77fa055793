using TorviNia.Core.Models;
namespace TorviNia.Core.Operations; public sealed record CadAppearancePatch(string? ColorHex,double? Opacity){public CadAppearance Apply(CadAppearance current){ArgumentNullException.ThrowIfNull(current);var next=current with{BaseColorHex=ColorHex??current.BaseColorHex,Opacity=Opacity??current.Opacity};next.Validate();return next;}}
