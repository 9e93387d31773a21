/*
 * Draws the tactical map and radar panel for one sector with Godot CanvasItem calls. Draw is the
 * base pass: it lays down the panel frame, the header (title, coordinates and PvP badge), the
 * sector art or a fallback tint, a grid and the station marker. The other Draw methods overlay
 * markers, so they must run after Draw on the same canvas and map rect, or Draw's opaque fill
 * covers them. World positions reach the map rect through SectorMinimapProjection.WorldToMap with
 * a per-marker margin, and several helpers first drop points that fail Contains. Pulses and blinks
 * come from Time.GetTicksMsec, so they only animate while the canvas is redrawn every frame.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Disegnatore condiviso di mappa tattica e corte del radar. Nessun input o stato di rete live: riceve
/// solo dati già presenti e deriva la vista solo dal settore corrente.
/// </summary>
internal static class SectorMinimapView
{
    /// <summary>
    /// Padding is added on the left, right and bottom of the map rect by PanelRect, while
    /// HeaderHeight is added above it.
    /// </summary>
    public const float PanelPadding = 8f;
    public const float HeaderRowHeight = 18f;
    /// <summary>
    /// The header includes the top padding: the 18-px row starts 8 px below the header top, which
    /// leaves 4 px between the row and the map.
    /// </summary>
    public const float HeaderHeight = 30f;
    /// <summary>
    /// Width kept free at the right end of the header row; the PvP badge is right-aligned to end
    /// this far before the map's right edge.
    /// </summary>
    public const float CollapseReserve = 44f;
    public const float StationMarkerRadius = 8f;
    public const float GateIconSize = 16f;
    public const float LocalIconSize = 16f;
    /// <summary>
    /// Lower bound for SpaceballGoalRadius, so small goals stay visible on small maps.
    /// </summary>
    public const float SpaceballGoalMinimumRadius = 5f;
    /// <summary>
    /// Inner dot radius shared by allies, group members, hostile contacts and the spaceball, each
    /// drawn over a larger dark disc.
    /// </summary>
    public const float ContactRadius = 3.5f;

    /// <summary>
    /// One shared style box; Draw paints it behind the whole panel on every call.
    /// </summary>
    private static readonly StyleBoxFlat Panel = HudStyle.PanelBase();
    private static readonly Color GridLine = new(1f, 1f, 1f, 0.04f);
    public static readonly Color EncryptedCacheColor = new(0.8f, 0.4f, 1f);
    public static readonly Color GroupMemberColor = new(0.3f, 1f, 0.45f);
    public static readonly Color FactionAllyColor = HudStyle.Accent;
    public static readonly Color GroupPingColor = new(1f, 0.86f, 0.2f);
    public static readonly Color GroupTargetColor = new(1f, 0.55f, 0.1f);
    public static readonly Color ContactColor = new(1f, 0.12f, 0.1f);

    /// <summary>
    /// Example: a map at (100,50) sized 200x120 gives a panel at (92,20) sized 216x158.
    /// </summary>
    public static Rect2 PanelRect(Rect2 map) =>
        new(map.Position - new Vector2(PanelPadding, HeaderHeight), map.Size + new Vector2(PanelPadding * 2f, PanelPadding + HeaderHeight));

    public static string MapName(SectorId sector) => SectorTopology.Label(sector);

    /// <summary>
    /// Long-form label for the same rule cases as PvpBadge; rule values with no case fall to the
    /// default text, and sectors without a rule get the unknown-sector text.
    /// </summary>
    public static string PvpRuleName(SectorId sector) =>
        SectorTopology.TryGetRule(sector, out var rule)
            ? rule.PvpRule switch
            {
                SectorPvpRule.None => "Zona sicura",
                SectorPvpRule.FactionBelowLevel => $"PvP fazioni dal liv. {SectorTopology.FactionPvpMinimumLevel}",
                SectorPvpRule.OpenWithGateProtection => "PvP aperto · portali protetti",
                SectorPvpRule.Open => "PvP aperto",
                SectorPvpRule.Pure => "PvP puro",
                SectorPvpRule.SafeNearStation => "Sicura presso la stazione",
                SectorPvpRule.Rift => "Arena del Rift · niente PvP",
                _ => "PvP non definito"
            }
            : "Settore sconosciuto";

    /// <summary>
    /// Short uppercase form that DrawHeader shows in the badge.
    /// </summary>
    public static string PvpBadge(SectorId sector) =>
        SectorTopology.TryGetRule(sector, out var rule)
            ? rule.PvpRule switch
            {
                SectorPvpRule.None => "ZONA SICURA",
                SectorPvpRule.FactionBelowLevel => $"PVP LIV. {SectorTopology.FactionPvpMinimumLevel}+",
                SectorPvpRule.OpenWithGateProtection => "PVP · GATE SICURI",
                SectorPvpRule.Open => "PVP APERTO",
                SectorPvpRule.Pure => "PVP PURO",
                SectorPvpRule.SafeNearStation => "SICURA IN BASE",
                SectorPvpRule.Rift => "RIFT · NO PVP",
                _ => "PVP ?"
            }
            : "SETTORE ?";

    /// <summary>
    /// Only the None rule counts as safe; a sector with no rule returns false.
    /// </summary>
    public static bool IsSafeZone(SectorId sector) =>
        SectorTopology.TryGetRule(sector, out var rule) && rule.PvpRule == SectorPvpRule.None;

    /// <summary>
    /// Green for None, yellow for the rules with partial protection, amber for Rift, red for Open,
    /// Pure and any other value, grey-blue when the sector has no rule.
    /// </summary>
    private static Color PvpRuleColor(SectorId sector) =>
        SectorTopology.TryGetRule(sector, out var rule)
            ? rule.PvpRule switch
            {
                SectorPvpRule.None => new Color(0.46f, 0.85f, 0.64f),
                SectorPvpRule.FactionBelowLevel
                or SectorPvpRule.OpenWithGateProtection
                or SectorPvpRule.SafeNearStation => new Color(0.95f, 0.8f, 0.2f),
                SectorPvpRule.Rift => HudStyle.Amber,
                _ => new Color(1f, 0.42f, 0.47f)
            }
            : new Color(0.8f, 0.85f, 0.9f);

    /// <summary>
    /// Tries three base sources in order (explicit minimap image, graded minimap, tiled backdrop)
    /// and stops at the first that loads, then draws landmarks over it. Returns true if anything
    /// was drawn; false lets Draw paint the fallback tint.
    /// </summary>
    private static bool DrawSectorArt(CanvasItem canvas, Rect2 map, SectorId sector)
    {
        var background = SectorBackgroundCatalog.Background(sector);
        if (background is null) return false;
        // Brightness scales all three colour channels equally and Opacity sets alpha, so the dark
        // base drawn by Draw shows through.
        var modulate = new Color(background.Minimap.Brightness, background.Minimap.Brightness,
            background.Minimap.Brightness, background.Minimap.Opacity);
        var drawn = false;
        if (background.Minimap.Image is not null
            && SectorBackgroundCatalog.TryLoadImage(background.Minimap.Image, out var mapTexture))
        {
            canvas.DrawTextureRect(mapTexture, map, false, modulate);
            drawn = true;
        }
        else if (SectorBackgroundCatalog.TryLoadGradedMinimap(background, out var gradedTexture))
        {
            canvas.DrawTextureRect(gradedTexture, map, false, modulate);
            drawn = true;
        }
        else if (SectorBackgroundCatalog.TryLoadBackdrop(background.Backdrop, out var tiles, out var grid))
        {
            // The safe rect is in the backdrop's normalized 0..1 space, and only that part is
            // stretched across the map.
            var safeImageRect = SectorParallaxBackground.SafeImageRect(background.Backdrop);
            for (var tileY = 0; tileY < grid.Y; tileY++)
            for (var tileX = 0; tileX < grid.X; tileX++)
            {
                // Example: with a 4x2 grid, tile (1,0) covers UV position (0.25,0) with size
                // (0.25,0.5).
                var tileUv = new Rect2(new Vector2((float)tileX / grid.X, (float)tileY / grid.Y), new Vector2(1f / grid.X, 1f / grid.Y));
                var visible = tileUv.Intersection(safeImageRect);
                // Tiles that lie wholly outside the safe rect are skipped.
                if (visible.Size.X <= 0f || visible.Size.Y <= 0f) continue;
                // Tiles are stored row by row.
                var tileTexture = tiles[tileY * grid.X + tileX];
                var textureSize = new Vector2(tileTexture.GetWidth(), tileTexture.GetHeight());
                // Converts the visible UV piece into the tile's own pixels. Example: tile UV
                // (0.25,0,0.25,0.5), visible (0.3,0.1,0.2,0.4), 512x512 texture gives source
                // position (102.4,102.4) and size (409.6,409.6).
                var source = new Rect2((visible.Position - tileUv.Position) / tileUv.Size * textureSize, visible.Size / tileUv.Size * textureSize);
                // Places that piece on the map relative to the safe rect, so the safe rect's
                // corners land on the map's corners.
                var destination = new Rect2(map.Position + (visible.Position - safeImageRect.Position) / safeImageRect.Size * map.Size,
                    visible.Size / safeImageRect.Size * map.Size);
                canvas.DrawTextureRectRegion(tileTexture, destination, source, modulate);
            }
            drawn = true;
        }
        foreach (var landmark in background.Landmarks)
        {
            if (!landmark.ShowOnMinimap || !SectorBackgroundCatalog.TryLoadImage(landmark.Image, out var landmarkTexture)) continue;
            // Width is ScreenWidth x 0.22, clamped to 5–30% of the map width. Example: ScreenWidth
            // 0.5 gives 0.11, which is 22 px on a 200-px map.
            var w = map.Size.X * Mathf.Clamp(landmark.ScreenWidth * 0.22f, 0.05f, 0.3f);
            // Height keeps the texture's aspect ratio; Max(1, …) avoids dividing by a zero width.
            var destinationSize = new Vector2(w, w * landmarkTexture.GetHeight() / Mathf.Max(1, landmarkTexture.GetWidth()));
            // Landmark X and Z are used as fractions of the map size, not world units.
            var center = map.Position + new Vector2(landmark.X, landmark.Z) * map.Size;
            canvas.DrawTextureRect(landmarkTexture, new Rect2(center - destinationSize * 0.5f, destinationSize), false, new Color(1f, 1f, 1f, 0.9f));
            // A landmark alone counts as drawn, so Draw then skips the fallback tint.
            drawn = true;
        }
        return drawn;
    }

    /// <summary>
    /// Maps world X in [-8500, 8500] to 0..183.08 and Y in [-4500, 4500] to 0..96.92, clamping
    /// values outside those ranges to the edges. Example: (0,0) becomes (91.54,48.46), shown by the
    /// header as "92:48".
    /// </summary>
    public static Vector2 DisplayCoordinates(Vector2 world) =>
        new(Mathf.Clamp((world.X + 8500f) / 17000f, 0f, 1f) * 183.07693f,
            Mathf.Clamp((world.Y + 4500f) / 9000f, 0f, 1f) * 96.92308f);

    public static void Draw(CanvasItem canvas, Rect2 map, SectorId sector, Vector2 player, bool irradiated, string? label = null)
    {
        // The panel goes first, so every later draw sits on top of it.
        Panel.Draw(canvas.GetCanvasItem(), PanelRect(map));
        var coordinates = DisplayCoordinates(player);
        DrawHeader(canvas, map, sector, coordinates, irradiated, label);
        // The dark base goes down first, so translucent art or the fallback tint blends over it.
        // With no sector known (None) just this base is kept.
        canvas.DrawRect(map, new Color(0.04f, 0.08f, 0.12f), true);
        if (!DrawSectorArt(canvas, map, sector) && sector != SectorId.None)
            canvas.DrawRect(map, SectorBackgroundCatalog.ThemeOf(sector).FallbackTint * 0.85f, true);
        // Indices 1 to 3 draw the three inner lines each way, splitting the map into quarters; the
        // outer edges are not drawn.
        for (var i = 1; i < 4; i++)
        {
            var x = map.Position.X + map.Size.X * i / 4f;
            var y = map.Position.Y + map.Size.Y * i / 4f;
            canvas.DrawLine(new Vector2(x, map.Position.Y), new Vector2(x, map.End.Y), GridLine);
            canvas.DrawLine(new Vector2(map.Position.X, y), new Vector2(map.End.X, y), GridLine);
        }
        // The station marker is drawn last so it sits above the grid.
        DrawStationMarker(canvas, map, sector);
    }

    public static void DrawHeader(CanvasItem canvas, Rect2 map, SectorId sector, Vector2 coordinates,
        bool irradiated, string? label = null)
    {
        // The header row starts 22 px above the map's top edge.
        var top = map.Position.Y - HeaderHeight + PanelPadding;
        var title = $"{label ?? MapName(sector)} | {coordinates.X:F0}:{coordinates.Y:F0}";
        var titleFont = HudStyle.MonoFont;
        // Centres the text vertically in the 18-px row using the font's ascent and descent at size
        // 12.
        var baseline = top + (HeaderRowHeight + titleFont.GetAscent(12) - titleFont.GetDescent(12)) * 0.5f;
        var titlePosition = new Vector2(map.Position.X, baseline);
        // The outline is drawn before the fill so the white text sits on top of its black border.
        canvas.DrawStringOutline(titleFont, titlePosition, title, HorizontalAlignment.Left, -1f, 12, 2, Colors.Black);
        canvas.DrawString(titleFont, titlePosition, title, HorizontalAlignment.Left, -1f, 12, Colors.White);

        // Radiation overrides the safe styling even inside a safe zone.
        var safe = !irradiated && IsSafeZone(sector);
        var badge = safe ? HudStyle.Hull : PvpRuleColor(sector);
        var badgeText = PvpBadge(sector);
        if (irradiated)
        {
            // |sin(t·π)| repeats each second, so alpha swings between 0.45 and 1.
            var blink = Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi));
            badge = new Color(1f, 0.30f, 0.30f, 0.45f + 0.55f * blink);
            badgeText = "RADIAZIONI";
        }
        // Outside safe zones the fill is the badge colour darkened by 80% at alpha 0.9.
        var fill = safe ? HudStyle.SafeFill : new Color(badge.Darkened(0.8f), 0.9f);
        var badgeFont = HudStyle.TitleFont;
        var titleWidth = titleFont.GetStringSize(title, HorizontalAlignment.Left, -1f, 12).X;
        // Space left between the title and the reserved right end; it can be zero or negative when
        // the title is long.
        var available = map.Size.X - CollapseReserve - titleWidth - PanelPadding;
        var fontSize = 10;
        // Shrinks the font from 10 until the text plus 10 px of padding fits. At 7 the loop stops
        // whether or not it fits.
        while (fontSize > 7
            && badgeFont.GetStringSize(badgeText, HorizontalAlignment.Left, -1f, fontSize).X + 10f > available)
            fontSize--;
        var badgeWidth = badgeFont.GetStringSize(badgeText, HorizontalAlignment.Left, -1f, fontSize).X + 10f;
        // Insets the badge 1 px at the top and bottom of the header row.
        var rect = new Rect2(map.End.X - CollapseReserve - badgeWidth, top + 1f, badgeWidth, HeaderRowHeight - 2f);
        HudStyle.Badge(fill, badge).Draw(canvas.GetCanvasItem(), rect);
        var badgeBaseline = rect.Position.Y + (rect.Size.Y + badgeFont.GetAscent(fontSize) - badgeFont.GetDescent(fontSize)) * 0.5f;
        canvas.DrawString(badgeFont, new Vector2(rect.Position.X + 5f, badgeBaseline), badgeText,
            HorizontalAlignment.Left, -1f, fontSize, badge);
    }

    /// <summary>Linea di navigazione verso un jumpgate scelto, in perimetro se fuori scala.</summary>
    public static void DrawNavigationLine(CanvasItem canvas, Rect2 map, Vector2 from, Vector2 to)
    {
        var origin = SectorMinimapProjection.WorldToMap(from, map, 2f);
        var target = SectorMinimapProjection.WorldToMap(to, map, 2f);
        // Endpoints closer than 4 px draw nothing, so no stub of a dash appears once the player is
        // at the gate.
        if (origin.DistanceTo(target) < 4f) return;
        canvas.DrawDashedLine(origin, target, new Color(HudStyle.Accent, 0.75f), 1f, 4f);
        canvas.DrawCircle(target, 2f, new Color(HudStyle.Accent, 0.9f));
    }

    public static bool DrawIcon(CanvasItem canvas, string name, Vector2 center, float size, Color modulate, float rotation = 0f)
    {
        // Sizes above 32 px load the @2x file. A missing texture returns false so callers can draw
        // a vector fallback.
        var texture = InterfaceTextureCatalog.Load(size > 32f ? "minimap_" + name + "@2x.png" : "minimap_" + name + ".png");
        if (texture is null) return false;
        // The transform moves the origin to the centre and applies the rotation, so the icon turns
        // about its middle; it is reset after the draw so later draws are not rotated.
        canvas.DrawSetTransform(center, rotation, Vector2.One);
        canvas.DrawTextureRect(texture, new Rect2(new Vector2(-size, -size) * 0.5f, new Vector2(size, size)), false, modulate);
        canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        return true;
    }

    public static void DrawGateMarkers(CanvasItem canvas, Rect2 map, SectorId sector, bool highlight = false)
    {
        // One full pulse per second when highlighted; otherwise 0, and the ring that uses it is
        // not drawn.
        var pulse = highlight ? 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi * 2f) : 0f;
        foreach (var gate in GateCatalog.All)
        {
            // Only gates that leave the given sector are shown, and gates outside the projection
            // are skipped rather than clamped to the edge.
            if (gate.FromSector != sector) continue;
            var world = new Vector2(gate.PositionXZ.X, gate.PositionXZ.Y);
            if (!SectorMinimapProjection.Contains(world)) continue;
            var point = SectorMinimapProjection.WorldToMap(world, map, 8f);
            canvas.DrawCircle(point, 6.4f, new Color(1f, 1f, 1f, 0.12f));
            canvas.DrawArc(point, 6.4f, 0f, Mathf.Tau, 24, Colors.White, 2f, true);
            // The highlight ring grows from 11.2 to 16 px and becomes more opaque as the pulse
            // rises.
            if (highlight) canvas.DrawArc(point, 16f * (0.7f + 0.3f * pulse), 0f, Mathf.Tau, 24, new Color(0.45f, 1f, 0.55f, 0.55f + 0.45f * pulse), 2f);
        }
    }

    public static void DrawEncryptedCaches(CanvasItem canvas, Rect2 map, System.Collections.Generic.IReadOnlyList<EncryptedCacheMarker> markers)
    {
        // This pulse repeats every 2 seconds, slower than the boss and ball pulses.
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi);
        foreach (var marker in markers)
        {
            var world = new Vector2(marker.X, marker.Z);
            if (!SectorMinimapProjection.Contains(world)) continue;
            var c = SectorMinimapProjection.WorldToMap(world, map, 7f);
            var diamond = new[]
            {
                c + new Vector2(0f, -6f),
                c + new Vector2(5f, 0f),
                c + new Vector2(0f, 6f),
                c + new Vector2(-5f, 0f)
            };
            canvas.DrawColoredPolygon(diamond, new Color(0.08f, 0f, 0.12f, 0.9f));
            // Pulls each corner 70% of the way toward the centre, so the second fill leaves a dark
            // border from the first.
            for (var i = 0; i < diamond.Length; i++) diamond[i] = c + (diamond[i] - c) * 0.7f;
            canvas.DrawColoredPolygon(diamond, EncryptedCacheColor);
            // The halo grows from 8 to 10 px while its alpha goes from 0.35 to 0.75.
            canvas.DrawArc(c, 8f + 2f * pulse, 0f, Mathf.Tau, 20, new Color(EncryptedCacheColor, 0.35f + 0.4f * pulse), 1.5f);
        }
    }

    /// <summary>Punto-bersaglio del boss di fazione di questo settore: diamante a battito con etichetta fissa BOSS.</summary>
    public static void DrawFactionBoss(CanvasItem canvas, Rect2 map, Vector2 worldPosition, Color faction)
    {
        // Bosses outside the projection are not drawn at all.
        if (!SectorMinimapProjection.Contains(worldPosition)) return;
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 10f);
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Tau);
        var diamond = new[]
        {
            point + new Vector2(0f, -8f),
            point + new Vector2(7f, 0f),
            point + new Vector2(0f, 8f),
            point + new Vector2(-7f, 0f)
        };
        canvas.DrawColoredPolygon(diamond, new Color(0f, 0f, 0f, 0.9f));
        // Same inset trick as the cache diamond, with 0.72 as the factor.
        for (var i = 0; i < diamond.Length; i++) diamond[i] = point + (diamond[i] - point) * 0.72f;
        canvas.DrawColoredPolygon(diamond, faction);
        canvas.DrawArc(point, 11f + 3f * pulse, 0f, Mathf.Tau, 24, new Color(faction, 0.4f + 0.5f * pulse), 2f);
        // Two rings pulse together; the outer one is fainter and 6 px wider.
        canvas.DrawArc(point, 17f + 3f * pulse, 0f, Mathf.Tau, 28, new Color(faction, 0.15f + 0.3f * pulse), 1.5f);
        canvas.DrawString(ThemeDB.FallbackFont, point + new Vector2(11f, -9f), "BOSS",
            HorizontalAlignment.Left, -1f, 11, faction);
    }

    /// <summary>Disegna le porte di gol (colore di ciascuna fazione) e la palla con il colore di chi la spinge.</summary>
    public static void DrawSpaceball(CanvasItem canvas, Rect2 map, SpaceballStatePacket state)
    {
        // Goals are drawn without a Contains check, using the goal's screen radius plus 2 as the
        // projection margin.
        var goals = SpaceballVisuals.Goals(out var worldRadius);
        var goalScreen = SpaceballGoalRadius(map, worldRadius);
        foreach (var (faction, goal) in goals)
        {
            var point = SectorMinimapProjection.WorldToMap(new Vector2(goal.X, goal.Y), map, goalScreen + 2f);
            var color = SpaceballVisuals.ColorOf(faction);
            canvas.DrawCircle(point, goalScreen, new Color(color, 0.25f));
            canvas.DrawArc(point, goalScreen, 0f, Mathf.Tau, 32, color, 2f);
        }
        var world = new Vector2(state.BallX, state.BallZ);
        // The ball is hidden while it lies outside the projection.
        if (!SectorMinimapProjection.Contains(world)) return;
        var p = SectorMinimapProjection.WorldToMap(world, map, 6f);
        // The ball takes the colour of the side recorded as pushing it.
        var carried = SpaceballVisuals.ColorOf(state.Pushing);
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Tau);
        canvas.DrawCircle(p, 5f, new Color(0f, 0f, 0f, 0.9f));
        canvas.DrawCircle(p, ContactRadius, carried);
        canvas.DrawArc(p, 7f + 2f * pulse, 0f, Mathf.Tau, 20, new Color(carried, 0.3f + 0.5f * pulse), 1.5f);
    }

    /// <summary>Il raggio di una porta di gol sulla mappa tattica (mai sotto un minimo).</summary>
    public static float SpaceballGoalRadius(Rect2 map, float worldRadius)
    {
        // Projects (r,r) and the origin with zero margin, then averages the X and Y pixel offsets.
        // Example: offsets of 3 and 4 px average 3.5, so the floor of 5 applies.
        var edge = SectorMinimapProjection.WorldToMap(new Vector2(worldRadius, worldRadius), map, 0f)
                 - SectorMinimapProjection.WorldToMap(Vector2.Zero, map, 0f);
        return Mathf.Max(SpaceballGoalMinimumRadius, (edge.X + edge.Y) * 0.5f);
    }

    /// <summary>Alleato vicino membro della tua fazione.</summary>
    public static void DrawFactionAlly(CanvasItem canvas, Rect2 map, Vector2 worldPosition)
    {
        // No Contains check is done here; the margin equals the halo radius.
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 4.5f);
        canvas.DrawCircle(point, 4.5f, new Color(0f, 0.03f, 0.06f, 0.85f));
        canvas.DrawCircle(point, ContactRadius, FactionAllyColor);
    }

    /// <summary>Compagno di gruppo: punto verde vivo su alone scuro.</summary>
    public static void DrawGroupMember(CanvasItem canvas, Rect2 map, Vector2 worldPosition)
    {
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 4.5f);
        canvas.DrawCircle(point, 4.5f, new Color(0f, 0.05f, 0f, 0.85f));
        canvas.DrawCircle(point, ContactRadius, GroupMemberColor);
    }

    /// <summary>Segnale tattico del gruppo: sonar pulsante, pienamente opaco al lancio, che sfuma
    /// verso la fine; l'etichetta sparisce con lui.</summary>
    public static void DrawGroupPing(CanvasItem canvas, Rect2 map, Vector2 worldPosition, ulong ageMilliseconds, string sender)
    {
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 10f);
        // Life stays at 1 until 4000 ms, then fades linearly to 0 at 6000 ms. Example: at 5000 ms
        // it is (1 − 0.833) × 3 = 0.5.
        var life = Mathf.Clamp((1f - ageMilliseconds / 6000f) * 3f, 0f, 1f);
        // The phase restarts every 1000 ms.
        var phase = (ageMilliseconds % 1000UL) / 1000f;
        for (var ring = 0; ring < 2; ring++)
        {
            // The two rings run half a cycle apart, each growing from 4 to 14 px while fading out.
            var expansion = (phase + ring * 0.5f) % 1f;
            canvas.DrawArc(point, 4f + 10f * expansion, 0f, Mathf.Tau, 24, new Color(GroupPingColor, (1f - expansion) * life), 2f);
        }
        canvas.DrawCircle(point, 2.5f, new Color(GroupPingColor, life));
        // A null or empty sender gives a ping with no label.
        if (!string.IsNullOrEmpty(sender))
            canvas.DrawString(ThemeDB.FallbackFont, point + new Vector2(8f, -6f), sender,
                HorizontalAlignment.Left, -1f, 11, new Color(GroupPingColor, life));
    }

    /// <summary>Bersaglio condiviso del gruppo: rombo fisso arancio su contorno scuro.</summary>
    public static void DrawGroupTarget(CanvasItem canvas, Rect2 map, Vector2 worldPosition)
    {
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 8f);
        // The fifth point repeats the first, so the polyline closes the diamond.
        var corners = new[]
        {
            point + new Vector2(0f, -7f), point + new Vector2(7f, 0f),
            point + new Vector2(0f, 7f), point + new Vector2(-7f, 0f), point + new Vector2(0f, -7f)
        };
        // A wide dark stroke goes under the narrow orange one to outline it.
        canvas.DrawPolyline(corners, new Color(0.08f, 0.03f, 0f, 0.9f), 4f);
        canvas.DrawPolyline(corners, GroupTargetColor, 2f);
    }

    /// <summary>Punto per una nave ostile estranea: colore del contatto, niente nome, con un alone scuro di separazione.</summary>
    public static void DrawContact(CanvasItem canvas, Rect2 map, Vector2 worldPosition)
    {
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 4.5f);
        canvas.DrawCircle(point, 4.5f, new Color(0.05f, 0f, 0f, 0.85f));
        canvas.DrawCircle(point, ContactRadius, ContactColor);
    }
    public static void DrawLocalMarker(CanvasItem canvas, Rect2 map, Vector2 worldPosition, float heading, bool irradiated)
    {
        var modulate = Colors.White;
        if (irradiated)
        {
            // Same one-second blink as the header badge, so the two flash together.
            var blink = Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Pi));
            modulate = new Color(1f, 0.25f, 0.25f, 0.45f + 0.55f * blink);
        }
        var point = SectorMinimapProjection.WorldToMap(worldPosition, map, 8f);
        // The icon is rotated by heading. The fallback dot shows no heading and keeps the blink
        // colour while irradiated.
        if (DrawIcon(canvas, "self", point, LocalIconSize, modulate, heading)) return;
        canvas.DrawCircle(SectorMinimapProjection.WorldToMap(worldPosition, map, 4f), 4f,
            irradiated ? modulate : new Color(0.1f, 0.8f, 1f));
    }

    public static bool DrawStationMarker(CanvasItem canvas, Rect2 map, SectorId sector)
    {
        // Returns false for sectors without a station, so nothing is drawn.
        if (!SectorStationVisuals.IsStationSector(sector)) return false;
        var point = SectorStations.Station(sector);
        var worldPoint = new Vector2(point.X, point.Y);
        var center = SectorMinimapProjection.WorldToMap(worldPoint, map, StationMarkerRadius);
        var accent = SectorStationVisuals.PanelColor(sector);
        // The icon is sized to the header row height (18 px) and tinted with the accent lightened
        // 35% toward white.
        if (DrawIcon(canvas, "station", center, HeaderRowHeight, accent.Lerp(Colors.White, 0.35f))) return true;
        // Vector fallback when the icon is missing: a dark disc, an accent ring, four short ticks
        // pointing up, right, down and left, and a pale centre dot.
        canvas.DrawCircle(center, StationMarkerRadius, new Color(0.03f, 0.04f, 0.06f, 0.9f));
        canvas.DrawArc(center, StationMarkerRadius - 1f, 0f, Mathf.Tau, 24, accent, 2f, true);
        foreach (var direction in new[] { Vector2.Up, Vector2.Right, Vector2.Down, Vector2.Left })
            canvas.DrawLine(center + direction * 2.5f, center + direction * 5.5f, accent, 2f, true);
        canvas.DrawCircle(center, 2f, new Color(0.85f, 0.95f, 1f));
        return true;
    }
}
