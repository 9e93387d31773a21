/*
 * Plays a scripted 16-second flight of a Titan ship model, viewed through the planar game camera
 * with its exhaust trail, then quits. The constructor clears the network autoload setting, and
 * _Initialize defers Create, which builds the scene, light, hidden orbit target and status label.
 * Each _Process call picks a position from a piecewise timeline. _previous carries the last
 * position between frames, so velocity comes from the frame-to-frame change and drives both the
 * ship's facing and its trail.
 */
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

// Headless render/animation comparison harness. It measures one fixed-speed traversal: no
// multiplayer session, combat or collection mutation.
public partial class GameplayReferencePreview : SceneTree
{
    Camera3D? _camera;
    Node3D? _ship;
    LocalShipTrail? _trail;
    MeshInstance3D? _target;
    Label? _status;
    double _time;
    /// <summary>
    /// Equals the first phase's position, so the first frame's velocity is zero.
    /// </summary>
    Vector3 _previous = new(-50, 0, -35);

    public GameplayReferencePreview()
    {
        // Preview is noninteractive, so prevent the autoload from seizing the configured port.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    /// <summary>
    /// Create is queued as a deferred call instead of running inside _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(Create).CallDeferred();

    void Create()
    {
        var root = new Node3D();
        Root.AddChild(root);
        _camera = new Camera3D { Current = true };
        root.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        var backdrop = new SectorBackdrop();
        _camera.AddChild(backdrop);
        backdrop.SetSector(SectorId.S1_1, false);

        root.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0), LightEnergy = 1.5f });
        _ship = ModelCatalog.Instantiate("Ships/Titan/Goliath.glb");
        _ship.Scale = Vector3.One * 1.8f;
        _ship.Position = _previous;
        root.AddChild(_ship);
        _trail = new LocalShipTrail();
        _ship.AddChild(_trail);

        _target = new MeshInstance3D
        {
            Position = new Vector3(-10, 0, -15),
            Mesh = new TorusMesh { InnerRadius = .8f, OuterRadius = 1.1f },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(1, .2f, .1f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
            Visible = false,
        };
        root.AddChild(_target);

        var canvas = new CanvasLayer();
        Root.AddChild(canvas);
        _status = new Label { Position = new Vector2(20, 20) };
        _status.AddThemeFontSizeOverride("font_size", 20);
        _status.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _status.AddThemeConstantOverride("shadow_outline_size", 6);
        canvas.AddChild(_status);
        PlanarWorldCamera.Follow(_camera, _previous);
    }

    public override bool _Process(double delta)
    {
        if (_ship is null) return false;
        const double duration = 16;
        _time += delta;
        // After 16 seconds the trail is cleared before quitting.
        if (_time >= duration) { _trail!.ResetTrail(); Quit(); return false; }
        float seconds = (float)_time;
        var orbitCenter = new Vector3(-10, 0, -15);
        // The orbit angle at 12 s is π+6 rad, so this point, 10 units from the target, is exactly
        // where the orbit ends and the stop phase holds the ship there.
        var orbitExit = orbitCenter + (new Vector3(Mathf.Cos(3.1415927f + 6), 0, Mathf.Sin(3.1415927f + 6)) * 10);
        Vector3 position; string phase;
        bool orbitActive = seconds >= 6 && seconds < 12;
        if (seconds < 1) { position = new Vector3(-50, 0, -35); phase = "Partenza presso la base"; }
        else if (seconds < 4) { position = new Vector3(-50 + (seconds - 1) * 10, 0, -35); phase = "Volo rettilineo"; }
        else if (seconds < 6) { position = new Vector3(-20, 0, -35 + (seconds - 4) * 10); phase = "Cambio direzione / curva della scia"; }
        else if (orbitActive)
        {
            // The angle grows 1 rad per second from π. At 6 s, cos π = -1 puts the ship at (-20,
            // 0, -15), which is where the turn phase ended (-35 + 2·10), so the path has no jump.
            float angle = 3.1415927f + seconds - 6;
            position = _target!.Position + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 10;
            phase = "Orbita: movimento laterale, prua verso bersaglio simulato";
        }
        else if (seconds < 13) { position = orbitExit; phase = "Stop: dissolvenza della scia"; }
        else if (seconds < 15) { position = orbitExit + Vector3.Left * (seconds - 13) * 10; phase = "Ripartenza e inversione"; }
        else { position = orbitExit + Vector3.Left * 20; phase = "Arresto finale"; }
        // A finite difference of this frame's position against the last one, in units per second.
        var velocity = (position - _previous) / (float)delta;
        _ship.Position = position;
        // While orbiting, the bow points at the target and the ship moves sideways. Otherwise it
        // faces its direction of travel.
        var visibleDirection = orbitActive ? _target!.Position - position : velocity;
        // Y is dropped so the ship turns only in the plane. The -π/2 value is passed as the last
        // argument.
        PostLoginScreen.UpdateVisualFacing(_ship, new System.Numerics.Vector3(visibleDirection.X, 0, visibleDirection.Z), delta, -1.5707964f);
        _trail!.UpdateTrail(velocity.Length(), delta, ShipExhaust.For(ShipType.Titan), 1.8f, 1.8f);
        _target!.Visible = orbitActive;
        PlanarWorldCamera.Follow(_camera!, position);
        _status!.Text = $"TORVARIA WAR · CONFRONTO VISIVO OFFLINE · {seconds:F1}s\n{phase}\nCamera e scia del gioco · nessuna sessione multiplayer";
        // Saved for the next frame's velocity.
        _previous = position;
        return false;
    }
}
