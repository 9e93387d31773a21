/*
 * Declares byte codes for ore sales, resource collection and refining results, refining recipes
 * and resource types.
 */
namespace TorvaRia.Shared.Packets;

public enum OreSaleCode : byte
{
    Accepted = 0,
    NothingToSell = 1,
    InCombat = 2,
    NotAvailable = 3,
    ServerError = 4,
}

public enum ResourceCollectRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    NotAvailable = 2,
    OutOfRange = 3,
    CargoFull = 4,
    ShipUnavailable = 5,
    ServerError = 6,
    Interrupted = 7,
}

/// <summary>
/// Recipe names mention ResourceType members only as text. For example, recipe 3 names Pyronite
/// (4), Cryonite (5) and Valkyrium (6), but no value here links to those types.
/// </summary>
public enum ResourceRefineRecipe : byte
{
    FerriteAndSiliciumToPyronite = 1,
    CobaltAndSiliciumToCryonite = 2,
    PyroniteAndCryoniteToValkyrium = 3,
    ValkyriumAndCryoniteToDarkmatter = 4,
}

public enum ResourceRefineRejectReason : byte
{
    None = 0,
    InvalidRequest = 1,
    InsufficientMaterials = 2,
    ShipUnavailable = 3,
    ServerError = 4,
}

/// <summary>
/// Types start at 1, so zero names no resource.
/// </summary>
public enum ResourceType : byte
{
    Ferrite = 1,
    Silicium = 2,
    Cobalt = 3,
    Pyronite = 4,
    Cryonite = 5,
    Valkyrium = 6,
    Darkmatter = 7,
}
