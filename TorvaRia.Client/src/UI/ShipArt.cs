/*
 * Builds, once per process, a table from ship type to design id and display name out of the shared
 * catalog's ship list, and answers lookups from it.
 */
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

// Risolve l'identificatore numerico di astronave nel suo identificatore di design (il campo
// `id` del JSON) e nel nome mostrato all'utente.
internal static class ShipArt
{
    static Dictionary<ShipType, (string ArtId, string Name)> Build()
    {
        var result = new Dictionary<ShipType, (string, string)>();
        foreach (var ship in SharedDataCatalog.Current.Ships.EnumerateArray())
        {
            if (ship.TryGetProperty("legacyShipType", out var legacy))
            {
                // Only entries with legacyShipType are mapped; the number is narrowed to a byte,
                // and a later entry with the same value replaces an earlier one. Missing strings
                // become "".
                result[(ShipType)(byte)legacy.GetInt32()] = (
                    ship.GetProperty("id").GetString() ?? "",
                    ship.GetProperty("name").GetString() ?? ""
                );
            }
        }

        return result;
    }

    static readonly Dictionary<ShipType, (string ArtId, string Name)> Rows = Build();

    /// <summary>
    /// An unknown type gives "" for the design id but null for the name.
    /// </summary>
    public static string ArtId(ShipType type) => Rows.TryGetValue(type, out var row) ? row.ArtId : "";
    public static string Name(ShipType type) => Rows.TryGetValue(type, out var row) ? row.Name : null;
}
