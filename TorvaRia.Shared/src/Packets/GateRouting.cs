/*
 * Declares the gate travel wire enums: gate ids, anchor positions and the codes for a refused
 * travel request.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// Only None is named, but any other ushort can still be cast to GateId.
/// </summary>
public enum GateId : ushort
{
    None = 0,
}

/// <summary>
/// The first nine anchors follow row*3+column, e.g. BottomCenter is 2*3+1 = 7.
/// </summary>
public enum GateAnchor : byte
{
    TopLeft = 0,
    TopCenter = 1,
    TopRight = 2,
    MidLeft = 3,
    Center = 4,
    MidRight = 5,
    BottomLeft = 6,
    BottomCenter = 7,
    BottomRight = 8,
    InnerLeft = 9,
    InnerTopRight = 10,
    InnerBottomRight = 11,
}

public enum GateTravelRejectReason : byte
{
    None = 0,
    InvalidGate = 1,
    WrongSector = 2,
    TooFar = 3,
    Wreck = 4,
    ServerError = 5,
    LevelTooLow = 6,
}
