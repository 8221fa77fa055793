/*
 * Lets tests run the emboss tool SVG import with given bytes through the same runner the editor
 * uses, and only while an emboss tool edit and its panel are open.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using System.Globalization;
using System.IO;
using System.Text;

namespace Brinelor.Desktop.App.ViewModels;

// Left out of the build (011_remove.txt): moved unchanged from CadEditorViewModel.EmbossTool.Import.cs.
public sealed partial class CadEditorViewModel
{
    internal Task ImportEmbossToolSvgForTestsAsync(byte[] data, string name, string role)
    {
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _emtEdit;
        TemplateSettingsViewModel? vm = _emtPanel;
        // With no open edit or panel, nothing runs and a completed task is returned, so callers
        // can await the result either way.
        if (edit is null || vm is null)
        {
            return Task.CompletedTask;
        }
        // The bytes are wrapped in a completed task as the source, and the role passes through
        // EmbossToolSvgRole.
        return RunEmbossToolSvgImportAsync(edit, vm, name, EmbossToolSvgRole(role), () => Task.FromResult(data));
    }

}
