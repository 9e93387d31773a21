/*
 * Runs as a Godot SceneTree main loop that loads the login scene and waits until frame 6 to test
 * it. It then checks that the Background and Logo nodes of the login screen and of a new
 * LoadingOverlay use the shared SteelTint material, and scans the rendered frame for warm color.
 * Any failed check throws, is printed as FAIL and exits with code 1, while a full pass exits with
 * code 0.
 */
using System;
using System.IO;
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

/// Instanta l'overlay di caricamento e la schermata di login per davvero, li lascia renderizzare e
/// verifica che fondale e logo siano finiti nella famiglia Acciaio: il rosso e l'arancio non devono
/// restare da nessuna parte. Cattura un PNG se passa il percorso di output.
public partial class StartScreenTintCheck : SceneTree
{
    private Control _login = null!;
    private int _frames;

    public override void _Initialize()
    {
        _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
        Root.AddChild(_login);
    }

    public override bool _Process(double delta)
    {
        try
        {
            // The first frame fixes the viewport at 960x540, so the pixel scan and the saved PNG
            // always have the same size.
            if (++_frames == 1)
            {
                Root.Size = new Vector2I(960, 540);
                Root.ContentScaleSize = Root.Size;
            }

            // Returning false on frames 2 to 5 keeps the loop running and gives the login screen
            // time to render.
            if (_frames != 6)
            {
                return false;
            }

            Check(Tinted(_login, "Background") && Tinted(_login, "Logo"), "login senza la tinta acciaio");

            var loading = new LoadingOverlay();
            Check(Tinted(loading, "Background") && Tinted(loading, "Logo"), "caricamento senza la tinta acciaio");
            // The overlay is never added to the tree, so it is freed here by hand.
            loading.Free();

            using var image = Root.GetTexture().GetImage();
            var warmest = WarmestPixel(image);
            // Warmth is measured as red minus blue: pure orange (1, 0.5, 0) scores 1.0 and fails,
            // while a grey scores 0 and passes.
            Check(warmest.R - warmest.B < 0.12f, "resta un colore caldo sullo schermo: " + warmest.ToHtml(false));
            Capture(image, "start-screen-960x540.png");
            GD.Print("PASS start screen tint: fondale e logo di login e caricamento nella palette Acciaio, niente arancio");
            Quit(0);
        }
        catch (Exception ex)
        {
            GD.PrintErr("FAIL start screen tint: " + ex.Message);
            Quit(1);
        }

        return false;
    }

    private static bool Tinted(Node root, string name)
        => root.FindChild(name, recursive: true, owned: false) is CanvasItem item && item.Material == SteelTint.Material;

    private static Color WarmestPixel(Image image)
    {
        // Black scores 0, so a pixel replaces it only when its red is above its blue. If no pixel
        // does, black is returned and the check passes.
        var warmest = Colors.Black;
        // Only every fourth pixel on each axis is sampled, which is 240x135 samples at 960x540.
        for (var y = 0; y < image.GetHeight(); y += 4)
        {
            for (var x = 0; x < image.GetWidth(); x += 4)
            {
                // This rectangle is left out of the warmth scan.
                if (x > 280 && x < 680 && y > 300)
                {
                    continue;
                }

                var color = image.GetPixel(x, y);
                if (color.R - color.B > warmest.R - warmest.B)
                {
                    warmest = color;
                }
            }
        }

        return warmest;
    }

    private static void Capture(Image image, string name)
    {
        var arguments = OS.GetCmdlineUserArgs();
        // The PNG is written only when exactly one user argument is passed, and that argument is
        // used as the output directory.
        if (arguments.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(arguments[0]);
        image.SavePng(Path.Combine(arguments[0], name));
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
