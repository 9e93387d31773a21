using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public sealed record CpuDefinition(
    int DefinitionId,
    string DataId,
    CpuEffect Effect,
    int FullRepairSeconds,
    float CargoMultiplier,
    float CooldownMultiplier,
    float MissReduction,
    int BelowQuantity,
    int BuyQuantity,
    int Charges,
    // Caps where HomeJump may start: 1..4 allows only the faction's own
    // sectors numbered 1 up to that value — from any other sector, including
    // those of another faction, the jump is refused. 0 means no sector cap.
    int OwnSectorsUpTo = 0)
{
    public bool AllowsHomeJumpFrom(FactionId faction, SectorId sector)
    {
        // Only HomeJump definitions ever allow the jump.
        if (Effect != CpuEffect.HomeJump) return false;
        // For example, sector 23 gives faction 2, number 3.
        int sectorFaction = (int)sector / 10, sectorNumber = (int)sector % 10;
        if (sectorFaction is < 1 or > 4) return false; // origin outside a faction's space
        // With no cap, any sector whose faction part is 1..4 is allowed, whether or not it is the
        // player's own.
        return OwnSectorsUpTo == 0
            || (sectorFaction == (int)faction && sectorNumber >= 1 && sectorNumber <= OwnSectorsUpTo);
    }
}
