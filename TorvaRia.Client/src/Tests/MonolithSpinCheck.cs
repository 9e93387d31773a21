/*
 * Checks MonolithSpin without rendering: only the Hive Monolith species spins, and the yaw grows
 * linearly with milliseconds, one full turn every 60 s. All checks run in _Initialize, and the
 * first failure exits with code 1.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using Godot;
namespace TorvaRia.Client.Tests;

/// <summary>Solo l'Hive Monolith gira: un giro ogni 60 s.</summary>
public partial class MonolithSpinCheck : SceneTree
{
    public override void _Initialize()
    {
        try
        {
            Check(NpcCatalog.TryGet("hive_monolith", out NpcSpecies monolith)
                && MonolithSpin.Spins(monolith.NetworkId), "lo Hive Monolith deve girare");
            // A species missing from the catalog counts as not spinning.
            foreach (string id in new[] { "hive_sovereign", "scavenger", "goliath_beetle" })
                Check(!NpcCatalog.TryGet(id, out NpcSpecies species) || !MonolithSpin.Spins(species.NetworkId),
                    $"{id} non deve girare");
            Check(Mathf.IsZeroApprox(MonolithSpin.Yaw(0)), "parte da zero");
            // 15000 ms is a quarter of 60000 ms, so the yaw is Tau/4 radians.
            Check(Mathf.IsEqualApprox(MonolithSpin.Yaw(15_000), Mathf.Tau / 4f), "un quarto di giro in 15 s");
            // At 60000 ms the angle wraps back to about zero.
            Check(Mathf.IsZeroApprox(MonolithSpin.Yaw(60_000)), "un giro in 60 s");
            // Guards against a decreasing angle that the wrap checks alone would not catch.
            Check(MonolithSpin.Yaw(1_000) > MonolithSpin.Yaw(500), "l'angolo cresce col tempo");
            GD.Print("PASS monolith spin: solo lo Hive Monolith, un giro ogni 60 s sull'asse verticale");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL monolith spin: " + exception.Message);
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
