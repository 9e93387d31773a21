/*
 * Byte-backed enum that separates the Main and Front mission tracks.
 */
namespace TorvaRia.Shared.Data;

public enum MissionTrack : byte
{
    Main = 0,
    Front = 1,
}
