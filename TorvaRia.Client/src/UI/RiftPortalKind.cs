/*
 * Rift portal kinds (entrance, continue, exit with save) and four rift sign shapes.
 */
using Godot;

namespace TorvaRia.Client.UI;

internal enum RiftPortalKind
{
    Entrance,
    Continue,
    ExitSave,
}

internal enum RiftSign
{
    Triangle,
    HookedCircle,
    Diamond,
    Crown,
}
