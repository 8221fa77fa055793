/*
 * Holds a stencil's bridge list, their default width and an integer counter.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record StencilBridgesSpec(
    double DefaultWidth,
    IReadOnlyList<StencilBridge> Items,
    bool Readable,
    int Counter);
