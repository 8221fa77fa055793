/*
 * Declares six private delegate signatures in three pairs. In each pair, one delegate describes a
 * span between two coordinate triples, with an offset triple and a nominal value. The other
 * describes a text note placed at one triple and pointing toward another.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using SkiaSharp;
using System.Numerics;
using System.Text.Json;
using Brinelor.Desktop.App;
using TorviNia.Core;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    #region Dimension callbacks

    /// <summary>
    /// Callers may leave out digits, which then defaults to 3.
    /// </summary>
    private delegate void BookmarkLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, int digits = 3);

    private delegate void BookmarkNote(string id, (double, double, double) at, (double, double, double) toward, string text, string? tone = null);

    /// <summary>
    /// Unlike the other two span shapes, this one takes a role string and has no digits parameter.
    /// </summary>
    private delegate void EmbossToolLinear(string id, string name, string role, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal);

    /// <summary>
    /// This note shape takes a role and has no optional tone, unlike the other note shapes.
    /// </summary>
    private delegate void EmbossToolNote(string id, string role, (double, double, double) at, (double, double, double) toward, string text);

    private delegate void NapkinRingLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, int digits = 3);

    private delegate void NapkinRingNote(string id, (double, double, double) at, (double, double, double) toward, string text, string? tone = null);

    #endregion
}
