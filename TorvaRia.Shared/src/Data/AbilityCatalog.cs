/*
 * Builds, at type initialization, one lookup of ability definitions from the shared ship and
 * equipment data, and answers queries against it. The static constructor reads every ship's
 * abilities and then every tactical module. It parses each through ReadAbility or ReadModule,
 * which validate their numbers with Finite, Seconds and Milliseconds. Any malformed entry or
 * duplicate id throws InvalidDataException, so the type fails to initialize instead of holding
 * partial data. Ship abilities and modules share a single id space in Definitions, while
 * ShipAbilities records which ids each ship owns, in file order.
 */
using System.Text.Json;

namespace TorvaRia.Shared.Data;

public static class AbilityCatalog
{
    private static readonly Dictionary<string, AbilityDefinition> Definitions;
    private static readonly Dictionary<string, string[]> ShipAbilities;

    public static IReadOnlyCollection<string> Ids => Definitions.Keys;

    static AbilityCatalog()
    {
        var source = SharedDataCatalog.Current;
        Definitions = new Dictionary<string, AbilityDefinition>(StringComparer.Ordinal);
        ShipAbilities = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var ship in source.Ships.EnumerateArray())
        {
            var shipId = ship.GetProperty("id").GetString() ?? throw new InvalidDataException("Ship without id in ships.json");
            var owned = new List<string>();
            if (ship.TryGetProperty("abilities", out var abilities))
            {
                foreach (var ability in abilities.EnumerateArray())
                {
                    var definition = ReadAbility(ability);
                    // Ability ids must be unique across all ships, not just within one ship, so a
                    // second ship listing the same id stops loading.
                    if (!Definitions.TryAdd(definition.Id, definition))
                        throw new InvalidDataException($"Duplicate ability ID: {definition.Id}");
                    owned.Add(definition.Id);
                }
            }
            // A ship with no "abilities" property still gets an entry, holding an empty array.
            if (!ShipAbilities.TryAdd(shipId, owned.ToArray()))
                throw new InvalidDataException($"Duplicate ship ID: {shipId}");
        }
        // Modules are read after every ship ability, so a module id that matches a ship ability is
        // reported as a duplicate tactical module.
        var modules = source.Equipment.GetProperty("tacticalModules");
        foreach (var module in modules.EnumerateArray())
        {
            var definition = ReadModule(module);
            if (!Definitions.TryAdd(definition.Id, definition))
                throw new InvalidDataException($"Duplicate tactical module ID: {definition.Id}");
        }
    }

    public static bool TryGet(string abilityId, out AbilityDefinition definition)
    {
        // A null or empty id reports not found instead of reaching the dictionary, which would
        // throw on null.
        if (string.IsNullOrEmpty(abilityId))
        {
            definition = null!;
            return false;
        }
        return Definitions.TryGetValue(abilityId, out definition!);
    }

    /// <summary>
    /// An unknown or null ship id gives an empty list, not an error.
    /// </summary>
    public static IReadOnlyList<string> ForShip(string shipId) => Owned(shipId);

    public static bool ShipHasAbility(string shipId, string abilityId) => abilityId is not null && Array.IndexOf(Owned(shipId), abilityId) >= 0;

    private static string[] Owned(string shipId) => shipId is not null && ShipAbilities.TryGetValue(shipId, out var owned) ? owned : [];

    /// <summary>
    /// Only modules carry effects: ReadAbility always passes an empty effect list and ReadModule
    /// rejects an empty one, so a non-empty Effects separates the two sources.
    /// </summary>
    public static bool IsTacticalModule(string abilityId) => TryGet(abilityId, out var definition) && definition.Effects.Count > 0;

    private static AbilityDefinition ReadAbility(JsonElement ability)
    {
        var id = ability.GetProperty("id").GetString() ?? throw new InvalidDataException("Ability without id in ships.json");
        // The match is case-sensitive, and any other type string throws.
        var kind = ability.GetProperty("type").GetString() switch
        {
            "PASSIVE" => AbilityKind.Passive,
            "ACTIVE" => AbilityKind.Active,
            "TOGGLE" => AbilityKind.Toggle,
            _ => throw new InvalidDataException("Unknown ability type: " + id)
        };
        var numbers = new Dictionary<string, float>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        if (ability.TryGetProperty("params", out var parameters)) ReadParameters(id, parameters, numbers, flags);
        // cooldownSec and durationSec are both required, must be finite and non-negative, and are
        // kept in seconds.
        return new AbilityDefinition(id, kind, Seconds(id, ability.GetProperty("cooldownSec")), Seconds(id, ability.GetProperty("durationSec")), numbers, flags, []);
    }

    private static AbilityDefinition ReadModule(JsonElement module)
    {
        var id = module.GetProperty("id").GetString() ?? throw new InvalidDataException("Tactical module without id");
        var numbers = new Dictionary<string, float>(StringComparer.Ordinal);
        // radius is the only number a module can carry, and when it is absent there is no "radius"
        // key.
        if (module.TryGetProperty("radius", out var radius)) numbers["radius"] = Finite(id, radius);
        var effects = new List<string>();
        foreach (var effect in module.GetProperty("effects").EnumerateArray()) effects.Add(effect.GetString() ?? throw new InvalidDataException("Empty effect on " + id));
        if (effects.Count == 0) throw new InvalidDataException("Tactical module without effects: " + id);
        // Modules are always Active and have no flags. cooldownMs is required, while durationMs is
        // optional and defaults to 0. Both are converted to seconds, so 1500 becomes 1.5.
        return new AbilityDefinition(id, AbilityKind.Active, Milliseconds(id, module.GetProperty("cooldownMs")), module.TryGetProperty("durationMs", out var duration) ? Milliseconds(id, duration) : 0f, numbers, new HashSet<string>(StringComparer.Ordinal), effects.ToArray());
    }

    private static void ReadParameters(string id, JsonElement parameters, Dictionary<string, float> numbers, HashSet<string> flags)
    {
        foreach (var property in parameters.EnumerateObject())
        {
            // A number is stored as a named value and true becomes a flag. False and arrays are
            // skipped, while strings, objects and null throw. A repeated numeric name keeps the
            // last value.
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Number:
                    numbers[property.Name] = Finite(id, property.Value);
                    break;
                case JsonValueKind.True:
                    flags.Add(property.Name);
                    break;
                case JsonValueKind.False:
                case JsonValueKind.Array:
                    break;
                default:
                    throw new InvalidDataException("Unsupported parameter " + property.Name + " on " + id);
            }
        }
    }

    private static float Finite(string id, JsonElement value)
    {
        var number = value.GetSingle();
        // Rejects NaN and infinities so later arithmetic never sees them.
        if (!float.IsFinite(number)) throw new InvalidDataException("Nonfinite value on " + id);
        return number;
    }

    private static float Seconds(string id, JsonElement value)
    {
        var number = Finite(id, value);
        // Zero passes, and only values below zero are rejected.
        if (number < 0) throw new InvalidDataException("Negative duration on " + id);
        return number;
    }

    /// <summary>
    /// The sign check runs on the raw millisecond value before dividing by 1000.
    /// </summary>
    private static float Milliseconds(string id, JsonElement value) => Seconds(id, value) / 1000f;
}
