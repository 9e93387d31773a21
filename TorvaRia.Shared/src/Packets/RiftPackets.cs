/*
 * Declares the rift wire vocabulary: player actions, completion and spin entry kinds, enter and
 * spin result codes, run phases and size caps.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// Values 1 and 2 are skipped. A byte of 1 or 2 still casts to a RiftAction that has no name, and
/// Enum.IsDefined returns false for it.
/// </summary>
public enum RiftAction : byte
{
    Enter = 0,
    BuyLife = 3,
    PrepareJump = 4,
    Continue = 5,
    ExitSave = 6,
    ArmMultiplier = 7,
    DisarmMultiplier = 8,
}

public enum RiftCompletionEntryKind : byte
{
    Item = 1,
    Booster = 2,
}

public enum RiftCompletionSource : byte
{
    Reward = 1,
    FirstTime = 2,
    Rare = 3,
}

/// <summary>
/// Several names recur in RiftSpinCode with other numbers: NotEnoughAetherium is 13 here and 1
/// there, and PriceChanged is 16 here and 10 there.
/// </summary>
public enum RiftEnterCode : byte
{
    Ok = 0,
    LevelTooLow = 1,
    NotComplete = 2,
    NotPlaced = 3,
    AlreadyPlaced = 4,
    InCombat = 5,
    TooFar = 6,
    SlotsFull = 7,
    AlreadyInside = 8,
    ShipDamaged = 9,
    NotInside = 10,
    NotInChoice = 11,
    TooFarFromPortal = 12,
    NotEnoughAetherium = 13,
    LifeLimitReached = 14,
    StaleRequest = 15,
    PriceChanged = 16,
    NotAvailable = 17,
    Busy = 18,
    ServerError = 19,
}

/// <summary>
/// None is zero, so a default RiftRunPhase reads as None.
/// </summary>
public enum RiftRunPhase : byte
{
    None = 0,
    Countdown = 1,
    SubWave = 2,
    Choice = 3,
    Won = 4,
    Closed = 5,
}

public enum RiftSpinCode : byte
{
    Ok = 0,
    NotEnoughAetherium = 1,
    PoolComplete = 2,
    InvalidBatch = 3,
    LevelTooLow = 4,
    StaleRequest = 5,
    WarehouseFull = 6,
    Busy = 7,
    NotAvailable = 8,
    ServerError = 9,
    PriceChanged = 10,
    NotExtractable = 11,
}

public enum RiftSpinEntryKind : byte
{
    NewPart = 1,
    Duplicate = 2,
    GuaranteedParts = 3,
    Item = 4,
    Booster = 5,
    NanoHull = 6,
}

/// <summary>
/// These caps are const, so their values are compiled into every assembly that references them, and
/// changing one needs a rebuild of both sides.
/// </summary>
public static class RiftWire
{
    public const int MaximumSpinEntries = 100;
    public const int MaximumGuaranteedParts = 6;
    public const int MaximumRewardItems = 8;
    public const int MaximumRareDrops = 8;
    public const int MaximumCompletionEntries = 34;
    /// <summary>
    /// 255 is byte.MaxValue, so it cannot collide with any smaller byte value.
    /// </summary>
    public const byte NoPart = 255;
    public const int MaximumReturnSeconds = 60;
    /// <summary>
    /// 600 seconds is ten minutes, ten times MaximumReturnSeconds of 60.
    /// </summary>
    public const int MaximumChoiceSeconds = 600;
}
