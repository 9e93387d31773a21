/*
 * Declares byte codes for crafting rejections, item and wing-pod sale results, and synthesis
 * recipes.
 */
namespace TorvaRia.Shared.Packets;

public enum ItemCraftRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    InsufficientMaterials = 2,
    InsufficientCredits = 3,
    WarehouseFull = 4,
    ItemUnavailable = 5,
    MaximumLevel = 6,
    ServerError = 7,
    PodBayFull = 8,
    PermanentPodOwned = 9,
}

/// <summary>
/// Both sale enums use 0 for Accepted and 6 for ServerError, but Mounted is 2 here and 3 in
/// WingPodSaleCode. A raw byte must therefore be cast to the enum of the packet it came from.
/// </summary>
public enum ItemSaleCode : byte
{
    Accepted = 0,
    NotOwned = 1,
    Mounted = 2,
    NotSellable = 3,
    InCombat = 4,
    NotAvailable = 5,
    ServerError = 6,
}

public enum ItemSynthesisRecipe : byte
{
    VortexRepeater = 1,
    ValkyriePod = 2,
    OraclePod = 3,
    TitanPrime = 4,
    SolarLance = 5,
    GravitonDriver = 6,
    QuantumBarrier = 7,
}

public enum WingPodSaleCode : byte
{
    Accepted = 0,
    NotOwned = 1,
    NotAPod = 2,
    Mounted = 3,
    InCombat = 4,
    NotAvailable = 5,
    ServerError = 6,
    Permanent = 7,
}
