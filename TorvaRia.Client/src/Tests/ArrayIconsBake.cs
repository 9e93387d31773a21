/*
 * Renders each shaped array's formation preview offscreen and saves it as PNG icons at two sizes
 * in the folder given as the single user command-line argument. The constructor clears the
 * NetworkService autoload setting, and _Initialize defers Run. Run checks that the four formation
 * sprites load, then draws each array in a transparent viewport and exports it. Success prints
 * PASS and quits with 0; any exception prints FAIL and quits with 1.
 */
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

public partial class ArrayIconsBake : SceneTree
{
    private const int Large = 512;
    private const int Small = 256;

    public ArrayIconsBake()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private async void Run()
    {
        try
        {
            var args = OS.GetCmdlineUserArgs();
            if (args.Length != 1) throw new System.InvalidOperationException("serve la cartella d'uscita");
            System.IO.Directory.CreateDirectory(args[0]);
            foreach (var id in new[] { "titan", "reaper", "valkyrie", "oracle" })
                if (InterfaceTextureCatalog.LoadFormationSprite(id) == null)
                    throw new System.InvalidOperationException($"sagoma UI/Formation/{id}.png mancante");

            var viewport = new SubViewport { Size = new Vector2I(Large, Large), TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            Root.AddChild(viewport);
            var preview = new ArrayFormationPreview { Size = new Vector2(Large, Large) };
            viewport.AddChild(preview);

            int count = 0;
            foreach (var arrayId in WingPodVisuals.ShapedArrays)
            {
                preview.ArrayId = arrayId;
                // Waiting three post-draw frames gives the preview time to apply the new ArrayId
                // and the viewport time to redraw before its texture is read.
                for (int frame = 0; frame < 3; frame++)
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using var img = viewport.GetTexture().GetImage();
                img.Convert(Image.Format.Rgba8);
                // Fails when the bounding box of non-transparent pixels is under 256 on both
                // sides: 300x120 passes, 200x200 fails.
                if (System.Math.Max(img.GetUsedRect().Size.X, img.GetUsedRect().Size.Y) < Small)
                    throw new System.InvalidOperationException($"{arrayId}: disegno vuoto o troppo piccolo");
                img.SavePng(System.IO.Path.Combine(args[0], $"{arrayId}@2x.png"));
                // Resizing happens in place after the 512 version is saved, so one capture yields
                // both files.
                img.Resize(Small, Small, Image.Interpolation.Lanczos);
                img.SavePng(System.IO.Path.Combine(args[0], $"{arrayId}.png"));
                count++;
            }
            GD.Print($"PASS array icons bake: {count} assetti in {args[0]}");
            Quit(0);
        }
        catch (System.Exception e)
        {
            GD.PushError("FAIL array icons bake: " + e.Message);
            Quit(1);
        }
    }
}
