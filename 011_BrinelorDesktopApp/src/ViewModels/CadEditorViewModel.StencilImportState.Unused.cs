// Left out of the build (011_remove.txt): ImportStencilSvgForTestsAsync, moved unchanged from CadEditorViewModel.StencilImportState.cs:
// called by no code or test; it runs RunStencilSvgImportAsync, which no part has.
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Clipper2Lib;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Stencil;
using SkiaSharp;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    internal Task ImportStencilSvgForTestsAsync(byte[] data, string name, string role)
    {
        var edit = _stcEdit;
        if (edit is null || _stcPanel is not { } vm) return Task.CompletedTask;
        // Reads the given bytes directly, skipping the picker and the early size check.
        return RunStencilSvgImportAsync(edit, vm, name, role == "outer" ? "outer" : "art", () => Task.FromResult(data));
    }
}
