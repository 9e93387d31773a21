/*
 * Builds the shop's offer list once, when the type is first used, from the embedded shop.json.
 * Each row is checked against the other shared catalogs, and any bad row throws
 * InvalidDataException, so the type fails to initialize rather than loading a partial shop. The
 * loaded offers go into All (kept in file order) and ById (keyed by offer id), and every lookup
 * and refund method reads from these. Pod limits and the permanent-pod set come from wingPodConfig
 * in SharedDataCatalog. Aetherium prices are stored multiplied by AetheriumCents, so all prices
 * share one integer scale.
 */
using System.Text.Json;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Shared catalog of shop offers, loaded from the embedded shop.json.
/// </summary>
public static class ShopCatalog
{
    /// <summary>
    /// Static field initializers run in textual order before the static constructor body, so this
    /// set and MaximumPerPermanentPod are ready before any offer is loaded.
    /// </summary>
    private static readonly HashSet<int> PermanentPodIds = ReadPermanentPodIds();
    private static HashSet<int> ReadPermanentPodIds()
    {
        var ids = new HashSet<int>();
        foreach (var row in SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig")
                 .GetProperty("specialPods").EnumerateArray())
        {
            // A null entry becomes an empty string and goes through the same lookup below instead
            // of failing on a null.
            string dataId = row.GetString() ?? string.Empty;
            int id;
            // A special pod must both resolve to an equipment definition and belong to the WingPod
            // group; an id of any other group is rejected too.
            if (!ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out id) ||
                ItemCraftCatalog.GroupOf(id) != ItemCraftCatalog.EquipmentGroup.WingPod)
                throw new InvalidDataException("Special pod outside the catalog: " + dataId);
            ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Serves two purposes: the factor applied to Aetherium prices in ReadPrices, and the percent
    /// denominator in PodRefund and ItemSaleRefund.
    /// </summary>
    public const long AetheriumCents = 100;

    /// <summary>Credits for dismissing a pod: floor(paid ⋅ 50 / 100) Solaris, 0 when no price was paid.</summary>
    public static long PodRefund(long paid)
    {
        // Integer division floors the result, e.g. paid 1234 gives 1234 * 50 / 100 = 617, and paid
        // 1 gives 0.
        return paid <= 0 ? 0 : paid * PodRefundPercent / AetheriumCents;
    }

    /// <summary>The dismissal refund for a pod's first list price, so Auction Hall applies the same refund as the shop; 0 when the pod has no offer or price.</summary>
    public static long AuctionPodRefund(int definitionId)
    {
        ShopOffer offer;
        // Uses the first rung of the pod's price ladder. After loading, every pod offer has
        // exactly maxStandardPods prices, so the Count check only matters when that cap is 0.
        return TryGetPodOffer(definitionId, out offer) && offer.Prices.Count > 0 ? PodRefund(offer.Prices[0]) : 0;
    }

    /// <summary>Percentage of the list price refunded when an item is sold, read from shop.json.</summary>
    public static int ItemSaleRefundPercent { get; }

    /// <summary>The refund for selling a laser, engine, shield or CPU sold for a single Solaris price.</summary>
    public static bool TryItemSaleRefund(int definitionId, out long solaris)
    {
        solaris = 0;
        if (definitionId <= 0) return false;
        // Linear scan; the first offer with this definition id decides the answer, even if its
        // category is not sellable.
        foreach (var offer in All)
            if (offer.DefinitionId == definitionId)
            {
                // Only these four categories can be sold back; a pod, missile, ship or other match
                // returns false right away.
                if (offer.Category != ShopCategory.Laser && offer.Category != ShopCategory.Engine &&
                    offer.Category != ShopCategory.Shield && offer.Category != ShopCategory.Cpu)
                    return false;
                // Offers priced in Aetherium or on a ladder have no single Solaris price to refund
                // from.
                if (offer.Currency != ShopCurrency.Solaris || offer.HasLadder) return false;
                solaris = ItemSaleRefund(offer.Prices[0]);
                // A price small enough for the refund to floor to 0 counts as not sellable.
                return solaris > 0;
            }
        return false;
    }

    public static bool IsItemSellable(int definitionId)
    {
        return TryItemSaleRefund(definitionId, out _);
    }

    /// <summary>Floored sale refund of a list price; returns 0 for non-positive prices.</summary>
    public static long ItemSaleRefund(long listPrice)
    {
        // Splitting the price as 100q + r gives the same result as floor(listPrice * percent /
        // 100) without multiplying the whole price by the percent, e.g. 1250 at 40 percent: 12 *
        // 40 + 50 * 40 / 100 = 480 + 20 = 500.
        return listPrice <= 0 ? 0 : listPrice / AetheriumCents * ItemSaleRefundPercent +
                                    (listPrice % AetheriumCents) * ItemSaleRefundPercent / AetheriumCents;
    }

    public static bool IsPermanentPod(int definitionId)
    {
        return PermanentPodIds.Contains(definitionId);
    }

    /// <summary>Copies of each permanent pod a player may own: permanent pods are not worn, but still prevent buying the cap again.</summary>
    public static int MaximumPerPermanentPod { get; } = ReadMaximumPerPermanentPod();
    /// <summary>
    /// Reads wingPodConfig.maxPerSpecialPod during type initialization and checks it against
    /// maxTotalPods from the same section.
    /// </summary>
    private static int ReadMaximumPerPermanentPod()
    {
        JsonElement config = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig");
        int result = config.GetProperty("maxPerSpecialPod").GetInt32();
        if (result < 1 || result > config.GetProperty("maxTotalPods").GetInt32())
            throw new InvalidDataException("wingPodConfig.maxPerSpecialPod fuori da 1..maxTotalPods: " + result);
        return result;
    }

    /// <summary>A permanent pod can be bought only until the owned copies reach the cap.</summary>
    public static bool CanOwnAnotherPermanentPod(int definitionId, int owned)
    {
        // Pods that are not permanent, and all other definition ids, are never limited here; a
        // permanent pod is refused once owned reaches the cap, e.g. cap 2 with owned 2 gives
        // false.
        return !IsPermanentPod(definitionId) || owned < MaximumPerPermanentPod;
    }

    /// <summary>
    /// Linear scan over All that returns the first WingPod offer for the definition id. The items
    /// set in the constructor allows each nonzero item id in only one offer.
    /// </summary>
    public static bool TryGetPodOffer(int definitionId, out ShopOffer offer)
    {
        foreach (var value in All)
            if (value.Category == ShopCategory.WingPod && value.DefinitionId == definitionId)
            {
                offer = value;
                return true;
            }
        // The null is only a placeholder; callers must check the return value before reading
        // offer.
        offer = null!;
        return false;
    }
    public const int PodRefundPercent = 50;

    /// <summary>Cap on owned-once offers (arrays and modules) that ShopState can hold.</summary>
    public const int MaximumArrayOffers = 32;

    /// <summary>
    /// Filled only by the static constructor. All keeps file order for Offers and the scans, and
    /// ById gives constant-time TryGet.
    /// </summary>
    private static readonly List<ShopOffer> All = new();
    private static readonly Dictionary<ushort, ShopOffer> ById = new();

    public static IReadOnlyList<ShopOffer> Offers => All;

    static ShopCatalog()
    {
        // Reads the JSON from a resource embedded in this assembly, not from disk, so the shop
        // data ships with the build.
        using var stream = typeof(ShopCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.shop.json")
                           ?? throw new InvalidDataException("Missing embedded shared-data/shop.json");
        using var document = JsonDocument.Parse(stream);
        // Read before any offer, so ItemSaleRefund can be used as soon as the type is ready.
        ItemSaleRefundPercent = ReadItemSaleRefundPercent(document.RootElement);
        // These sets exist only while loading and catch arrays, modules, item ids and ships
        // offered more than once.
        var ownedArrays = new HashSet<string>(StringComparer.Ordinal);
        var ownedModules = new HashSet<string>(StringComparer.Ordinal);
        var items = new HashSet<int>();
        var ships = new HashSet<ShipType>();
        foreach (var row in document.RootElement.GetProperty("offers").EnumerateArray())
        {
            int number = row.GetProperty("id").GetInt32();
            // Offer ids are stored as ushort keys, so only 1..65535 is accepted; zero and negative
            // ids are rejected.
            if (number < 1 || number > ushort.MaxValue)
                throw new InvalidDataException("Invalid shop offer id: " + number);
            var id = (ushort)number;
            string name = row.GetProperty("name").GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidDataException("Shop offer " + id + " without name");
            ShopCategory category = row.GetProperty("category").GetString() switch
            {
                "LASER" => ShopCategory.Laser,
                "ENGINE" => ShopCategory.Engine,
                "SHIELD" => ShopCategory.Shield,
                "SHIP" => ShopCategory.Ship,
                "MISSILE" => ShopCategory.Missile,
                "WING_POD" => ShopCategory.WingPod,
                "ARRAY" => ShopCategory.Array,
                "CPU" => ShopCategory.Cpu,
                "MODULE" => ShopCategory.TacticalModule,
                "MATERIAL" => ShopCategory.Material,
                null => throw new InvalidDataException("Shop offer " + id + " without category"),
                var unknown => throw new InvalidDataException("Unknown shop category: " + unknown)
            };
            (ShopCurrency currency, List<long> prices) = ReadPrices(row, id);
            // These defaults hold for categories that do not set them: item 0 means no item (and
            // skips the duplicate check below), and maximum 1 is the quantity for everything
            // except missiles and materials.
            int item = 0;
            ShipType ship = 0;
            string arrayId = string.Empty;
            string moduleId = string.Empty;
            int maximum = 1;
            switch (category)
            {
                case ShopCategory.Laser:
                case ShopCategory.Engine:
                case ShopCategory.Shield:
                case ShopCategory.WingPod:
                case ShopCategory.Cpu:
                    // The item's equipment group must map back to the offer's own category, e.g. a
                    // generator of type SPEED is only valid in an ENGINE offer.
                    string dataId = row.GetProperty("item").GetString() ?? string.Empty;
                    if (!ItemCraftCatalog.TryGetEquipmentDefinitionId(dataId, out item) ||
                        GroupOf(dataId, item) != category)
                        throw new InvalidDataException("Shop offer " + id + " sells " + dataId + " outside its category");
                    break;
                case ShopCategory.Ship:
                    ship = ShipOf(row.GetProperty("ship").GetString());
                    if (!ships.Add(ship)) throw new InvalidDataException("Ship " + ship + " sold twice");
                    break;
                case ShopCategory.Missile:
                    item = row.GetProperty("definitionId").GetInt32();
                    if (!MissileCatalog.TryGetByItem(item, out _))
                        throw new InvalidDataException("Shop offer " + id + " is not a missile");
                    // Missiles are stackable, so each offer must say how many can be bought, at
                    // least 1.
                    maximum = row.GetProperty("maxQuantity").GetInt32();
                    if (maximum < 1) throw new InvalidDataException("Shop offer " + id + " without quantity");
                    break;
                case ShopCategory.Material:
                    item = row.GetProperty("definitionId").GetInt32();
                    // The only material the shop may sell is the cipher key, and its quantity must
                    // stay within the daily contract key cap.
                    if (item != ItemCraftCatalog.CipherKeyId)
                        throw new InvalidDataException("Shop offer " + id + " sells material " + item);
                    maximum = row.GetProperty("maxQuantity").GetInt32();
                    if (maximum < 1 || maximum > DailyContractCatalog.MaximumCipherKeys)
                        throw new InvalidDataException("Shop offer " + id + ": quantity outside the key cap");
                    break;
                case ShopCategory.Array:
                    arrayId = row.GetProperty("array").GetString() ?? string.Empty;
                    // The standard array can never be offered, and each array may appear in only
                    // one offer, which keeps TryGetArrayOffer unambiguous.
                    if (!ArrayCatalog.Exists(arrayId) || arrayId == "standard_array" ||
                        !ownedArrays.Add(arrayId))
                        throw new InvalidDataException("Shop offer " + id + " sells array " + arrayId);
                    break;
                case ShopCategory.TacticalModule:
                    moduleId = row.GetProperty("module").GetString() ?? string.Empty;
                    // Each tactical module may have only one offer, so TryGetModuleOffer finds at
                    // most one match.
                    if (!AbilityCatalog.IsTacticalModule(moduleId) || !ownedModules.Add(moduleId))
                        throw new InvalidDataException("Shop offer " + id + " sells module " + moduleId);
                    break;
            }
            // Checked across all categories, so one item id cannot be offered twice, not even in
            // different categories.
            if (item != 0 && !items.Add(item)) throw new InvalidDataException("Item " + item + " sold twice");
            if (prices.Count > 1 && category != ShopCategory.WingPod)
                throw new InvalidDataException("Shop offer " + id + ": only pods have a ladder");
            int minimumLevel = 1;
            JsonElement minimum;
            // minLevel is optional and defaults to 1; when present it must be an integer within
            // 1..MaxPilotLevel.
            if (row.TryGetProperty("minLevel", out minimum) &&
                (minimum.ValueKind != JsonValueKind.Number || !minimum.TryGetInt32(out minimumLevel) ||
                 minimumLevel < 1 || minimumLevel > SharedDataCatalog.Current.MaxPilotLevel))
                throw new InvalidDataException("Shop offer " + id + ": minLevel outside 1..MAX_PILOT_LEVEL");
            var offer = new ShopOffer(id, category, name, currency, prices, item, ship, arrayId, maximum, moduleId)
                        {MinimumLevel = minimumLevel};
            if (!ById.TryAdd(id, offer)) throw new InvalidDataException("Duplicate shop offer id: " + id);
            All.Add(offer);
        }
        // ShopState can track only MaximumArrayOffers owned-once offers, so arrays and modules are
        // counted together against that limit.
        if (ownedArrays.Count + ownedModules.Count > MaximumArrayOffers)
            throw new InvalidDataException("Too many owned-once offers for ShopState");
        // Checked after the loop because it covers all pod offers. A pod with a single price
        // passes only when maxStandardPods is 1, since any ladder must have at least two prices.
        int cap = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig")
                  .GetProperty("maxStandardPods").GetInt32();
        foreach (ShopOffer offer in All)
            if (offer.Category == ShopCategory.WingPod && offer.Prices.Count != cap)
                throw new InvalidDataException("Pod ladder must price every standard pod");
    }

    /// <summary>
    /// Constant-time lookup through ById; a missing id returns false with offer set to its default.
    /// </summary>
    public static bool TryGet(ushort offerId, out ShopOffer offer)
    {
        return ById.TryGetValue(offerId, out offer);
    }

    public static bool TryGetModuleOffer(string moduleId, out ShopOffer offer)
    {
        foreach (ShopOffer value in All)
            if (value.Category == ShopCategory.TacticalModule && value.ModuleId == moduleId)
            {
                offer = value;
                return true;
            }
        offer = null!;
        return false;
    }

    public static bool TryGetArrayOffer(string arrayId, out ShopOffer offer)
    {
        foreach (ShopOffer value in All)
            if (value.Category == ShopCategory.Array && value.ArrayId == arrayId)
            {
                offer = value;
                return true;
            }
        offer = null!;
        return false;
    }

    /// <summary>An existing array that has no shop offer is free.</summary>
    public static bool IsFreeArray(string arrayId)
    {
        // Counts as free any existing array with no offer, including standard_array, which the
        // constructor never lets have one.
        return ArrayCatalog.Exists(arrayId) && !TryGetArrayOffer(arrayId, out _);
    }

    /// <summary>
    /// Exactly one of the four price keys must be present. Aetherium values are scaled by 100, e.g.
    /// "aetherium": 5 is stored as 500; a checked multiplication that overflows throws
    /// OverflowException.
    /// </summary>
    private static (ShopCurrency, List<long>) ReadPrices(JsonElement row, ushort id)
    {
        bool solaris = row.TryGetProperty("solaris", out JsonElement solarisValue);
        bool aetherium = row.TryGetProperty("aetherium", out JsonElement aetheriumValue);
        bool ladderAe = row.TryGetProperty("aetheriumLadder", out JsonElement ladderAeValue);
        bool ladderSol = row.TryGetProperty("solarisLadder", out JsonElement ladderSolValue);
        if ((solaris ? 1 : 0) + (aetherium ? 1 : 0) + (ladderAe ? 1 : 0) + (ladderSol ? 1 : 0) != 1)
            throw new InvalidDataException("Shop offer " + id + " needs exactly one price");
        if (solaris) return (ShopCurrency.Solaris, new List<long> {Positive(solarisValue, id)});
        if (aetherium) return (ShopCurrency.Aetherium, new List<long> {checked(Positive(aetheriumValue, id) * AetheriumCents)});
        var values = new List<long>();
        foreach (JsonElement price in (ladderSol ? ladderSolValue : ladderAeValue).EnumerateArray())
            values.Add(ladderSol ? Positive(price, id) : checked(Positive(price, id) * AetheriumCents));
        // A ladder must have at least two positive rungs; a single price has to use the plain
        // solaris or aetherium key.
        if (values.Count < 2) throw new InvalidDataException("Shop offer " + id + ": ladder too short");
        return (ladderSol ? ShopCurrency.Solaris : ShopCurrency.Aetherium, values);
    }

    private static int ReadItemSaleRefundPercent(JsonElement root)
    {
        int value;
        JsonElement section, percent;
        // The itemSale section is required; a missing key, a non-integer, or a value outside
        // 1..100 stops the load.
        if (!root.TryGetProperty("itemSale", out section) || section.ValueKind != JsonValueKind.Object ||
            !section.TryGetProperty("refundPercent", out percent) ||
            percent.ValueKind != JsonValueKind.Number || !percent.TryGetInt32(out value) || value < 1 || value > 100)
            throw new InvalidDataException("shop.json: itemSale.refundPercent must be an integer in 1..100");
        return value;
    }

    private static long Positive(JsonElement value, ushort id)
    {
        // GetInt64 throws for values that are not integers or do not fit in a long, before the
        // positivity check runs.
        long result = value.GetInt64();
        if (result <= 0) throw new InvalidDataException("Shop offer " + id + ": price must be positive");
        return result;
    }

    /// <summary>
    /// Maps an equipment group to the shop category it may be sold under. Weapons count as Laser,
    /// and generators are split by the type field of their equipment row. Any other case returns
    /// the enum's zero value.
    /// </summary>
    private static ShopCategory GroupOf(string dataId, int definitionId)
    {
        switch (ItemCraftCatalog.GroupOf(definitionId))
        {
            case ItemCraftCatalog.EquipmentGroup.Weapon: return ShopCategory.Laser;
            case ItemCraftCatalog.EquipmentGroup.WingPod: return ShopCategory.WingPod;
            case ItemCraftCatalog.EquipmentGroup.Cpu: return ShopCategory.Cpu;
            case ItemCraftCatalog.EquipmentGroup.Generator:
                // Generators are matched by their data id, since the group alone does not tell
                // engines from shields.
                foreach (JsonElement row in SharedDataCatalog.Current.Equipment.GetProperty("generators").EnumerateArray())
                    if (row.GetProperty("id").GetString() == dataId)
                        switch (row.GetProperty("type").GetString())
                        {
                            case "SPEED": return ShopCategory.Engine;
                            case "SHIELD": return ShopCategory.Shield;
                            default: return 0;
                        }
                break;
        }
        return 0;
    }

    /// <summary>
    /// Resolves a ship data id through its row's legacyShipType. A ship with no such field, or with
    /// a value that is not a defined ShipType, ends in the exception below.
    /// </summary>
    private static ShipType ShipOf(string? shipId)
    {
        foreach (JsonElement row in SharedDataCatalog.Current.Ships.EnumerateArray()) {
            JsonElement value;
            if (row.GetProperty("id").GetString() == shipId &&
                row.TryGetProperty("legacyShipType", out value) &&
                Enum.IsDefined((ShipType)(byte)value.GetInt32()))
                return (ShipType)(byte)value.GetInt32();
        }
        throw new InvalidDataException("Shop sells unknown ship: " + shipId);
    }
}
