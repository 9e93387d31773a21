using System.Text;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The HUD's own little countdowns: how long the player's ability and boost effects
/// last. The remaining time is computed locally from the moment the matching event
/// arrived, so the display counts down on its own between server events and never
/// stops on a stale number. One row per effect; the plate is centred horizontally
/// at the top edge the caller passes in.
/// </summary>
internal sealed partial class AbilityTimerView : Label
{
    /// <summary>Pixel width of the plate; the plate is centred in the viewport.</summary>
    internal const float Width = 240f;

    /// <summary>Gap between one stacked plate and the top of the next, in pixels.</summary>
    internal const float Gap = 6f;

    /// <summary>One running countdown: which effect and when it ends.</summary>
    private struct Row
    {
        /// <summary>Effect key: the ability id, or the boost effect id.</summary>
        public string Id;

        /// <summary>The Italian name shown on the row.</summary>
        public string Name;

        /// <summary>Absolute time, in seconds, the effect ends.</summary>
        public double EndsAtSeconds;

        /// <summary>The displayed value at the last refresh, as encoded by <c>Shown</c>; -1 forces a repaint.</summary>
        public int Shown;
    }

    private readonly List<Row> _rows = new();
    private readonly StringBuilder _text = new();

    public AbilityTimerView()
    {
        Name = "AbilityTimer";
        LabelSettings = HudStyle.Numbers(12);
        HorizontalAlignment = HorizontalAlignment.Center;
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(Width, 0f);
        Visible = false;
    }

    /// <summary>How many countdowns are running; surfaced so tests can watch adds and expiry.</summary>
    internal int RowCount => _rows.Count;

    /// <summary>
    /// Starts or refreshes an effect's countdown: one row per effect id, re-announcement
    /// restarts the display. An unknown duration or an empty id is ignored — a timer with
    /// nothing to count down to would only ever show a stale zero.
    /// </summary>
    internal void Start(string abilityId, string displayName, double durationSeconds, double nowSeconds)
    {
        if (durationSeconds <= 0d || string.IsNullOrEmpty(abilityId))
        {
            return;
        }

        var row = new Row
        {
            Id = abilityId,
            Name = displayName,
            EndsAtSeconds = nowSeconds + durationSeconds,
            Shown = -1, // Forces the first refresh
        };
        for (int index = 0; index < _rows.Count; index++)
        {
            if (_rows[index].Id == abilityId)
            {
                _rows[index] = row;
                return;
            }
        }

        _rows.Add(row);
    }

    /// <summary>Removes every countdown and hides the plate.</summary>
    internal void Clear()
    {
        if (_rows.Count == 0 && !Visible)
        {
            return;
        }

        _rows.Clear();
        Text = string.Empty;
        Visible = false;
    }

    /// <summary>
    /// Drops expired countdowns, repaints the text only when a displayed value changed
    /// and re-centres the plate horizontally at the given top edge.
    /// </summary>
    internal void Refresh(double nowSeconds, Vector2 viewport, float top)
    {
        bool repaint = false;
        for (int index = _rows.Count - 1; index >= 0; index--)
        {
            Row row = _rows[index];
            double left = row.EndsAtSeconds - nowSeconds;
            if (left <= 0d)
            {
                _rows.RemoveAt(index);
                repaint = true;
                continue;
            }

            int shown = Shown(left);
            if (shown != row.Shown)
            {
                row.Shown = shown;
                _rows[index] = row;
                repaint = true;
            }
        }

        if (repaint)
        {
            _text.Clear();
            foreach (Row row in _rows)
            {
                if (_text.Length > 0)
                {
                    _text.Append('\n');
                }

                _text.Append(row.Name).Append("  ");
                AppendTime(_text, row.Shown);
            }

            Text = _text.ToString();
            Visible = _rows.Count > 0;
        }

        Vector2 position = new(MathF.Round((viewport.X - Width) * 0.5f), MathF.Round(top));
        if (Position != position)
        {
            Position = position;
        }

        if (Size.X != Width)
        {
            Size = new Vector2(Width, 0f);
        }
    }

    /// <summary>Top edge of the plate stacked under one shown at <paramref name="top"/> with height <paramref name="height"/> (with zero height the lower plate takes its place).</summary>
    internal static float TopBelow(float top, float height) => height > 0f ? top + height + Gap : top;

    /// <summary>
    /// The displayed value: tenths of a second below ten seconds, and one thousand plus
    /// whole seconds from there on, so a running plate does not repaint every frame.
    /// </summary>
    private static int Shown(double left)
    {
        int tenths = (int)Math.Ceiling(left * 10d);
        return tenths >= 100 ? 1000 + (int)Math.Ceiling(left) : tenths;
    }

    /// <summary>One countdown in the game's dense format: <c>9,3 s</c>, <c>12 s</c>, <c>8:05</c>.</summary>
    private static void AppendTime(StringBuilder text, int shown)
    {
        if (shown < 1000)
        {
            text.Append(shown / 10).Append(',').Append(shown % 10).Append(" s");
            return;
        }

        int whole = shown - 1000;
        if (whole < 60)
        {
            text.Append(whole).Append(" s");
            return;
        }

        text.Append(whole / 60).Append(':');
        if (whole % 60 < 10)
        {
            text.Append('0');
        }

        text.Append(whole % 60);
    }
}
