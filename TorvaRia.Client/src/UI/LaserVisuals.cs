/*
 * Laser ammo profiles, and what an impact struck: nothing, hull or shield.
 */
using Godot;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.UI;

internal enum LaserAmmoProfile
{
    X1,
    X2,
    X3,
    X4,
    X6,
    Syp2,
}

internal enum LaserImpactKind
{
    None,
    Hull,
    Shield,
}
