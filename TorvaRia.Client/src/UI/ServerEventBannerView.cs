/*
 * Turns server event timers, invasion and faction boss states and a rift run into banner text,
 * lays it out as rows with a total size, and draws that layout on a canvas. The text helpers
 * produce plain lines, which Plain turns into spans. Build takes those spans as detail, adds a
 * header per event and for the rift, and wraps text to the inner width. Place asks for the height
 * as a function of width, so a caller can rebuild the layout for each width it tries. Build and
 * Draw share the paddings, row heights and narrow font sizes, so a change to one must be made in
 * both.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

// Il banner degli eventi server, costruito da codice, e il posizionamento che lo colloca in un posto
// libero.
//
// Restituisce il layout anziche' disegnarlo, per cui la sua forma si calcola senza un albero di nodi
// da interrogare.
internal static class ServerEventBannerView
{
    /// <summary>
    /// Largest width Place gives the banner.
    /// </summary>
    public const float MaximumWidth = 260f;
    /// <summary>
    /// Place only narrows the banner for the centre box or an obstacle if at least this much width
    /// is left; otherwise it moves the banner down.
    /// </summary>
    public const float MinimumWidth = 200f;

    // Spazio fra il banner e gli ostacoli che lo spostano o lo restringono.
    public const float Gap = 6f;

    const float PadLeft = 11f; // spazio fra il margine sinistro e il testo, dopo la barra d'accento
    const float PadRight = 8f;

    /// <summary>
    /// PadTop and PadBottom add up to the 12 that Build starts its height from, and Draw uses only
    /// PadTop, so changing either also means changing that 12.
    /// </summary>
    const float PadTop = 6f;
    const float PadBottom = 6f;
    /// <summary>
    /// Build uses these row heights to sum the banner height, and Draw uses the same values to move
    /// down the rows. If they differ, rows spill out of the panel. Divider is the extra space
    /// before the first detail row.
    /// </summary>
    const float HeaderHeight = 17f;
    const float BodyHeight = 16f;
    const float Divider = 5f;

    public static (string Title, string Time) Header(ServerEventTimer timer)
    {
        // An active event counts down to its end. Any other event shows "fra" and the time to its
        // start, or "in partenza" once the countdown reaches zero. For example, a pending event
        // with 90 seconds left gives "fra 01:30".
        string time = timer.Phase == ServerEventPhase.Active ? Clock(timer.SecondsLeft)
            : timer.SecondsLeft > 0 ? $"fra {Clock(timer.SecondsLeft)}"
                : "in partenza";
        return (Title(timer.Event), time);
    }

    // Una riga per evento: titolo e tempo.
    public static List<string> Lines(IReadOnlyList<ServerEventTimer> events)
    {
        var lines = new List<string>();
        foreach (ServerEventTimer timer in events)
        {
            (string title, string time) = Header(timer);
            lines.Add($"{title} · {time}");
        }

        return lines;
    }

    // Nome in maiuscolo, con il settore se e' uno solo oppure con la colonna comune a tutti i settori.
    static string Title(ServerEventDefinition definition)
    {
        string heading = definition.Name.ToUpperInvariant();
        if (definition.Sectors.Count == 1)
        {
            return $"{heading} · {SectorTopology.Label(definition.Sectors[0])}";
        }

        // With several sectors, the part after the first dash of each label is compared. Labels
        // "A-3" and "B-3" share "3" and give "X-3", while "A-3" and "B-4" leave the bare name. A
        // label without a dash counts whole. An empty sector list also ends with the bare name,
        // because column stays null.
        string column = null;
        foreach (SectorId sector in definition.Sectors)
        {
            string label = SectorTopology.Label(sector);
            int dash = label.IndexOf('-');
            string part = dash < 0 ? label : label[(dash + 1)..];
            if (column != null && column != part)
            {
                return heading;
            }

            column = part;
        }

        string where = column == null ? null : $"X-{column}";
        // The column suffix is skipped when the upper-cased name already contains it, so the name
        // never repeats it.
        return where != null && !heading.Contains(where, StringComparison.Ordinal)
            ? $"{heading} · {where}"
            : heading;
    }

    public static string Invitation(ServerEventTimer timer, SectorId current)
    {
        // Only an active Spaceball event with at least one sector gets an invitation. An empty
        // string means no row, which Build checks through Length.
        if (timer.Event.Type != ServerEventType.Spaceball || timer.Phase != ServerEventPhase.Active
            || timer.Event.Sectors.Count == 0)
        {
            return string.Empty;
        }

        // No invitation is shown while the player is in any of the event's sectors; otherwise the
        // invitation names only the first sector.
        foreach (SectorId sector in timer.Event.Sectors)
        {
            if (sector == current)
            {
                return string.Empty;
            }
        }

        return $"Vai nel settore {SectorTopology.Label(timer.Event.Sectors[0])} per giocare";
    }

    /// <summary>
    /// Each line becomes a single Body span: white unless a color is given, no badge, 4 units of
    /// trailing space and size 0, so DrawSpans picks the body size from the narrow flag. Build
    /// wraps such single-span rows to its width. A null list gives no rows.
    /// </summary>
    public static List<BannerSpan[]> Plain(IReadOnlyList<string> lines, Color? color = null)
    {
        var result = new List<BannerSpan[]>();
        if (lines == null)
        {
            return result;
        }

        foreach (string line in lines)
        {
            result.Add(new[] { new BannerSpan(line, color ?? Colors.White, BannerFont.Body, false, 4f, 0) });
        }

        return result;
    }

    // La soglia di colpi viene dalla definizione dell'evento; in sua assenza basta un colpo.
    public static List<string> InvasionLines(InvasionStatePacket state, double ageSeconds)
    {
        string sector = SectorTopology.Label(state.Sector);
        int target =
            EventCatalog.TryGet(state.EventNetworkId, out ServerEventDefinition definition)
            && definition.Invasion != null
                ? definition.Invasion.ParticipantHits
                : 1;
        // A player counts as entered once their own hits reach the threshold. This decides both
        // the prize note on a win and the "partecipi al premio" text while the invasion runs.
        bool entered = state.OwnHits >= target;
        switch (state.Phase)
        {
            case InvasionPhase.Won:
                return [$"{sector}: invasione respinta!" + (entered ? " Premio ricevuto." : string.Empty)];
            case InvasionPhase.Lost:
                return [$"{sector}: gli invasori si sono ritirati."];
            default:
                // Left subtracts the packet's age from the countdown, so the text keeps counting
                // between packets: 10 seconds with an age of 2.3 gives ceil(7.7) = 8, and it never
                // goes below zero. The choice of wave text below still reads the raw packet value,
                // so a positive value keeps the "respinta" form even after the aged countdown
                // reaches 0.
                int next = Left(state.SecondsToNextWave, ageSeconds);
                // While no next wave is counting down, the line shows the living invaders, the
                // pending ones in brackets when there are any, and a captain marker when the
                // captain entity id is non-zero.
                string wave =
                    state.SecondsToNextWave > 0
                        ? $"{sector}: ondata {state.Wave}/{state.WaveCount} respinta · prossima fra {Clock(next)}"
                        : $"{sector}: ondata {state.Wave}/{state.WaveCount} · {state.Alive} invasori"
                            + (state.Pending > 0 ? $" (+{state.Pending})" : string.Empty)
                            + (state.CaptainNpcEntityId != 0 ? " · CAPO IN CAMPO" : string.Empty);
                string participant = entered
                    ? "partecipi al premio"
                    : $"colpi {state.OwnHits}/{target}";
                // Phases other than Won and Lost give two lines: the wave line, then the remaining
                // time (aged the same way) with the player's hits or participation.
                return
                [
                    wave,
                    $"Tempo {Clock(Left(state.SecondsLeft, ageSeconds))} · {participant}",
                ];
        }
    }

    // La distanza dal boss, arrotondata alle centinaia, compare solo mentre il boss e' in campo.
    public static List<string> FactionBossLines(
        FactionBossStatePacket state,
        Vector2? ownPosition = null
    )
    {
        // The distance is measured in the plane from the boss's X and Z. For example, 1249 becomes
        // 12.49, rounds to 12 and shows as "1.200".
        string distance =
            ownPosition.HasValue && state.Phase == FactionBossPhase.Running
                ? " · a " +
                    Thousands(
                        (uint)(Mathf.RoundToInt(
                            ((Vector2)ownPosition).DistanceTo(new Vector2(state.BossX, state.BossZ)) / 100
                        ) *
                        100)
                    )
                : string.Empty;
        string sector = SectorTopology.Label(state.Sector);
        // Killed and Escaped give one fixed line. Any other phase shows a prompt while the
        // player's rank is 0; otherwise it shows the share from the permille value followed by
        // rank out of contributors, where 537 gives "53,7%".
        return state.Phase switch
        {
            FactionBossPhase.Killed =>
            [
                state.OwnRewardSolaris > 0
                    ? $"{sector}: boss abbattuto! Premio {Thousands(state.OwnRewardSolaris)} Solaris"
                    : $"{sector}: boss abbattuto.",
            ],
            FactionBossPhase.Escaped => [$"{sector}: il boss si è ritirato."],
            _ =>
            [
                state.OwnRank == 0
                    ? $"{sector}: boss in campo{distance} · colpiscilo per il premio"
                    : $"{sector}: contributo {state.OwnPermille / 10},{state.OwnPermille % 10}% "
                        + $"· {state.OwnRank}° di {state.Contributors}{distance}",
            ],
        };
    }

    public static (string Title, string Time, Color Color, Color TimeColor) RiftHeader(
        RiftActiveRun run,
        int secondsToNext
    )
    {
        // An unknown rift id still yields a header: "RIFT · ?" in amber, with the phase time and
        // its color still taken from RiftText.
        bool found = RiftCatalog.TryGet(run.RiftNetworkId, out RiftDefinition definition);
        Color color = found ? RiftText.GateColor(definition) : HudStyle.Amber;
        return (
            found ? $"RIFT · {RiftGateVisuals.ShortName(definition)}" : "RIFT · ?",
            RiftText.PhaseTime(run, secondsToNext),
            color,
            RiftText.PhaseTimeColor(run, secondsToNext, color)
        );
    }

    public static List<string> RiftLines(RiftActiveRun run, int secondsToNext, int livesTotal = 0)
        => RiftText.PhaseLines(run, secondsToNext, livesTotal);

    // Migliaia separate da punti.
    static string Thousands(uint value)
        => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).Replace(',', '.');

    // Tutto cio' che il banner ha da dire e l'intera sua dimensione.
    public static Layout Build(
        IReadOnlyList<ServerEventTimer> events,
        SectorId current,
        IReadOnlyList<BannerSpan[]> detail,
        float width,
        bool narrow,
        (string Title, string Time, Color Color, Color TimeColor)? rift = null
    )
    {
        // The layout stays empty (IsEmpty, zero Size) when there are no events and no rift, or
        // when width is under 120; Draw then skips it. Because && binds before ||, a narrow width
        // empties the layout even when a rift is given.
        var layout = new Layout { Narrow = narrow };
        if ((events == null || events.Count == 0) && rift == null || width < 120f)
        {
            return layout;
        }

        // Inner is the text width between the left padding after the accent bar and the right
        // padding. Headers, invitations and wrapped detail are all measured against it.
        float inner = width - PadLeft - PadRight;
        bool amber = false;
        foreach (ServerEventTimer timer in events ?? [])
        {
            bool active = timer.Phase == ServerEventPhase.Active;
            // The accent bar turns amber if any event is active or a rift is shown; otherwise it
            // is muted.
            amber |= active;
            (string title, string time) = Header(timer);
            AddHeader(layout, title, time, active ? HudStyle.Amber : HudStyle.Muted, inner, narrow);
            string invitation = Invitation(timer, current);
            if (invitation.Length > 0)
            {
                foreach (string line in Wrap(invitation, BannerFont.Body, BodySize(narrow), inner))
                {
                    layout.Rows.Add(new Row([new BannerSpan(line, HudStyle.Muted, BannerFont.Body, false, 4f, 0)], false, null, default));
                }
            }
        }

        // The rift header comes after all event headers and uses its own title and time colors.
        if (rift is (string riftTitle, string riftTime, Color riftColor, Color riftTimeColor))
        {
            amber = true;
            AddHeader(layout, riftTitle, riftTime, riftColor, inner, narrow, riftTimeColor);
        }

        // Only the first detail row gets DividerBefore, which puts one divider line between the
        // headers and the detail block.
        bool first = true;
        if (detail != null)
        {
            foreach (BannerSpan[] line in detail)
            {
                if (line == null || line.Length == 0)
                {
                    continue;
                }

                // A single Body span is wrapped to the inner width, and each piece keeps the
                // span's color and spacing through the with copy. Rows with several spans or a
                // non-body font are added as one row and are not wrapped.
                if (line.Length == 1 && line[0].Font == BannerFont.Body)
                {
                    foreach (string part in Wrap(line[0].Text, BannerFont.Body, BodySize(narrow), inner))
                    {
                        layout.Rows.Add(new Row([line[0] with { Text = part }], false, null, default, first));
                        first = false;
                    }

                    continue;
                }

                layout.Rows.Add(new Row(line, false, null, default, first));
                first = false;
            }
        }

        layout.AccentColor = amber ? HudStyle.Amber : HudStyle.Muted;
        // For example, one header and two detail rows give 12 + 17 + (5 + 16) + 16 = 66.
        float height = 12f;
        foreach (Row row in layout.Rows)
        {
            height += (row.Header ? HeaderHeight : BodyHeight) + (row.DividerBefore ? Divider : 0f);
        }

        layout.Size = new Vector2(width, height);
        return layout;
    }

    static void AddHeader(Layout layout, string title, string time, Color color, float inner, bool narrow, Color? timeColor = null)
    {
        // The time is measured first so the title gets the rest, and the extra PadRight keeps a
        // gap between title and time. The title size then drops one point at a time, not below 8,
        // before Fit cuts the title with an ellipsis.
        int timeSize = NumbersSize(narrow);
        float timeWidth = HudStyle.MonoFont
            .GetStringSize(time, HorizontalAlignment.Left, -1, timeSize).X;
        int titleSize = TitleSize(narrow);
        float room = inner - timeWidth - PadRight;
        while (titleSize > 8 && Measure(title, BannerFont.Title, titleSize) > room)
        {
            titleSize--;
        }

        // The chosen title size is stored in the span so Draw uses it instead of the SizeOf
        // default. The row carries the time string and its color for Draw; without a separate time
        // color, the title color is used.
        layout.Rows.Add(new Row(
            [new BannerSpan(Fit(title, BannerFont.Title, titleSize, room), color, BannerFont.Title, false,
                4f, titleSize)],
            true, time, timeColor ?? color));
        layout.HeaderCount++;
    }

    // Cerca per il banner un posto in alto a sinistra che non copra gli ostacoli, restringendolo o
    // spostandolo in basso.
    public static Rect2 Place(
        Rect2 safe,
        float margin,
        IReadOnlyList<Rect2> obstacles,
        Rect2 centre,
        Func<float, float> heightFor
    )
    {
        // Placement starts at the safe area's top-left corner inset by margin. The width is capped
        // by 260 and by the space to the right margin, and below 120 the banner is not placed
        // (empty Rect2).
        float left = safe.Position.X + margin;
        float top = safe.Position.Y + margin;
        float width = Mathf.Min(MaximumWidth, safe.End.X - margin - left);
        if (width < 120f)
        {
            return new Rect2();
        }

        // Se il riquadro centrale lascia almeno MinimumWidth, il banner si restringe per non
        // sovrapporvisi.
        if (centre.Size.X > 0f && centre.Position.X - Gap - left >= MinimumWidth)
        {
            width = Mathf.Min(width, centre.Position.X - Gap - left);
        }

        // heightFor is called again whenever the width changes, so the height follows the wrapping
        // at that width. A height of zero or less means there is nothing to place.
        float height = heightFor(width);
        if (height <= 0f)
        {
            return new Rect2();
        }

        // Each pass handles the first obstacle with a non-zero size that overlaps the box. If the
        // obstacle starts to the right and leaves at least MinimumWidth, the banner narrows to end
        // Gap short of it; otherwise the banner moves below it. For example, left 16 and an
        // obstacle at x 280 give width 280 - 6 - 16 = 258. After six passes the last position is
        // kept even if it still overlaps.
        for (int pass = 0; pass < 6; pass++)
        {
            var box = new Rect2(left, top, width, height);
            bool clipped = false;
            foreach (Rect2 zone in obstacles)
            {
                if (zone.Size.X <= 0f || zone.Size.Y <= 0f || !box.Intersects(zone))
                {
                    continue;
                }

                float gap = zone.Position.X - Gap - left;
                if (zone.Position.X > left && gap >= MinimumWidth)
                {
                    width = gap;
                    height = heightFor(width);
                }
                else
                {
                    top = zone.End.Y + Gap;
                }

                clipped = true;
                break;
            }

            if (!clipped)
            {
                break;
            }
        }

        // Top is clamped so the bottom stays inside the safe area, but never above the safe area's
        // top. Only left and top are rounded to whole pixels.
        top = Mathf.Min(top, safe.End.Y - height);
        return new Rect2(Mathf.Round(left), Mathf.Round(Mathf.Max(safe.Position.Y, top)), width, height);
    }

    /// <summary>
    /// Every Draw shares Panel. Badges holds one badge style per color, made on first use and never
    /// removed here.
    /// </summary>
    static readonly StyleBoxFlat Panel = HudStyle.PanelBase();
    static readonly Dictionary<Color, StyleBoxFlat> Badges = [];

    public static void Draw(CanvasItem canvas, Layout layout, Vector2 position)
    {
        if (layout == null || layout.IsEmpty)
        {
            return;
        }

        var box = new Rect2(position, layout.Size);
        canvas.DrawStyleBox(Panel, box);
        // The accent bar is 2 wide, 1 in from the left edge, and inset 4 at the top and bottom.
        canvas.DrawRect(new Rect2(box.Position.X + 1f, box.Position.Y + 4f, 2f, box.Size.Y - 8f),
            layout.AccentColor);

        float inner = box.Size.X - PadLeft - PadRight;
        // Rows advance by the same heights Build summed, starting below PadTop, so the last row
        // ends PadBottom above the panel edge.
        float top = box.Position.Y + PadTop;
        foreach (Row row in layout.Rows)
        {
            if (row.DividerBefore)
            {
                // The divider line sits in the middle of its 5-unit space and spans the inner
                // width.
                canvas.DrawLine(new Vector2(box.Position.X + PadLeft, top + Divider * 0.5f),
                    new Vector2(box.Position.X + PadLeft + inner, top + Divider * 0.5f), HudStyle.PanelLine);
                top += Divider;
            }

            if (row.Header)
            {
                DrawSpans(canvas, row.Spans, new Vector2(box.Position.X + PadLeft, top),
                    HeaderHeight, layout.Narrow);
                // The time is right-aligned to the inner edge and measured with the same font and
                // size as in AddHeader, so it lands where the title room was left for it.
                int timeSize = NumbersSize(layout.Narrow);
                float timeWidth = HudStyle.MonoFont
                    .GetStringSize(row.Time, HorizontalAlignment.Left, -1, timeSize).X;
                canvas.DrawString(HudStyle.MonoFont,
                    new Vector2(box.Position.X + PadLeft + inner - timeWidth,
                        Baseline(top, HeaderHeight, HudStyle.MonoFont, timeSize)),
                    row.Time, HorizontalAlignment.Left, -1f, timeSize, row.TimeColor);
                top += HeaderHeight;
            }
            else
            {
                DrawSpans(canvas, row.Spans, new Vector2(box.Position.X + PadLeft, top), BodyHeight, layout.Narrow);
                top += BodyHeight;
            }
        }
    }

    static void DrawSpans(CanvasItem canvas, BannerSpan[] spans, Vector2 origin, float height, bool narrow)
    {
        float x = origin.X;
        foreach (BannerSpan span in spans)
        {
            // Size 0 means the default size for the span's font and the narrow flag; header titles
            // carry their own size.
            int size = span.Size > 0 ? span.Size : SizeOf(span.Font, narrow);
            Font font = FontOf(span.Font);
            float width = font
                .GetStringSize(span.Text, HorizontalAlignment.Left, -1, size).X;
            // The badge box reaches 4 beyond the text on each side and sits 1 inside the row at
            // the top and bottom.
            if (span.Badge)
            {
                canvas.DrawStyleBox(BadgeFor(span.Color),
                    new Rect2(x - 4f, origin.Y + 1f, width + 8f, height - 2f));
            }

            canvas.DrawString(font, new Vector2(x, Baseline(origin.Y, height, font, size)),
                span.Text, HorizontalAlignment.Left, -1f, size, span.Color);
            x += width + span.After;
        }
    }

    /// <summary>
    /// The font's height is centred in the row, and the ascent is added to reach the baseline,
    /// rounded to a pixel. For example, top 10, row 16, font height 14 and ascent 11 give 10 + 1 +
    /// 11 = 22.
    /// </summary>
    static float Baseline(float top, float height, Font font, int size)
        => Mathf.Round(top + (height - font.GetHeight(size)) * 0.5f + font.GetAscent(size));

    static StyleBoxFlat BadgeFor(Color color)
    {
        if (!Badges.TryGetValue(color, out StyleBoxFlat style))
        {
            // The badge background is the span color at 0.18 alpha.
            style = HudStyle.Badge(new Color(color, 0.18f), color);
            Badges.Add(color, style);
        }

        return style;
    }

    /// <summary>
    /// Body and any other value use the theme's fallback font.
    /// </summary>
    static Font FontOf(BannerFont font) => font switch
    {
        BannerFont.Title => HudStyle.TitleFont,
        BannerFont.Numbers => HudStyle.MonoFont,
        _ => ThemeDB.FallbackFont,
    };

    static int TitleSize(bool narrow) => narrow ? 10 : 11;
    static int NumbersSize(bool narrow) => narrow ? 11 : 12;
    static int BodySize(bool narrow) => narrow ? 11 : 12;

    /// <summary>
    /// Title spans without their own size are drawn one point smaller than header titles.
    /// </summary>
    static int SizeOf(BannerFont font, bool narrow) => font switch
    {
        BannerFont.Title => TitleSize(narrow) - 1,
        BannerFont.Numbers => NumbersSize(narrow),
        _ => BodySize(narrow),
    };

    static float Measure(string text, BannerFont font, int size)
        => FontOf(font).GetStringSize(text, HorizontalAlignment.Left, -1, size).X;

    /// <summary>
    /// Characters are dropped from the end one at a time, trailing spaces are trimmed and an
    /// ellipsis is added, until the text fits; at least two characters are kept. If even that
    /// fails, the full text is returned uncut.
    /// </summary>
    static string Fit(string text, BannerFont font, int size, float room)
    {
        if (Measure(text, font, size) <= room)
        {
            return text;
        }

        for (int keep = text.Length - 1; keep > 1; keep--)
        {
            string cut = text[..keep].TrimEnd() + "…";
            if (Measure(cut, font, size) <= room)
            {
                return cut;
            }
        }

        return text;
    }

    // A capo fra le parole, secondo la larghezza misurata; un separatore " ·" rimasto a fine riga
    // viene tolto.
    internal static List<string> Wrap(string text, BannerFont font, int size, float room)
    {
        // Words are added greedily while the measured line fits. A word wider than room still gets
        // a line of its own, because a break needs a non-empty current line. Only lines closed by
        // a break lose a trailing " ·"; the last line is kept as is, and an empty text gives no
        // lines.
        var lines = new List<string>();
        string current = string.Empty;
        foreach (string word in text.Split(' '))
        {
            string candidate = current.Length == 0 ? word : $"{current} {word}";
            if (current.Length > 0 && Measure(candidate, font, size) > room)
            {
                lines.Add(current.EndsWith(" ·", StringComparison.Ordinal)
                    ? current[..^2]
                    : current);
                current = word;
            }
            else
            {
                current = candidate;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    static int Left(ushort seconds, double ageSeconds)
        => Math.Max(0, (int)Math.Ceiling(seconds - ageSeconds));

    /// <summary>
    /// Hours appear only when there is at least one: 75 gives "01:15", and 3725 gives "1:02:05".
    /// </summary>
    public static string Clock(int seconds)
    {
        int hours = seconds / 3600;
        int minutes = (seconds / 60) % 60;
        int rest = seconds % 60;
        return hours <= 0 ? $"{minutes:00}:{rest:00}" : $"{hours}:{minutes:00}:{rest:00}";
    }

    /// <summary>
    /// Spans are drawn left to right. Time and TimeColor are read only for header rows.
    /// </summary>
    internal readonly record struct Row(
        BannerSpan[] Spans,
        bool Header,
        string Time,
        Color TimeColor,
        bool DividerBefore = false
    );

    /// <summary>
    /// Build fills it and Draw reads it. Narrow picks font sizes at draw time, HeaderCount counts
    /// rows added by AddHeader, and an empty Rows list is how Build signals that there is nothing
    /// to show.
    /// </summary>
    internal sealed class Layout
    {
        public readonly List<Row> Rows = [];
        public Vector2 Size;
        public Color AccentColor;
        public bool Narrow;
        public int HeaderCount;
        public bool IsEmpty => Rows.Count == 0;
    }
}
