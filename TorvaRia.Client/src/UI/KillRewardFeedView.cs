/*
 * Shows kill rewards as a short-lived stack of centred text rows in a Godot vertical container,
 * one Label child per line. Each row records the caller-supplied time it was added. The caller
 * must keep calling Advance with the current milliseconds: rows stay opaque, then fade, then are
 * removed. Capacity limits how many rows are kept, dropping the oldest first. VisibleLimit only
 * hides older rows past the newest few. The container hides itself whenever it holds no rows.
 */
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

internal sealed partial class KillRewardFeedView : VBoxContainer
{
    public const int MaximumLines = 8;

    public const int MobileMaximumLines = 4;

    public const ulong HoldMilliseconds = 4000;

    /// <summary>
    /// A row lives HoldMilliseconds plus FadeMilliseconds in total, 5000 ms, before Advance removes
    /// it.
    /// </summary>
    public const ulong FadeMilliseconds = 1000;

    private readonly struct Row
    {
        public Row(Label label, ulong bornMilliseconds)
        {
            Label = label;
            BornMilliseconds = bornMilliseconds;
        }

        public Label Label { get; }

        public ulong BornMilliseconds { get; }
    }

    private readonly LabelSettings _settings = HudStyle.Numbers(12);

    private readonly List<Row> _rows = [];

    private int _capacity = MaximumLines;

    private int _visibleLimit = MaximumLines;

    public KillRewardFeedView()
    {
        Name = "KillRewardFeed";
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 0);
        Visible = false;
    }

    public int Capacity
    {
        get => _capacity;
        // Clamped to at least 1. Lowering it drops the oldest rows straight away.
        set { _capacity = Mathf.Max(1, value); Trim(); }
    }

    public int VisibleLimit
    {
        get => _visibleLimit;
        // Hidden rows are not removed; they keep ageing and expire as usual.
        set { _visibleLimit = Mathf.Max(1, value); UpdateShown(); }
    }

    public int LineCount
        => _rows.Count;

    public int ShownLineCount
        => Mathf.Min(_rows.Count, _visibleLimit);

    internal IReadOnlyList<Label> Labels
    {
        get
        {
            var labels = new List<Label>(_rows.Count);
            foreach (var row in _rows)
            {
                labels.Add(row.Label);
            }

            return labels;
        }
    }

    /// <summary>
    /// With no rows, the height is estimated from the font height plus the outline above and below.
    /// </summary>
    public float LineHeight
        => _rows.Count > 0
            ? _rows[0].Label.GetCombinedMinimumSize().Y
            : _settings.Font.GetHeight(_settings.FontSize) + 2f * _settings.OutlineSize;

    public void Add(KillRewardPacket reward, ulong nowMilliseconds)
        => Add(KillRewardText.Lines(reward), nowMilliseconds);

    public void Add(IReadOnlyList<string> lines, ulong nowMilliseconds)
    {
        foreach (var text in lines)
        {
            // Empty entries are skipped so no blank row appears.
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            var label = new Label
            {
                Text = text,
                LabelSettings = _settings,
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(label);
            // Every line from one call gets the same timestamp, so they fade and expire together.
            _rows.Add(new Row(label, nowMilliseconds));
        }

        Trim();
    }

    public void Advance(ulong nowMilliseconds)
    {
        // Walks backwards so RemoveAt does not shift rows that have not been visited yet.
        for (var index = _rows.Count - 1; index >= 0; index--)
        {
            var row = _rows[index];
            // Clamped to 0 when the clock is behind the row's timestamp, avoiding unsigned
            // underflow.
            var age = nowMilliseconds > row.BornMilliseconds ? nowMilliseconds - row.BornMilliseconds : 0;
            if (age >= HoldMilliseconds + FadeMilliseconds)
            {
                RemoveAt(index);
                continue;
            }

            // Linear fade after the hold; for example, age 4500 gives 1 - 500 / 1000 = 0.5.
            var alpha = age <= HoldMilliseconds ? 1f : 1f - (float)(age - HoldMilliseconds) / FadeMilliseconds;
            if (!Mathf.IsEqualApprox(row.Label.Modulate.A, alpha))
            {
                row.Label.Modulate = new Color(1f, 1f, 1f, alpha);
            }
        }

        UpdateShown();
    }

    public void Clear()
    {
        for (var index = _rows.Count - 1; index >= 0; index--)
        {
            RemoveAt(index);
        }

        Visible = false;
    }

    private void Trim()
    {
        while (_rows.Count > _capacity)
        {
            // Rows are appended at the end, so index 0 is always the oldest.
            RemoveAt(0);
        }

        UpdateShown();
    }

    private void UpdateShown()
    {
        // Negative when there are fewer rows than the limit, so every row shows; for example, 6
        // rows with limit 4 give 2, so rows 2 to 5 show.
        var firstShown = _rows.Count - _visibleLimit;
        for (var index = 0; index < _rows.Count; index++)
        {
            var visible = index >= firstShown;
            if (_rows[index].Label.Visible != visible)
            {
                _rows[index].Label.Visible = visible;
            }
        }

        Visible = _rows.Count > 0;
    }

    private void RemoveAt(int index)
    {
        var label = _rows[index].Label;
        _rows.RemoveAt(index);
        // Detached before QueueFree so it leaves the layout at once rather than at the end of the
        // frame.
        RemoveChild(label);
        label.QueueFree();
    }
}
