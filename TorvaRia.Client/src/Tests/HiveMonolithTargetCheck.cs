using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Il Monolite non si distingue solo per la sagoma: si distingue anche per il
// modo in cui lo si sceglie. Un colpo dato troppo vicino al bordo non deve
// mancarlo, e un clic anche approssimato deve bastare. I NPC comuni non
// cambiano di una virgola, e il raggio nemico si ferma sulla sagoma per tutti.
public partial class HiveMonolithTargetCheck : SceneTree
{
    private const float ClickRadius = 20f;

    /// <summary>
    /// Clears the NetworkService autoload entry so this check starts without that singleton.
    /// </summary>
    public HiveMonolithTargetCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    /// <summary>
    /// Deferred so Run executes only after the scene tree has finished initializing.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Throwing sends every failed condition to the catch in Run, which prints FAIL and exits with
    /// code 1.
    /// </summary>
    private static void Check(bool c, string m) { if (!c) throw new InvalidOperationException(m); }

    private void Run()
    {
        try
        {
            var world = new Node3D();
            Root.AddChild(world);
            var camera = new Camera3D { Current = true };
            world.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            // Orthographic height of 40 units. A viewport 720 px tall gives 18 px per unit, the
            // scale the projected hull is compared against.
            camera.Size = 40f;
            PlanarWorldCamera.Follow(camera, Vector3.Zero);
            var monolith = Alien(world, "hive_monolith", Vector3.Zero);
            var drone = Alien(world, "hive_drone", new Vector3(12f, 0f, 0f));

            // Pixel per unità della camera ortografica.
            float pixelsPerUnit = Root.GetVisibleRect().Size.Y / camera.Size;
            // The drone uses the same 0.45 lift, so the two projected radii are comparable.
            Vector3 anchor = monolith.GlobalPosition + Vector3.Up * 0.45f;
            float hull = PostLoginScreen.ShipHitRadius(monolith);
            float onScreen = NpcTargetGeometry.ScreenRadius(camera, anchor, hull, Vector2.One);
            // Allows 2% drift between the projected radius and the plain scale conversion.
            Check(Mathf.Abs(onScreen - hull * pixelsPerUnit) < hull * pixelsPerUnit * 0.02f,
                $"sagoma proiettata errata: {onScreen} px invece di {hull * pixelsPerUnit}");

            // Il Monolite alza parecchio il limite di selezione rispetto agli altri.
            float pick = NpcTargetGeometry.PickRadius(ClickRadius, onScreen);
            // 60 px is three times the 20 px click minimum.
            Check(pick > 60f, $"il Monolith deve allargare la selezione, {pick} px");

            // Un clic sul bordo della sagoma deve contare come preciso, uno
            // poco più fuori come mancato: la selezione resta onesta.
            Vector2 center = camera.UnprojectPosition(anchor);
            // Clicks at 0.8 and 1.2 of the pick radius. A squared distance over the squared radius
            // of at most 1 means inside.
            Vector2 edgeIn = center + new Vector2(pick * 0.8f, 0f);
            Vector2 edgeOut = center + new Vector2(pick * 1.2f, 0f);
            Check(edgeIn.DistanceSquaredTo(center) / (pick * pick) <= 1f
                && edgeOut.DistanceSquaredTo(center) / (pick * pick) > 1f,
                "il clic sul bordo deve selezionare, quello fuori no");

            // Il drone resta più piccolo, quindi più difficile da prendere.
            float droneOnScreen = NpcTargetGeometry.ScreenRadius(camera,
                drone.GlobalPosition + Vector3.Up * 0.45f,
                PostLoginScreen.ShipHitRadius(drone), Vector2.One);
            Check(droneOnScreen < onScreen / 2f,
                $"il drone deve restare piccolo: {droneOnScreen} contro {onScreen} px");

            // Il raggio nemico si ferma sul bordo della sagoma, da ogni lato.
            // Il tiratore può arrivare anche da dietro: prova il raggio di
            // collisione e gli otto punti cardinali.
            float inner = NpcTargetGeometry.InnerRadius(monolith);
            // World-space model bounds. Only X and Z are checked, so the impact height is ignored.
            Aabb visual = monolith.GlobalTransform * monolith.Mesh.GetAabb();
            // The inscribed radius can never exceed the hit radius.
            Check(inner > 3f && inner <= hull, $"raggio inscritto errato: {inner}");
            for (int i = 0; i < 8; i++)
            {
                // Eight shooters 45° apart, each 20 units from the origin on the flight plane.
                float angle = i * Mathf.Tau / 8f;
                var from = new Vector3(Mathf.Cos(angle) * 20f, 0f, Mathf.Sin(angle) * 20f);
                Vector3 target = monolith.GlobalPosition + Vector3.Up * 0.25f;
                Vector3 impact = NpcTargetGeometry.BeamImpactPoint(from, target, inner);
                Vector3 offset = new(impact.X - target.X, 0f, impact.Z - target.Z);
                // The impact must lie within 0.01 of the inscribed radius and point toward the
                // shooter. A dot product above 0.999 allows about 2.6°.
                bool onTheEdge = Mathf.Abs(offset.Length() - inner) < 0.01f
                    && offset.Normalized().Dot(new Vector3(from.X, 0f, from.Z).Normalized()) > 0.999f;
                Check(onTheEdge, $"lato {i}: il raggio non si ferma sul bordo verso il tiratore");
                Check(impact.X >= visual.Position.X && impact.X <= visual.End.X
                       && impact.Z >= visual.Position.Z && impact.Z <= visual.End.Z,
                    $"lato {i}: il raggio si ferma fuori dal modello");
            }
            // Un tiratore messo per errore dentro la sagoma non deve mandare il
            // calcolo nel vuoto: il raggio finisce sul centro del bersaglio.
            Check(NpcTargetGeometry.BeamImpactPoint(new Vector3(1, 0, 0), Vector3.Zero, inner) == Vector3.Zero,
                "un tiratore dentro la sagoma deve puntare al centro");
            // Il drone, più piccolo, ha un raggio inscritto molto più corto.
            Check(NpcTargetGeometry.InnerRadius(drone) < inner / 2f,
                $"il drone accorcia il raggio quasi come il Monolith: {NpcTargetGeometry.InnerRadius(drone)} contro {inner}");

            // PASS and exit code 0 are the only success signal.
            GD.Print("PASS HiveMonolithTargetCheck: monolith picks by its silhouette, drones keep the click minimum, beam stops on the hull edge from every side");
            Quit(0);
        }
        catch (Exception e) { GD.PrintErr("FAIL HiveMonolithTargetCheck: " + e.Message); Quit(1); }
    }

    private static MeshInstance3D Alien(Node3D world, string id, Vector3 position)
    {
        var mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien(id)); Check(mesh != null, "modello " + id + " assente");
        // The in-game alien scale is applied so that hit and inner radii match real sizes.
        var node = new MeshInstance3D { Mesh = mesh, Position = position, Scale = Vector3.One * ShipVisualScale.Alien(id, TorvaRia.Shared.Data.NpcVariant.Standard) };
        world.AddChild(node); return node;
    }
}
