/*
 * Declares byte ship lifecycle states and ship types.
 */
namespace TorvaRia.Shared.Packets;

public enum ShipLifecycleState : byte
{
    Active = 1,
    Wreck = 2,
}

/// <summary>
/// Types run from 3 to 20 with no 0, 1 or 2, so default(ShipType) names no ship.
/// </summary>
public enum ShipType : byte
{
    Raptor = 3,
    Titan = 4,
    Dart = 5,
    TitanPrime = 6,
    Prospector = 7,
    Lancer = 8,
    Warden = 9,
    Strider = 10,
    Seraph = 11,
    Phantom = 12,
    Bastion = 13,
    Mirage = 14,
    Manticore = 15,
    Nemesis = 16,
    ValkyriePrime = 17,
    ColossusPrime = 18,
    Vindicator = 19,
    Valkyrie = 20,
}
