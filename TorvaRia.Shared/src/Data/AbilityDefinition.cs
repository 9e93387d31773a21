namespace TorvaRia.Shared.Data;

/// <summary>Definizione immutabile di una capacita'.</summary>
public sealed class AbilityDefinition
{
    // Parametri numerici e interruttori logici, separati: TryGetNumber/Number per i valori,
    // Flag per gli interruttori.
    private readonly Dictionary<string, float> _numbers;
    /// <summary>
    /// Lookups use the comparer the caller gave this set, because the set is stored as passed.
    /// </summary>
    private readonly HashSet<string> _flags;
    /// <summary>
    /// HasEffect scans this array linearly using default string equality, and duplicate labels are
    /// kept.
    /// </summary>
    private readonly string[] _effects;

    /// <summary>Identificatore della capacita'.</summary>
    public string Id { get; }

    /// <summary>Categoria funzionale della capacita'.</summary>
    public AbilityKind Kind { get; }

    /// <summary>Raffreddamento standard in secondi.</summary>
    public float CooldownSeconds { get; }

    /// <summary>Durata dell'effetto in secondi.</summary>
    public float DurationSeconds { get; }

    /// <summary>Etichette degli effetti.</summary>
    public IReadOnlyList<string> Effects => _effects;

    /// <summary>
    /// The dictionary, set and array are kept without copying, so the definition stays unchanged
    /// only while the caller leaves them untouched.
    /// </summary>
    internal AbilityDefinition(
        string id, AbilityKind kind, float cooldownSeconds, float durationSeconds,
        Dictionary<string, float> numbers, HashSet<string> flags, string[] effects)
    {
        Id = id; Kind = kind;
        CooldownSeconds = cooldownSeconds; DurationSeconds = durationSeconds;
        _numbers = numbers; _flags = flags; _effects = effects;
    }

    /// <summary>Parametro numerico (false se assente).</summary>
    public bool TryGetNumber(string key, out float value) =>
        _numbers.TryGetValue(key, out value);

    /// <summary>Parametro numerico; <paramref name="fallback"/> se assente.</summary>
    public float Number(string key, float fallback = 0f) =>
        _numbers.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>Interruttore logico nominale.</summary>
    public bool Flag(string key) => _flags.Contains(key);

    /// <summary>True se l'effetto e' presente nella definizione.</summary>
    public bool HasEffect(string effect) => Array.IndexOf(_effects, effect) >= 0;
}
