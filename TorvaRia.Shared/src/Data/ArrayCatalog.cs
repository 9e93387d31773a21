using System.Text.Json;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Catalogo degli assetti magnetici. I numeri vivono in arrays.json;
/// l'ordine del catalogo e' l'indice scritto sul filo, quindi gli assetti
/// si aggiungono in coda, mai in mezzo.
/// </summary>
public static class ArrayCatalog
{
    public const string DefaultId = "standard_array";

    private static readonly HashSet<string> Ids;
    /// <summary>
    /// Holds the same IDs as Ids. The position in this list is the wire index.
    /// </summary>
    private static readonly List<string> Order;
    private static readonly Dictionary<string, Effects> EffectsById;

    static ArrayCatalog()
    {
        Order = [];
        EffectsById = new Dictionary<string, Effects>(StringComparer.Ordinal);
        Ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in SharedDataCatalog.Current.Arrays.GetProperty("arrays").EnumerateArray())
        {
            var id = element.GetProperty("id").GetString() ?? throw new InvalidDataException("Array senza id in arrays.json");
            if (!Ids.Add(id)) throw new InvalidDataException("Array duplicato: " + id);
            Order.Add(id);
            EffectsById[id] = new Effects(
                element.GetProperty("shdRegenPerSec").GetSingle(),
                element.GetProperty("shdDrainPerSec").GetSingle(),
                element.GetProperty("npcDmgMod").GetSingle(),
                element.GetProperty("xpMod").GetSingle());
        }
        if (!Ids.Contains(DefaultId)) throw new InvalidDataException("Assetto predefinito assente: " + DefaultId);
        // At most 255 entries, so valid indices are 0 to 254.
        if (Order.Count > byte.MaxValue) throw new InvalidDataException("Troppi assetti per un byte sul filo");
    }

    public static IReadOnlyCollection<string> All => Ids;

    /// <summary>Elenco nell'ordine canonico: la posizione e' l'indice sul filo.</summary>
    public static IReadOnlyList<string> Ordered => Order;

    public static bool Exists(string arrayId) => arrayId is not null && Ids.Contains(arrayId);

    /// <summary>Indice sul filo. Restituisce false per un id ignoto: il chiamante rifiuta, non inventa un valore.</summary>
    public static bool TryGetIndex(string arrayId, out byte index)
    {
        var at = arrayId is null ? -1 : Order.IndexOf(arrayId);
        // An unknown ID still writes 0, which is the first catalog entry and not necessarily the
        // default. Callers must check the return value.
        index = (byte)Math.Max(at, 0);
        return at >= 0;
    }

    /// <summary>Id dall'indice. Restituisce false per un indice ignoto.</summary>
    public static bool TryGetId(byte index, out string arrayId)
    {
        // An unknown index yields DefaultId together with false.
        arrayId = index < Order.Count ? Order[index] : DefaultId;
        return index < Order.Count;
    }

    /// <summary>
    /// Assetto realmente attivo: senza almeno un Pod armato il riferimento
    /// magnetico ricade sullo standard.
    /// </summary>
    public static string EffectiveId(string arrayId, int mountedPods) =>
        mountedPods > 0 && Exists(arrayId) ? arrayId : DefaultId;

    /// <summary>
    /// Null or unknown IDs fall back to the default's effects. The constructor guarantees the
    /// default exists, so this lookup cannot miss.
    /// </summary>
    public static Effects EffectsOf(string arrayId) => arrayId is not null && EffectsById.TryGetValue(arrayId, out var e) ? e : EffectsById[DefaultId];

    /// <summary>
    /// Effetti di un assetto, letti da arrays.json.
    /// </summary>
    public readonly record struct Effects(
        float ShieldRegenPerSecond,
        float ShieldDrainPerSecond,
        float NpcDamageMod,
        float ExperienceMod);
}
