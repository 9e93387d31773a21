using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>Esito di un respawn: che cosa costa e quanto si attende.</summary>
/// <param name="Payment">Modalità di pagamento.</param>
/// <param name="CostAetherium">Costo in Aetherium. Zero se gratis.</param>
/// <param name="WaitSeconds">Attesa in secondi.</param>
/// <param name="Reason">Motivo della gratuità.</param>
public readonly record struct RespawnQuote(
    RespawnPayment Payment,
    int CostAetherium,
    int WaitSeconds,
    RespawnFreeReason Reason);

/// <summary>
/// Regole di respawn: costo, attesa e i casi gratuiti.
/// </summary>
public static class RespawnRules
{
    public const string FreeRebuildAbility = "zero_cost_rebuild";

    /// <summary>Navi che rigenerano sempre gratis, indipendentemente da Aetherium o premium.</summary>
    /// <remarks>
    /// Lette da <c>ships.json</c>: le navi con l'abilità <see cref="FreeRebuildAbility"/>.
    /// </remarks>
    private static readonly HashSet<ShipType> ExemptShips = ReadExemptShips();

    /// <summary>
    /// This set is built once, at type initialization. The cost and limit properties below read
    /// SharedDataCatalog.Current on every access instead.
    /// </summary>
    private static HashSet<ShipType> ReadExemptShips()
    {
        var ships = new HashSet<ShipType>();
        foreach (var ship in SharedDataCatalog.Current.Ships.EnumerateArray())
        {
            // Ships lacking either legacyShipType or abilities are skipped.
            if (!ship.TryGetProperty("legacyShipType", out var legacy) || !ship.TryGetProperty("abilities", out var abilities)) continue;
            foreach (var granted in abilities.EnumerateArray()) if (granted.GetProperty("id").GetString() == FreeRebuildAbility) ships.Add((ShipType)(byte)legacy.GetInt32());
        }
        return ships;
    }

    /// <summary>Costo di un respawn a pagamento in Aetherium.</summary>
    public static int CostAetherium => SharedDataCatalog.Current.RespawnAetheriumCost;
    public static int WaitSeconds => SharedDataCatalog.Current.RespawnWaitSeconds;
    public static int FreeMaxLevel => SharedDataCatalog.Current.RespawnFreeMaxLevel;
    public static int MaxPaidPerHour => SharedDataCatalog.Current.RespawnMaxPaidPerHour;
    /// <summary>
    /// Long multiplication avoids int overflow. For example, a cost of 50 Aetherium is 5000 cents.
    /// </summary>
    public static long CostCents => CostAetherium * 100L;

    /// <summary>
    /// Quote di un respawn. Ordine delle gratuità: Rift, navi esentate, livello basso, premium, limite orario.
    /// </summary>
    /// <param name="inRift">Il personaggio è in Rift: respawn gratis.</param>
    public static RespawnQuote Decide(ShipType ship, int level, bool premium, int paidInLastHour, long aetheriumCents, bool inRift)
    {
        // The first matching rule wins and its reason is reported, so Rift outranks exemption, low
        // level, premium and the hourly cap.
        if (inRift) return Free(RespawnFreeReason.Rift);
        if (IsExemptShip(ship)) return Free(RespawnFreeReason.ExemptShip);
        if (level <= FreeMaxLevel) return Free(RespawnFreeReason.LowLevel);
        if (premium) return Free(RespawnFreeReason.Premium);
        // Once paid respawns in the last hour reach the cap, further ones are free.
        if (paidInLastHour >= MaxPaidPerHour) return Free(RespawnFreeReason.HourlyCap);
        // A configured cost of zero or less makes every remaining case free, with reason None.
        if (CostAetherium <= 0) return Free(RespawnFreeReason.None);
        // The check is done in cents. With a cost of 50, a balance of 4999 cents means waiting
        // WaitSeconds at no charge.
        return aetheriumCents >= CostCents
            ? new RespawnQuote(RespawnPayment.Pay, CostAetherium, 0, RespawnFreeReason.None)
            : new RespawnQuote(RespawnPayment.Wait, 0, WaitSeconds, RespawnFreeReason.None);
    }

    public static bool IsExemptShip(ShipType ship) => ExemptShips.Contains(ship);

    private static RespawnQuote Free(RespawnFreeReason reason) => new(RespawnPayment.Free, 0, 0, reason);
}
