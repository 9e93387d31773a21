using System.Numerics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>What the map drew for one rift: its definition and position, whether the ring is lit,
/// whether it is an arena endpoint, and which way through the portal it is.</summary>
internal readonly record struct RiftMarker(RiftDefinition Rift, Vector2 Position, bool Lit, bool Arena,
    RiftPortalKind Kind = RiftPortalKind.Entrance);

/// <summary>A rift, the action pressing its ring would carry, and which way through the portal it is.</summary>
internal readonly record struct RiftContext(RiftDefinition Rift, RiftAction Action, RiftPortalKind Kind);
