using System.Collections.Generic;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Per-spin random draws, supplied by the caller.
/// </summary>
public readonly record struct RiftSpinDraws(
    int Pick,                             // generator table roll
    int Rift = 0,                         // added to part count
    int Detail = 0,                       // added to detail count
    IReadOnlyList<int>? Guaranteed = null);
