/*
 * Reads sale prices for three ore types from the embedded shop.json at type initialization, and
 * then answers single-ore price lookups and computes whole-sale totals.
 */
using System;
using System.IO;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public static class OreSaleCatalog
{
    public static readonly ResourceType[] Ores = [ResourceType.Ferrite, ResourceType.Silicium, ResourceType.Cobalt];
    /// <summary>
    /// Parallel to Ores: Prices[i] is the price of Ores[i].
    /// </summary>
    private static readonly long[] Prices = new long[Ores.Length];

    static OreSaleCatalog()
    {
        using var stream = typeof(OreSaleCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.shop.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/shop.json");
        using var document = JsonDocument.Parse(stream);
        var prices = document.RootElement.GetProperty("oreSale");
        for (int i = 0; i < Ores.Length; i++)
        {
            // The JSON key is the lowercased enum name, so ResourceType.Ferrite reads "ferrite".
            long price = prices.GetProperty(Ores[i].ToString().ToLowerInvariant()).GetInt64();
            if (price is <= 0 or > 1_000_000) throw new InvalidDataException($"Ore sale price out of range: {Ores[i]}");
            Prices[i] = price;
        }
    }

    public static bool TryGetPrice(ResourceType ore, out long price)
    {
        int index = Array.IndexOf(Ores, ore);
        // Ores that cannot be sold get price 0 and return false.
        price = index < 0 ? 0 : Prices[index];
        return index >= 0;
    }

    /// <summary>
    /// Int times long widens to long. Example: counts 2, 0, 3 give 2×Prices[0] + 3×Prices[2];
    /// overflow throws OverflowException.
    /// </summary>
    public static long Total(int ferrite, int silicium, int cobalt) => checked(ferrite * Prices[0] + silicium * Prices[1] + cobalt * Prices[2]);
}
