/*
 * States of the client's presence in the game world, including rejected entry.
 */
namespace TorvaRia.Client.Networking;

public enum ClientWorldState
{
    NotInWorld,
    EnteringWorld,
    InWorld,
    Rejected,
}
