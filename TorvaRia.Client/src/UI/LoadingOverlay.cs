/*
 * Shows a full-screen loading cover that swallows mouse input and eases a progress bar toward a
 * target fraction. Start sets the bar and target directly, and SetStep only ever raises the
 * target. Once TrackWorld supplies a client, each frame derives the current step from the client's
 * connection, world entry, first snapshot and the background callback, and fails on disconnect or
 * rejection. When the target reaches 1 and the bar catches up, the overlay fades out and frees
 * itself.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using Godot;
using System;

namespace TorvaRia.Client.UI;

// The session loading screen: a full-screen cover with the game backdrop and a bound bar/status
// readout. Progress never runs backwards, so a status that mentions a retry cannot dent it.
internal sealed partial class LoadingOverlay : Control
{
    // Milestones of the session load.
    public const float Authenticated = 0.25f;
    public const float FactionKnown = 0.40f;
    public const float InWorld = 0.65f;
    public const float FirstSnapshot = 0.85f;
    public const float Done = 1.00f;

    private readonly ProgressBar _bar;
    private readonly Label _status;
    private NetworkClient? _client;
    private Func<bool>? _backgroundReady;
    private Action? _worldReady;
    private float _target;
    private bool _failed;
    private bool _closing;

    public LoadingOverlay()
    {
        Name = "LoadingOverlay";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 300;
        TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
        Theme = HudStyle.WindowTheme;

        var black = new ColorRect { Name = "Black", Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        black.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(black);
        Texture2D? backdrop = InterfaceTextureCatalog.Load("login_background.png");
        if (backdrop != null)
        {
            var background = new TextureRect
            {
                Name = "Background",
                Texture = backdrop,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                Material = SteelTint.Material
            };
            background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(background);
        }

        Texture2D? logo = InterfaceTextureCatalog.Load("logo.png");
        if (logo != null)
        {
            var mark = new TextureRect
            {
                Name = "Logo",
                Texture = logo,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
                Material = SteelTint.Material,
                AnchorLeft = 0.5f,
                AnchorRight = 0.5f,
                AnchorTop = 0.18f,
                AnchorBottom = 0.18f
            };
            float logoWidth = 560f;
            // Height keeps the texture's aspect ratio, and Mathf.Max guards against a zero width;
            // a 1024x512 logo gives 560 * 512 / 1024 = 280.
            float logoHeight = logoWidth * logo.GetHeight() / Mathf.Max(1, logo.GetWidth());
            mark.OffsetLeft = -logoWidth * 0.5f;
            mark.OffsetRight = logoWidth * 0.5f;
            mark.OffsetBottom = logoHeight;
            AddChild(mark);
            Resized += () =>
            {
                // On windows narrower than 592 px the logo shrinks to the window width minus a 32
                // px margin; at 400 px wide it becomes 368 px, with the height rescaled by the
                // same ratio.
                float width = Mathf.Min(logoWidth, Size.X - 32f);
                mark.OffsetLeft = -width * 0.5f;
                mark.OffsetRight = width * 0.5f;
                mark.OffsetBottom = width * logo.GetHeight() / Mathf.Max(1, logo.GetWidth());
            };
        }

        // The status and bar sit in a 64 px band between 128 and 64 px above the bottom edge, over
        // the middle half of the width.
        var bottom = new VBoxContainer
        {
            Name = "Bottom",
            AnchorLeft = 0.25f,
            AnchorRight = 0.75f,
            AnchorTop = 1f,
            AnchorBottom = 1f,
            OffsetTop = -128f,
            OffsetBottom = -64f,
            Alignment = BoxContainer.AlignmentMode.End
        };
        bottom.AddThemeConstantOverride("separation", 10);
        AddChild(bottom);

        _status = new Label { Name = "Status", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _status.AddThemeConstantOverride("outline_size", 4);
        _status.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.8f));
        bottom.AddChild(_status);

        // The bar works in 0–100, so every progress fraction is multiplied by 100 before it is
        // written or compared.
        _bar = new ProgressBar { Name = "Bar", MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(0f, 12f) };
        HudStyle.ApplyBar(_bar, HudStyle.Accent);
        if (_bar.GetThemeStylebox("fill") is StyleBoxFlat fill)
        {
            fill.ShadowColor = new Color(HudStyle.Accent, 0.26666668f);
            fill.ShadowSize = 4;
        }
        bottom.AddChild(_bar);

        // Below 700 px of width the band widens from 50% to 84% of the screen.
        Resized += () =>
        {
            bool narrow = Size.X < 700f;
            bottom.AnchorLeft = narrow ? 0.08f : 0.25f;
            bottom.AnchorRight = narrow ? 0.92f : 0.75f;
        };
    }

    // Presentation state readable without parsing the label.
    public float Progress => (float)_bar.Value / 100f;

    public float Target => _target;

    public string Status => _status.Text;

    public void Start(float progress, string status)
    {
        // Unlike SetStep, this writes the bar with no easing and can lower the target.
        _target = progress;
        _bar.Value = progress * 100f;
        _status.Text = status;
    }

    public void SetStep(float progress, string status)
    {
        // Max keeps the target from falling: a SetStep(0.40) after 0.65 only changes the text.
        _target = Mathf.Max(_target, progress);
        _status.Text = status;
    }

    // Stops the tracking and leaves the reason on screen; the bar holds where it was and the
    // overlay stays up, so nothing behind it can be used.
    public void Fail(string message)
    {
        _failed = true;
        _status.Text = message;
        // Nothing here removes this override, so the text stays amber after a failure.
        _status.AddThemeColorOverride("font_color", HudStyle.Amber);
    }

    // Track the in-world steps off the real client state instead of sprinkling bar writes through
    // its handlers. The callback fires once, when the background is ready.
    public void TrackWorld(NetworkClient client, Func<bool> backgroundReady, Action? ready = null)
    {
        // Tracking begins on the next _Process, because a non-null client enables it there.
        _client = client;
        _backgroundReady = backgroundReady;
        _worldReady = ready;
    }

    public override void _Process(double delta)
    {
        if (_client != null && !_failed && !_closing)
            TrackWorldSteps();
        // Moves 160 bar units per second, so an empty-to-full run takes 0.625 s, about 2.7 units
        // per frame at 60 fps; this keeps running after failure or while fading.
        _bar.Value = Mathf.MoveToward((float)_bar.Value, _target * 100f, (float)delta * 160f);
        // The 99.9 threshold absorbs float rounding, and _closing ensures only one fade tween,
        // which runs for 0.35 s before QueueFree.
        if (!_closing && _target >= 1f && _bar.Value >= 99.9)
        {
            _closing = true;
            Tween fade = CreateTween();
            fade.TweenProperty(this, "modulate:a", 0f, 0.35);
            fade.TweenCallback(Callable.From(QueueFree));
        }
    }

    private void TrackWorldSteps()
    {
        // Conditions are checked in load order; the first unmet one sets the step and returns, so
        // later steps cannot be reached early.
        if (!_client!.IsConnected)
        {
            Fail("Connessione al server persa.");
            return;
        }
        if (!_client.IsInWorld)
        {
            // A reason other than None means the server refused entry; the enum value is shown in
            // the message.
            if (_client.LastEnterWorldRejectReason != EnterWorldRejectReason.None)
                Fail($"Ingresso nel mondo rifiutato: {_client.LastEnterWorldRejectReason}.");
            else
                SetStep(FactionKnown, "Ingresso nel mondo...");
            return;
        }
        ClientPlayerSpatialState? spatial = _client.LocalPlayerSpatialState;
        if (spatial == null || !spatial.HasSnapshot)
        {
            SetStep(InWorld, "Ricezione del settore...");
            return;
        }
        // With no callback supplied, this check never passes and the load stops at FirstSnapshot.
        if (_backgroundReady == null || !_backgroundReady())
        {
            SetStep(FirstSnapshot, "Caricamento del fondale...");
            return;
        }
        SetStep(Done, "Pronto.");
        // The field is cleared before the call, so the callback fires once even though this method
        // keeps running each frame until the fade begins.
        Action? ready = _worldReady;
        _worldReady = null;
        ready?.Invoke();
    }
}
