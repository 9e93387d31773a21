/*
 * Adds one Godot-exported SectorId property to this partial screen class, so it can be set per
 * scene in the editor.
 */
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    [Export]
    public SectorId MinimapSectorForProbes { get; set; }
}
