/*
 * Declares the shared byte-backed enumerations for shop currencies and categories, abilities,
 * missiles with their cooldown slots and groups, CPU effects, mission and contract objectives, NPC
 * behaviour and variants, rift options, respawn payment and boosters. Explicit values fix the byte
 * each member carries, so renumbering a member changes the meaning of any stored or transmitted
 * byte.
 */
using System;

namespace TorvaRia.Shared.Data;

public enum ShopCurrency : byte { Solaris = 1, Aetherium = 2 }
/// <summary>
/// Passive = 0 is also the value of default(AbilityKind).
/// </summary>
public enum AbilityKind : byte { Passive = 0, Active = 1,
    Toggle = 2 }
/// <summary>
/// Numbering starts at 1, so the default value 0 matches no missile type.
/// </summary>
public enum MissileType : byte { Rocket = 1, Viper = 2, Cobra = 3,
    Mamba = 4, Emp = 5, Cryo = 6,
    Swarm = 7, Buster = 8, Leech = 9
}
public enum MissileCooldownSlot : byte { Single = 0, Salvo = 1, Emp = 2, Cryo = 3 }
public enum MissileGroup : byte { Single = 1, Salvo = 2, Tactical = 3 }
public enum CpuEffect : byte { Repair = 1, Cargo = 2,
    MissileCooldown = 3, Accuracy = 4,
    AutoLaserAmmo = 5, AutoMissiles = 6,
    Cloak = 7, HomeJump = 8 }
public enum MissionObjective : byte { VisitGate = 1,
    KillPassive = 2, Refine = 3,
    Purchase = 4, KillSpecies = 5,
    VisitSector = 6, BuyItem = 7,
    SellOre = 8, CollectOre = 9,
    RefineOre = 10, OpenCaches = 11,
    UpgradeItem = 12, SwitchConfig = 13,
    WingPodLevel = 14, OpenEncrypted = 15,
    PvpKill = 16, GroupKill = 17,
    EventJoin = 18, RiftClear = 19
}
public enum ServerEventScheduleKind : byte { Weekly = 1, Once = 2 }
public enum NpcAiPattern : byte { Passive = 0, Aggressive = 1, FleeLowHp = 2, SpawnerHive = 3,
    GuardParent = 4, DebuffSlow = 5, RaidBoss = 6, WorldBoss = 7, FactionBoss = 8, Spaceball = 9 }
public enum ContractObjective : byte { KillSpecies = 1,
    RefineOre = 2, CollectOre = 3,
    OpenCaches = 4 }
public enum ContractDifficulty : byte { Easy = 0, Medium = 1, Hard = 2 }
public enum ShopCategory : byte { Laser = 1, Engine = 2, Shield = 3,
    Ship = 4, Missile = 5, WingPod = 6,
    Array = 7, Cpu = 8, TacticalModule = 9, Material = 10 }
public enum NpcVariant : byte { Standard = 0, Alpha = 1, Apex = 2 }
public enum RiftPoolKind : byte { Shared = 1, Isolated = 2 }
public enum RiftSpinOutcomeKind : byte { Part = 1, Item = 2, Booster = 3, NanoHull = 4 }
/// <summary>
/// Members are single bits meant to be combined with bitwise OR, and All = 7 is exactly Weekend |
/// Premium | DiscountPack (1 + 2 + 4).
/// </summary>
[Flags]
public enum RiftDiscountFlags : byte { None = 0, Weekend = 1,
    Premium = 2, DiscountPack = 4, All = 7 }
public enum RiftChoicePortal : byte { Continue = 0, ExitSave = 1 }
public enum RespawnPayment : byte { Free = 0, Pay = 1, Wait = 2 }
public enum RespawnFreeReason : byte { None = 0, ExemptShip = 1, LowLevel = 2, Premium = 3, Rift = 4, HourlyCap = 5 }
public enum BoosterKind : byte { None = 0, Damage = 1, Shield = 2, Experience = 3 }
