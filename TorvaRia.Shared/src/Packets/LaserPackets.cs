/*
 * Declares byte codes for laser ammunition state reasons, ammunition types and purchase results,
 * and each of the three has a zero member.
 */
namespace TorvaRia.Shared.Packets;

public enum LaserAmmunitionStateReason : byte
{
    None = 0,
    InsufficientAmmunition = 1,
}

public enum LaserAmmunitionType : byte
{
    None = 0,
    X1 = 1,
    X2 = 2,
    X3 = 3,
    X4 = 4,
    Syp2 = 5,
    X6 = 6,
}

public enum LaserPurchaseCode : byte
{
    Accepted = 0,
    InsufficientCredits = 1,
    InventoryFull = 2,
    NotAvailable = 3,
    ServerError = 4,
    InsufficientVanadium = 5,
    InCombat = 6,
}
