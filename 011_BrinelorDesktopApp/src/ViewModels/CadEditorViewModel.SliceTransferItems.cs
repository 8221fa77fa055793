/*
 * Turns an output bundle manifest into slice transfer items, one per listed file. Each item
 * carries its full path, the catalog item's display name where one matches, accent face data, and
 * a colour change hint computed beforehand from the document's material zones.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Core.Editing;
using TorviNia.Core.Materials;
using TorviNia.Core.Models;
using TorviNia.Core.Params;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using PriraFen.Core.Models;
using PriraFen.Models;
using ContentCategory = Brinelor.Desktop.Content.Models.ContentCategory;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Controls;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.AiCad;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
 private CadSliceTransferItem[] ToTransferItems(DesktopOutputBundleManifest manifest, string directory)
 {
  // ToDictionary throws if two document items share an Id.
  var colorChanges = _document.Items.ToDictionary(item => item.Id, item =>
  {
   // The item's own colours are compared case-insensitively, so "#FF0000" and "#ff0000" count as
   // one colour.
   var source = CadObjectPresentation.MaterialZones(item.Objects)
    .Select(zone => zone.ColorHex)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToArray();
   var target = CadObjectPresentation.MaterialZones(_document.Objects)
    .Where(zone => zone.ItemId == item.Id)
    .Select(zone => zone.ColorHex)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToArray();
   // A hint exists only when both sides have exactly one colour. For example, red on the item and
   // blue in the document gives red→blue, but red plus blue in the document gives null.
   return source.Length == 1 && target.Length == 1
    ? new CadSliceColorChangeHint(item.Id, source[0], target[0])
    : null;
  });
  // Output follows the manifest's file order.
  return manifest.Files.Select(file => new CadSliceTransferItem(
   Path.Combine(directory, file.FileName),
   file.ItemId,
   _document.Items?.FirstOrDefault(item => item.Id == file.ItemId) is { } catalogItem ? OutputItemName(_document, catalogItem) : file.Name,
   file.Sha256)
  {
   Accent = file.AccentTriangles is { } accent ? new CadSliceAccentFaces(accent, file.TriangleCount, file.AccentEngraved == true) { EngravedTriangles = file.AccentEngravedTriangles } : null,
   ColorChange = colorChanges.GetValueOrDefault(file.ItemId)
  }).ToArray();
 }
}
