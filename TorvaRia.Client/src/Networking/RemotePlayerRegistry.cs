/*
 * Tracks the set of remote player entity ids. Zero is never added or removed, and adding an id
 * already present makes TryAdd return false.
 */
namespace TorvaRia.Client.Networking;

public sealed class RemotePlayerRegistry
{
    private readonly HashSet<uint> _playerEntityIds = [];

    public int Count => _playerEntityIds.Count;

    /// <summary>
    /// Exposes the live set, so adding or removing ids while a caller enumerates it makes that
    /// enumeration throw.
    /// </summary>
    public IEnumerable<uint> PlayerEntityIds => _playerEntityIds;

    public bool TryAdd(uint playerEntityId)
    {
        return playerEntityId != 0 && _playerEntityIds.Add(playerEntityId);
    }

    public bool TryRemove(uint playerEntityId)
    {
        return playerEntityId != 0 && _playerEntityIds.Remove(playerEntityId);
    }

    public bool Contains(uint playerEntityId)
    {
        return _playerEntityIds.Contains(playerEntityId);
    }

    public void Clear()
    {
        _playerEntityIds.Clear();
    }
}
