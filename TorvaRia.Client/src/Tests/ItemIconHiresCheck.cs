/*
 * Checks that each standard item icon PNG has an @2x file beside it, loads at width 256, and is
 * mapped by Larger to a 512x512 texture. Every failed Check throws, so the first failure ends the
 * loop and lands in the single catch in _Initialize.
 */
using System;
using System.IO;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Verifica che ogni icona oggetto abbia la variante @2x e che InterfaceTextureCatalog.Larger la
/// restituisca per l'anteprima grande.
/// Esegui lanciando Godot headless su questo script con --script.
/// </summary>
public partial class ItemIconHiresCheck : SceneTree
{
    public ItemIconHiresCheck()
    {
        // Overwrites the NetworkService autoload entry with an empty Variant at construction,
        // before _Initialize runs.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        try
        {
            string dir = Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "TorvaRia.Shared", "Assets", "UI", "Items"));
            int checkedIcons = 0;
            foreach (string file in Directory.GetFiles(dir, "*.png"))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                if (id.EndsWith("@2x", StringComparison.Ordinal))
                    continue;
                Check(File.Exists(Path.Combine(dir, id + "@2x.png")), $"{id}: manca {id}@2x.png");
                Texture2D standard = InterfaceTextureCatalog.LoadItemIcon(id);
                Texture2D hiresIcon = InterfaceTextureCatalog.Larger(standard);
                Check(standard != null && standard.GetWidth() == 256, $"{id}: icona da 256 assente");
                bool hires = hiresIcon != null && hiresIcon.GetWidth() == 512 && hiresIcon.GetHeight() == 512;
                Check(hires, $"{id}: Larger non dà la @2x a 512 ({hiresIcon?.GetWidth()})");
                checkedIcons++;
            }
            // A wrong or nearly empty folder would otherwise pass with zero failures, so 100 or
            // fewer icons counts as failure.
            Check(checkedIcons > 100, $"solo {checkedIcons} icone trovate in {dir}");
            GD.Print($"PASS item icon hires: {checkedIcons} icone con la @2x a 512 usata da Larger per l'anteprima grande");
            Quit();
        }
        catch (Exception exc)
        {
            GD.PrintErr("FAIL item icon hires: " + exc.Message);
            // Exit code 1 marks the run as failed.
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
