/*
 * Describes a server event: its ids, type, display name, sectors and default length, plus optional
 * settings for specific event kinds.
 */
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public sealed record ServerEventDefinition(
    byte NetworkId,
    string Id,
    ServerEventType Type,
    string Name,
    IReadOnlyList<SectorId>
        Sectors,
    int DefaultMinutes,
    InvasionDefinition? Invasion = null,
    FactionBossDefinition? FactionBoss = null,
    SpaceballDefinition? Spaceball = null);
