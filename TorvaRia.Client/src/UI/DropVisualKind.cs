/*
 * Visual kinds for drops: loot and resource crates, void shards, three cache tiers and an
 * encrypted cache.
 */
using Godot;

namespace TorvaRia.Client.UI;

internal enum DropVisualKind
{
    LootCrate,
    FerriteCrate,
    SiliciumCrate,
    CobaltCrate,
    VoidShards,
    CacheLow,
    CacheMedium,
    CacheHigh,
    EncryptedCache,
    PyroniteCrate,
    CryoniteCrate,
}
