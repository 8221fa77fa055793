/*
 * Describes one print slot: a role and pose id, a rotation as a System.Numerics 4x4 matrix, a
 * shift vector, a size list and a center X coordinate.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;
using PriraFen.Modeling;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Cad;
using System.Numerics;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using Path = System.IO.Path;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Rotation and Shift are structs copied into the record, while Size stays a reference to the
/// caller's list; nothing here checks Rotation or the count of Size.
/// </summary>
internal sealed record SplitCollarPrintSlot(
    string Role,
    string PoseId,
    Matrix4x4 Rotation,
    Vector3 Shift,
    IReadOnlyList<double> Size,
    double CenterX);
