/*
 * Pairs a role string with a build-stack template member, and carries the output references and
 * template input bindings gathered for that member, each starting as an empty collection.
 */
using Avalonia.Diagnostics;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed record FlowerMemberBinding(string Role, BuildStackTemplateMember Member)
    {
        /// <summary>
        /// Keys compare ordinally, so lookups are case-sensitive and culture-independent: "Base"
        /// and "base" are separate entries.
        /// </summary>
        public Dictionary<string, CadOutputReference> ReferenceBindings { get; init; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check when no
        /// bindings are supplied.
        /// </summary>
        public IReadOnlyList<CadPartSetTemplateInputBinding> TemplateBindings { get; init; } =
            new List<CadPartSetTemplateInputBinding>();
    }
}
