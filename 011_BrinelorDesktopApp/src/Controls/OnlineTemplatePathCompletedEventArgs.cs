using System;
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Controls;

/// <summary>The path the user drew over an online template preview (PpOnlineTemplatePreview.PathCompleted), in template units.</summary>
public sealed class OnlineTemplatePathCompletedEventArgs(IReadOnlyList<CadVector2> points) : EventArgs
{
    public IReadOnlyList<CadVector2> Points { get; } = points;
}
