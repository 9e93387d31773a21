/*
 * Runs as a Godot SceneTree script that first checks the drop visual pool and then puts a minimap
 * canvas on screen. In _Initialize each failed Check throws, and the catch turns any exception
 * into a pushed error and exit code 1. If every check passes, the window is resized and
 * MinimapCanvas is added, whose _Draw passes two encrypted cache markers to SectorMinimapView.
 */
using System;
using TorvaRia.Client;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Casse cifrate in minimappa: disegno dell'anello su settore, bussola fuori
/// settore e pool dei corpi riusabili.
/// </summary>
public partial class EncryptedCacheUiCheck : SceneTree
{
    private Control _canvas = null!;
    private int _frames;

    /// <summary>
    /// Replaces the NetworkService autoload setting with an empty Variant when the tree is
    /// constructed, before _Initialize runs.
    /// </summary>
    public EncryptedCacheUiCheck() => ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    public override void _Initialize()
    {
        try
        {
            Node3D parent = new Node3D();
            Root.AddChild(parent);
            DropVisualPool pool = new(parent);
            Check(pool.TryRent(9001, SectorId.S4_1, out MeshInstance3D encrypted,
                out DropVisualKind encryptedKind, encrypted: true)
                && encryptedKind == DropVisualKind.EncryptedCache
                && encrypted.Mesh is null
                && encrypted.GetNode<MeshInstance3D>("Model") is { MaterialOverlay: null } encryptedModel
                && encryptedModel.Mesh == ModelCatalog.LoadMesh(ModelCatalog.Drop("encrypted_cache", "EncryptedCache"))
                && encryptedModel.Mesh != pool.ModelMeshOf(DropVisualKind.CacheHigh),
                "aspetto della cassa cifrata");
            // Same id and sector as the rent above but with encrypted false, so only the flag
            // decides between the EncryptedCache kind and CacheMedium.
            Check(pool.TryRent(9001, SectorId.S4_1, out MeshInstance3D normal,
                out DropVisualKind normalKind, encrypted: false)
                && normalKind == DropVisualKind.CacheMedium
                && normal.Mesh is null
                && normal.GetNode<MeshInstance3D>("Model").MaterialOverlay is null,
                "la cache media di 4-1 resta com'era");
            // Rents encrypted visuals for another sector until TryRent returns false, then
            // compares the tally with the per-sector maximum.
            int encryptedRents = 1;
            while (pool.TryRent(9002, SectorId.S4_2, out _, out _, encrypted: true)) encryptedRents++;
            Check(encryptedRents == WorldCacheCatalog.EncryptedTier.MaximumPerSector,
                $"posti delle casse cifrate nel pool: {encryptedRents}");

            Root.Size = new Vector2I(320, 220);
            _canvas = new MinimapCanvas();
            Root.AddChild(_canvas);
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL encrypted cache ui: {exception}");
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        // Throwing makes the first failed check skip all later ones and land in the catch in
        // _Initialize.
        if (!condition) throw new InvalidOperationException(message);
    }

    private sealed partial class MinimapCanvas : Control
    {
        public static readonly Rect2 Map = new(10f, 10f, 300f, 186f);
        public static readonly EncryptedCacheMarker Inside = new(5, 3000f, -1500f);

        public override void _Draw()
        {
            DrawRect(Map, new Color(0.04f, 0.06f, 0.10f, 1f));
            // The second marker sits far from Inside on the x axis, so one marker can be drawn
            // inside Map and one well outside it.
            SectorMinimapView.DrawEncryptedCaches(this, Map,
            [
                Inside,
                new(6, 900000f, 0f),
            ]);
        }
    }
}
