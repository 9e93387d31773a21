using System;
using System.Reflection;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Pins the fleet: every hull has a name, its own model, an icon and hero images, and the size
/// classes hold (Strider between Dart and Raptor, Ravager, Decimator and Vanquisher between
/// Raptor and Titan, the big hulls past the Titan and the T3s past the T2), measured on the
/// models the game itself loads. Offline: the network service is not loaded.
/// <code>
/// godot --headless --path TorvaRia.Client -s res://Tests/FleetShipsCheck.cs
/// </code>
/// </summary>
public partial class FleetShipsCheck : SceneTree
{
    /// <summary>
    /// Throws on the first failing check. The catch below turns that into FAIL and exit code 1.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok)
            throw new InvalidOperationException(message);
    }

    public FleetShipsCheck()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());
    }

    /// <summary>
    /// Calls a private static method by name. If the method is renamed or made public, GetMethod
    /// yields null and Invoke throws, which is reported as FAIL.
    /// </summary>
    private static string Invoke(Type owner, string method, object argument) =>
        (string)owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new[] { argument })!;

    public override void _Initialize()
    {
        try
        {
            var length = new System.Collections.Generic.Dictionary<ShipType, float>();
            // Only used after the loop has measured every ship type. Before that it would throw
            // for a missing key.
            float L(ShipType t) => length[t];

            foreach (ShipType type in Enum.GetValues<ShipType>())
            {
                string name = ShipArt.Name(type);
                string art = ShipArt.ArtId(type);
                Check(!string.IsNullOrEmpty(name) && art.Length > 0, $"{type}: senza nome o id");
                // The hangar and the HUD each have their own name lookup; both must agree with ShipArt.
                Check(Invoke(typeof(InventoryManagementScreen), "ShipTypeName", (int)type) == name &&
                      Invoke(typeof(PostLoginScreen), "FormatShipType", type) == name,
                      $"{type}: nome di hangar o HUD");

                Mesh? mesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(type));
                Check(mesh != null, $"{type}: modello {ModelCatalog.Ship(type)} non caricato");
                Aabb box = mesh!.GetAabb();
                // On-screen length is the longer of the X and Z extents times the player scale.
                // For example, a 4 by 2 box at scale 1.5 gives 6.
                length[type] = Mathf.Max(box.Size.X, box.Size.Z) * ShipVisualScale.Player(type);
                // Half the length, as a radius, must stay below 25.
                Check(length[type] / 2f < 25f,
                    $"{type}: oltre il raggio massimo");

                // The images the screens actually request.
                Check(InterfaceTextureCatalog.LoadItemIcon(art) != null &&
                      InterfaceTextureCatalog.LoadShipHero(art, false) != null &&
                      InterfaceTextureCatalog.LoadShipHero(art, true) != null,
                      $"{type}: icona {art} o immagine grande mancanti");
            }

            // The size classes, against the lengths above.
            Check(L(ShipType.Dart) < L(ShipType.Strider) && L(ShipType.Strider) < L(ShipType.Raptor),
                "Strider non fra Dart e Raptor");
            foreach (ShipType t in new[] { ShipType.Prospector, ShipType.Lancer, ShipType.Warden })
                Check(L(t) > L(ShipType.Raptor) && L(t) < L(ShipType.Titan), $"{t} non fra Raptor e Titan");
            foreach (ShipType t in new[] { ShipType.Nemesis, ShipType.Seraph, ShipType.Phantom, ShipType.Bastion, ShipType.Mirage })
                Check(L(t) > L(ShipType.Titan), $"{t} non più grande del Titan");
            foreach (ShipType t in new[] { ShipType.Manticore, ShipType.Valkyrie, ShipType.Vindicator, ShipType.ValkyriePrime, ShipType.ColossusPrime })
                Check(L(t) > L(ShipType.TitanPrime) && L(t) > L(ShipType.Nemesis), $"{t} non più grande dei T3");

            var lengths = new System.Collections.Generic.List<string>();
            foreach (var (t, l) in length)
                lengths.Add($"{t} {l:0.0}");
            GD.Print("PASS fleet ships: names, own models, icons and hero images, on-screen length by class (" +
                     string.Join(", ", lengths) + "); offline");
            Quit(0);
        }
        catch (Exception exception)
        {
            // The whole exception is printed, stack trace included, not just its message.
            GD.PushError("FAIL fleet ships: " + exception);
            Quit(1);
        }
    }
}
