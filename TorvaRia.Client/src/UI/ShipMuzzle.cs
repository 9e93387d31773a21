using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Per-hull muzzle/engine attachment points, in model-local space measured from the ship's
/// bow-to-stern midpoint along Local Z. Negative Z is the bow the server credits (the forward
/// arc), so projectiles launch and engine trails emit toward -Z.
///
/// A hull absent from this table has no weapon-emitter mount. That is an explicit typed miss
/// rather than a coordinate guess that is never visually audited.
///
/// Values are unscaled fractions of the bow-stern length and are multiplied by the vessel's
/// ShipVisualScale at runtime.
/// </summary>
internal static class ShipMuzzle
{
    /// <summary>
    /// Colossus Prime: the outer tip of the swept wing.
    /// </summary>
    private static readonly Dictionary<ShipType, Vector3> Rows = new()
    {
        [ShipType.ColossusPrime] = new(-1.000f, -0.052f, 0.000f),
    };

    /// <summary>
    /// Returns false for any hull not in Rows. muzzle is then the default zero vector and should
    /// not be used as a mount.
    /// </summary>
    public static bool TryGet(ShipType type, out Vector3 muzzle) => Rows.TryGetValue(type, out muzzle);
}
