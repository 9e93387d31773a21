/*
 * Declares byte sector ids and a separate enum of PvP rule codes, each with None as zero.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// Most ids pair two digits from the name, e.g. S2_3 is 23. Rift ids run from 61 to 68 and SN ids
/// from 91 to 93.
/// </summary>
public enum SectorId : byte
{
    None = 0,
    S1_1 = 11,
    S1_2 = 12,
    S1_3 = 13,
    S1_4 = 14,
    S1_5 = 15,
    S1_6 = 16,
    S1_7 = 17,
    S1_8 = 18,
    S2_1 = 21,
    S2_2 = 22,
    S2_3 = 23,
    S2_4 = 24,
    S2_5 = 25,
    S2_6 = 26,
    S2_7 = 27,
    S2_8 = 28,
    S3_1 = 31,
    S3_2 = 32,
    S3_3 = 33,
    S3_4 = 34,
    S3_5 = 35,
    S3_6 = 36,
    S3_7 = 37,
    S3_8 = 38,
    S4_1 = 41,
    S4_2 = 42,
    S4_3 = 43,
    S4_4 = 44,
    S4_5 = 45,
    S5_1 = 51,
    S5_2 = 52,
    S5_3 = 53,
    SN_1 = 91,
    SN_2 = 92,
    SN_3 = 93,
    Rift1 = 61,
    Rift2 = 62,
    Rift3 = 63,
    Rift4 = 64,
    Rift5 = 65,
    Rift6 = 66,
    Rift7 = 67,
    Rift8 = 68,
    /// <summary>
    /// These names reuse existing values: HomeOne is S1_1 (11), HomeTwo is S2_1 (21), HomeThree is
    /// S3_1 (31) and Central is S4_4 (44). Enum.ToString on such a value may return either name.
    /// </summary>
    HomeOne = 11,
    HomeTwo = 21,
    HomeThree = 31,
    Central = 44,
}

public enum SectorPvpRule : byte
{
    None = 0,
    FactionBelowLevel = 1,
    OpenWithGateProtection = 2,
    Open = 3,
    Pure = 4,
    SafeNearStation = 5,
    Rift = 6,
}
