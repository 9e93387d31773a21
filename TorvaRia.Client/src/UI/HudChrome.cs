using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// A quest summary: the step title, its objective and the progress count
/// against the target.
/// </summary>
internal readonly record struct QuestLine(string Title, string Objective, int Current, int Target);

/// <summary>
/// The always-on mission pin: the active step as one panel owning the
/// title row and the objective row, with the progress bar beside the
/// objective. A click on it raises <see cref="Clicked"/>.
/// </summary>
internal sealed partial class QuestTrackerView : PanelContainer
{
    private readonly Label _title;
    private readonly Label _objective;
    private readonly ProgressBar _progress;
    private Vector2 _pressedAt;
    private bool _pressed;

    public event System.Action? Clicked;

    public QuestTrackerView()
    {
        Name = "QuestTrackerPanel";
        // STOP, not IGNORE: the whole pin is a journal shortcut, so a click
        // anywhere on it (including the padding) is taken by the panel.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        AddThemeStyleboxOverride("panel", HudStyle.QuestPanel());

        VBoxContainer column = new()
        {
            Name = "QuestRows",
            // The objective wraps, so a step longer than the panel width
            // goes to a second row instead of running off-screen.
            MouseFilter = MouseFilterEnum.Ignore,
        };
        column.AddThemeConstantOverride("separation", 3);
        AddChild(column);

        _title = new Label
        {
            Name = "QuestTitle",
            Text = "MISSIONE",
            LabelSettings = HudStyle.Title(12, HudStyle.Amber),
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        column.AddChild(_title);

        HBoxContainer objectiveRow = new()
        {
            Name = "QuestObjectiveRow",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        objectiveRow.AddThemeConstantOverride("separation", 8);
        column.AddChild(objectiveRow);

        _objective = new Label
        {
            Name = "QuestObjective",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            LabelSettings = new LabelSettings
            {
                FontSize = 12,
                OutlineSize = 2,
                OutlineColor = Colors.Black,
            },
            MouseFilter = MouseFilterEnum.Ignore,
        };
        objectiveRow.AddChild(_objective);

        _progress = new ProgressBar
        {
            Name = "QuestProgress",
            CustomMinimumSize = new Vector2(80, 8),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MinValue = 0,
            MaxValue = 1,
            Step = 0,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        HudStyle.ApplyBar(_progress, HudStyle.Amber);
        objectiveRow.AddChild(_progress);

        GuiInput += OnGuiInput;
    }

    public string Title => _title.Text;
    public string Objective => _objective.Text;
    public ProgressBar Progress => _progress;

    /// <summary>
    /// Feeds one quest onto the pin: the step title into its own row, the
    /// objective and the progress next to it. The progress bar shows only
    /// while the quest has a positive target.
    /// </summary>
    public void UpdateMission(string? stepTitle, string? objectiveText, int current, int target)
    {
        // A null title shows as empty; invariant upper-casing gives the same result whatever the
        // current culture.
        string title = (stepTitle ?? string.Empty).ToUpperInvariant();
        // Text is assigned only when it changes, so a per-frame update with the same quest leaves
        // the labels untouched.
        if (_title.Text != title) _title.Text = title;
        if (_objective.Text != objectiveText) _objective.Text = objectiveText ?? string.Empty;

        // A target of zero or less hides the bar and leaves its last range as it was.
        _progress.Visible = target > 0;
        if (target > 0)
        {
            _progress.MaxValue = target;
            // Out-of-range counts are pinned to the bar: current 7 of target 5 shows full, and -2
            // shows empty.
            _progress.Value = Mathf.Clamp(current, 0, target);
        }
    }

    /// <summary>Convenience for a <see cref="QuestLine"/> snapshot.</summary>
    public void UpdateMission(QuestLine line) =>
        UpdateMission(line.Title, line.Objective, line.Current, line.Target);

    /// <summary>
    /// A left click anywhere on the pin raises <see cref="Clicked"/>.
    /// </summary>
    private void OnGuiInput(InputEvent input)
    {
        // Only the left button counts; motion and other buttons are ignored.
        if (input is not InputEventMouseButton button || button.ButtonIndex != MouseButton.Left) return;
        if (button.Pressed) { _pressed = true; _pressedAt = button.GlobalPosition; return; }
        // A click is press and release within a few pixels on the same
        // point; a drag or a slip does not count.
        if (_pressed && button.GlobalPosition.DistanceTo(_pressedAt) < 6f)
            Clicked?.Invoke();
        // Cleared on every release, so a release with no matching press on the pin never fires.
        _pressed = false;
    }
}
