/*
 * Defines byte refinement grades, with None as zero, and three refinable pieces numbered from 1.
 */
namespace TorvaRia.Shared.Packets;

public enum RefinementGrade : byte
{
    None = 0,
    IntermediateAlloy = 1,
    Valkyrium = 2,
    Darkmatter = 3,
}

public enum RefinementPiece : byte
{
    Engines = 1,
    Shields = 2,
    Weapons = 3,
}
