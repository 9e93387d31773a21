namespace TorvaRia.Shared.Packets;

/// <summary>
/// Snapshot minimo della progressione legata all'account: esperienza, livello e punti onore
/// calcolati lato server.
/// </summary>
public readonly struct AccountProgressionStatePacket
{
    public PacketHeader Header { get; }

    public long ExperiencePoints { get; }

    public int Level { get; }

    public long HonorPoints { get; }

    /// <summary>
    /// Values are stored unchecked. Experience and honor use long, while Level is an int.
    /// </summary>
    public AccountProgressionStatePacket(
        long experiencePoints,
        int level,
        long honorPoints)
    {
        Header = new PacketHeader(PacketType.AccountProgressionState);
        ExperiencePoints = experiencePoints;
        Level = level;
        HonorPoints = honorPoints;
    }
}
