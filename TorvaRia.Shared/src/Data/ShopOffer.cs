/*
 * Describes a shop entry. Its price is either a ladder, sold one step at a time and indexed by how
 * many are already owned, or a flat unit price multiplied by quantity.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvaRia.Shared.Data;

public sealed record ShopOffer(
    ushort Id,
    ShopCategory Category,
    string Name,
    ShopCurrency Currency,
    IReadOnlyList<long> Prices,
    int DefinitionId,
    Packets.ShipType Ship,
    string ArrayId,
    int MaximumQuantity,
    string ModuleId = "")
{
    public bool IsOwnedOnce => Category is ShopCategory.Array or ShopCategory.TacticalModule;
    public bool HasLadder => Prices.Count > 1;
    public int MinimumLevel { get; init; } = 1;

    public bool AllowsLevel(int level) => level >= MinimumLevel;

    // Owning a hundred CIPHER keys would violate DailyContractCatalog.MaximumCipherKeys on the next request.
    public int MaximumOwned => Category == ShopCategory.Material ? DailyContractCatalog.MaximumCipherKeys : int.MaxValue;

    public bool TryGetTotal(int owned, int quantity, out long total)
    {
        total = 0;
        if (owned < 0 || quantity < 1 || quantity > MaximumQuantity) return false;
        if (HasLadder)
        {
            // Ladder offers sell one step per purchase. With Prices of [100, 250], owned 1 costs
            // 250 and owned 2 is refused.
            if (quantity != 1 || owned >= Prices.Count) return false;
            total = Prices[owned];
            return true;
        }
        // checked makes an overflowing product throw OverflowException instead of wrapping.
        total = checked(Prices[0] * quantity);
        return true;
    }
}
