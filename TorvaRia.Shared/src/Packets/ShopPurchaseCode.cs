/*
 * Lists byte shop purchase results, with Accepted as zero and failure codes from 1 to 11.
 */
namespace TorvaRia.Shared.Packets;

public enum ShopPurchaseCode : byte
{
    Accepted = 0,
    InsufficientSolaris = 1,
    InsufficientAetherium = 2,
    WarehouseFull = 3,
    AlreadyOwned = 4,
    LimitReached = 5,
    NotAtStation = 6,
    NotAvailable = 7,
    ServerError = 8,
    InCombat = 9,
    PodBayFull = 10,
    LevelTooLow = 11,
}
