using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;

/// <summary>
/// Il monolito biologico imbarda sul proprio asse in coro nella scena degli alieni: una rotazione lenta, piena il minuto — il lento sovrano dell'anello.
/// </summary>
internal static class MonolithSpin
{
    public const float PeriodSeconds = 60f;

    public static bool Spins(ushort speciesNetworkId)
    {
        return NpcCatalog.TryGetByNetworkId(speciesNetworkId, out NpcSpecies species) && species.Ai == NpcAiPattern.SpawnerHive;
    }

    public static float Yaw(ulong milliseconds)
    {
        // The period matches PeriodSeconds in milliseconds. For example, 15000 ms gives a quarter
        // turn, π/2. Taking the modulo before the float conversion keeps precision for large clock
        // values.
        const ulong period = 60ul * 1000ul;
        return milliseconds % period / (float)period * Godot.Mathf.Tau;
    }
}
