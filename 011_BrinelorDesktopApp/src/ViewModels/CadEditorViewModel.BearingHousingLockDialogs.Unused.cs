using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

// BearingHousingLastManifest (moved unchanged from CadEditorViewModel.BearingHousingLockDialogs.cs): called by no code, view or binding; it
// needs BearingHousingExpandManifest, which no part has (the Bushing/SplitCollar forms are BushingExpandManifest /
// SplitCollarExpandManifest).
public sealed partial class CadEditorViewModel : ObservableObject
{
    // The last outputs manifest, as JSON, taken from the project extension document. Null when
    // the host holds no such manifest.
    internal JsonObject? BearingHousingLastManifest()
    {
        // The extension must be an object holding an object-valued "manifest". Anything else
        // yields null.
        if (_session.GetProjectExtension(BearingHousingOutputsKey) is { ValueKind: JsonValueKind.Object } extension
            && extension.TryGetProperty("manifest", out var manifest)
            && manifest.ValueKind == JsonValueKind.Object
            && JsonNode.Parse(manifest.GetRawText()) is JsonObject lastManifest)
        {
            return BearingHousingExpandManifest(lastManifest);
        }
        return null;
    }
}
