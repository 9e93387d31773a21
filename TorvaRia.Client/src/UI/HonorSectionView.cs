/*
 * Builds the honor tab of the client UI and formats the honor text shown in it. HonorSectionView
 * places a rank card and a week card in a two-column grid, then adds a fixed rules card and a
 * leaderboard for lifetime and weekly honor. Show refills both cards from the latest honor and
 * statistics packets, and either packet may be null while the server has not answered. HonorText
 * is a stateless helper that turns catalog ids, counts and durations into Italian strings with
 * it-IT number grouping.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Scheda dell'onore: carta del grado, carta della settimana, regole e classifiche dell'onore.
/// </summary>
internal sealed partial class HonorSectionView : VBoxContainer
{
    /// <summary>
    /// Holds the rank and week cards; its column count is recomputed by StatCard.FitColumns
    /// whenever the section is resized.
    /// </summary>
    private readonly GridContainer _cards;
    private readonly StatCard _rank;
    private readonly StatCard _week;
    private readonly TextureRect _rankIcon;
    private readonly Label _rankName;

    public LeaderboardView Board { get; }

    public HonorSectionView()
    {
        Name = "HonorSection";
        AddThemeConstantOverride("separation", 14);

        _cards = new GridContainer { Name = "Cards", Columns = 2 };
        _cards.AddThemeConstantOverride("h_separation", 12);
        _cards.AddThemeConstantOverride("v_separation", 12);
        AddChild(_cards);

        _rank = new StatCard("RankCard", "Grado");
        var badge = new HBoxContainer { Name = "Badge" };
        badge.AddThemeConstantOverride("separation", 12);
        _rankIcon = new TextureRect
        {
            Name = "RankIcon",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(64, 64),
        };
        badge.AddChild(_rankIcon);
        _rankName = new Label
        {
            Name = "RankName",
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            LabelSettings = HudStyle.Title(18, HudStyle.Amber),
        };
        badge.AddChild(_rankName);
        _rank.Body.AddChild(badge);
        _rank.Body.Visible = true;
        _cards.AddChild(_rank);

        _week = new StatCard("WeekCard", "Settimana");
        _cards.AddChild(_week);

        // The rules rows are set once here from catalog constants and are never refreshed by Show.
        var rules = new StatCard("RulesCard", "Regole") { ValuesLeft = true };
        rules.SetRows(HonorText.Rules());
        AddChild(rules);

        Board = new LeaderboardView("HonorLeaderboard", "Classifiche dell'onore",
            LeaderboardCategory.HonorLifetime, LeaderboardCategory.HonorWeekly);
        AddChild(Board);

        // Fills both cards with waiting text so the tab is readable before any packet arrives.
        Show(null, null);
    }

    /// <summary>
    /// Expose the built cards and the current badge contents to other code without giving access to
    /// the private fields.
    /// </summary>
    internal StatCard RankCard => _rank;
    internal StatCard WeekCard => _week;
    internal Texture2D? RankTexture => _rankIcon.Texture;
    internal string RankTitle => _rankName.Text;

    public void Show(HonorStatePacket? honor, PlayerStatisticsPacket? statistics)
    {
        // Missing statistics fall back to rank id 0, and the icon is hidden whenever
        // RankIcons.Large returns null for the id.
        byte rankId = statistics?.RankId ?? 0;
        _rankIcon.Texture = RankIcons.Large(rankId);
        _rankIcon.Visible = _rankIcon.Texture is not null;
        // With no statistics the name is the waiting text; otherwise it is the catalog name or
        // "Nessun grado" for an unknown id, always upper-cased.
        _rankName.Text = (statistics is null ? "In attesa del server" : HonorText.RankName(rankId)).ToUpperInvariant();

        // A faction position above zero counts as computed, so position 3 of 1250 reads "3ª su
        // 1.250". Zero or below with statistics present means the server has not ranked the player
        // yet.
        string placement = statistics is { FactionPosition: > 0 } s
            ? $"{HonorText.Ordinal(s.FactionPosition)} su {HonorText.Number(s.FactionSize)}"
            : statistics is not null ? "non ancora calcolata" : "in attesa";
        string nextRankName, honorNeeded;
        // If there are no statistics, both fields wait. If TryGetNextRank fails, the player is
        // treated as holding the top rank and a dash replaces the honor needed.
        if (statistics is null)
            nextRankName = honorNeeded = "in attesa";
        else if (HonorCatalog.TryGetNextRank(rankId, out var next))
        {
            nextRankName = next.Name;
            honorNeeded = HonorText.Number(next.MinHonor);
        }
        else
        {
            nextRankName = "grado massimo raggiunto";
            honorNeeded = "—";
        }
        // Lifetime honor comes from the honor packet rather than from statistics, so a row can
        // still read "in attesa" while the others are already filled.
        _rank.SetRows(new[] { ("Onore di sempre", honor is null ? "in attesa" : HonorText.Number(honor.Value.LifetimeHonor)),
                      ("Posizione in fazione", placement),
                      ("Grado successivo", nextRankName),
                      ("Onore richiesto", honorNeeded) });
        _rank.SetNote("Il grado dipende anche dalla posizione nella tua fazione per onore di sempre.");

        // Unwraps the nullable packet into week. Without it, the week card shows a single status
        // row and the method stops here.
        if (honor is not { } week)
        {
            _week.SetRows(new[] { ("Stato", "in attesa del server") });
            return;
        }
        // TitleName returns an empty string for an unknown title id, which is shown as no title
        // this week.
        string title = HonorText.TitleName(week.TitleId);
        _week.SetRows(new[] {
            ("Titolo", title.Length > 0 ? title : "nessuno questa settimana"),
            ("Onore", HonorText.Number(week.WeeklyHonor)),
            ("Posizione", week.WeeklyRank > 0 ? HonorText.Ordinal(week.WeeklyRank) : "fuori classifica"),
            ("Uccisioni · morti", HonorText.Number(week.WeeklyKills) + " · " + HonorText.Number(week.WeeklyDeaths)),
            ("Nuova classifica fra", HonorText.Remaining(week.SecondsToReset)) });
    }

    public override void _Notification(int what)
    {
        // Only resize notifications matter here, and the available width passed on is the
        // section's own.
        if (what == NotificationResized)
            StatCard.FitColumns(_cards, Size.X);
    }
}

/// <summary>Testi e formati dell'onore.</summary>
internal static class HonorText
{
    /// <summary>
    /// Cached culture for "N0" formatting: a period groups thousands and no decimals are shown, so
    /// 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo ItalianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("it-IT");

    public static string TitleName(byte titleId) =>
        HonorCatalog.TryGetTitle(titleId, out var title) ? title.Name : string.Empty;

    /// <summary>
    /// Unknown title ids give white; otherwise the catalog's RGB triple is used with full alpha.
    /// </summary>
    public static Color TitleColor(byte titleId)
    {
        if (!HonorCatalog.TryGetTitle(titleId, out var title))
            return Colors.White;
        var (r, g, b) = HonorCatalog.TitleColor(title);
        return new Color(r, g, b, 1f);
    }

    /// <summary>
    /// Only factions One, Two and Three map to a region. The sector id is the faction's numeric
    /// value times ten plus one, so a value of 2 gives sector 21; any other faction gives a dash.
    /// </summary>
    public static string FactionName(FactionId faction) =>
        faction is FactionId.One or FactionId.Two or FactionId.Three
            ? SpaceMapView.RegionName((SectorId)((byte)faction * 10 + 1))
            : "—";

    public static string Number(long value) => value.ToString("N0", ItalianCulture);

    public static string PilotLevel(int level)
    {
        int max = SharedDataCatalog.Current.MaxPilotLevel;
        // Levels at or above the catalog maximum show the maximum followed by a suffix, so an
        // overshooting value is never printed.
        return level >= max ? Number(max) + " · LIVELLO MASSIMO" : Number(level);
    }

    /// <summary>
    /// Appends the Italian ordinal indicator, so 3 becomes "3ª".
    /// </summary>
    public static string Ordinal(int position) => Number(position) + "ª";

    public static string Remaining(int seconds)
    {
        // Negative input is clamped to zero. From one day up it shows days and hours, so 93784 s
        // gives "1 g 2 h"; below that it shows hours and minutes, so 3700 s gives "1 h 1 min".
        // Leftover seconds are dropped.
        var span = System.TimeSpan.FromSeconds(System.Math.Max(0, seconds));
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays} g {span.Hours} h" : $"{span.Hours} h {span.Minutes} min";
    }

    public static string RankName(byte rankId) =>
        HonorCatalog.TryGetRank(rankId, out var rank) ? rank.Name : "Nessun grado";

    /// <summary>
    /// The loss fraction is shown as a rounded percentage, so 0.25 reads "25 %". The last title's
    /// ToRank is shown as the number of weekly places that earn a title.
    /// </summary>
    public static (string, string)[] Rules() =>
    [
        ("Uccisione", $"{HonorCatalog.KillHonorPerVictimLevel} di onore per livello del nemico"),
        ("Morte", $"chi muore perde il {System.MathF.Round(HonorCatalog.VictimLossFraction * 100f):0} % di quell'onore"),
        ("Stessa fazione", "abbattere un alleato costa onore"),
        ("Senza onore", $"fra compagni, con {HonorCatalog.NoHonorLevelGap} livelli di divario o "
                        + $"per lo stesso pilota entro {HonorCatalog.RepeatCooldownMinutes} minuti"),
        ("Titoli", $"i primi {HonorCatalog.Titles[^1].ToRank} della settimana ricevono un titolo per la settimana dopo"),
        ("Gradi", $"onore di sempre e posizione in fazione, ricalcolati ogni {HonorCatalog.RankRecalcMinutes} minuti"),
    ];

    /// <summary>Nomi localizzati delle categorie di classifica.</summary>
    public static string CategoryName(LeaderboardCategory category) => category switch
    {
        LeaderboardCategory.HonorLifetime => "Onore di sempre",
        LeaderboardCategory.HonorWeekly => "Onore della settimana",
        LeaderboardCategory.Experience => "Esperienza",
        LeaderboardCategory.PvpKills => "Uccisioni PvP",
        LeaderboardCategory.NpcKills => "Alieni distrutti",
        _ => category.ToString(),
    };

    /// <summary>
    /// Column header for the leaderboard value; both honor categories share one header, and unknown
    /// categories get "Valore".
    /// </summary>
    public static string ValueHeader(LeaderboardCategory category) => category switch
    {
        LeaderboardCategory.HonorLifetime or LeaderboardCategory.HonorWeekly => "Onore",
        LeaderboardCategory.Experience => "XP",
        LeaderboardCategory.PvpKills => "Uccisioni",
        LeaderboardCategory.NpcKills => "Alieni",
        _ => "Valore",
    };

    /// <summary>
    /// Builds one feed line from the last honor change. A negative delta is negated and printed
    /// with a Unicode minus, so -40 gives "−40 onore". A suffix is added only for the four listed
    /// reasons, giving for example "Abbattuto da X: −40 onore (stessa fazione)".
    /// </summary>
    public static string Event(HonorStatePacket state, string other)
    {
        string amount = state.LastDelta > 0 ? $"+{Number(state.LastDelta)} onore"
                      : state.LastDelta < 0 ? $"−{Number(-state.LastDelta)} onore" : "nessun onore";
        string outcome = state.LastWasDeath ? $"Abbattuto da {other}" : $"Hai abbattuto {other}";
        string reason = state.LastReason switch
        {
            HonorReason.SameFactionKill => " (stessa fazione)",
            HonorReason.RepeatedVictim => $" (stesso pilota entro {HonorCatalog.RepeatCooldownMinutes} minuti)",
            HonorReason.LevelGap => " (divario di livello)",
            HonorReason.Companion => " (compagno)",
            _ => string.Empty,
        };
        return $"{outcome}: {amount}{reason}";
    }

    /// <summary>
    /// Uses the same sign test as Event: gold for a gain, red for a loss and grey for no change.
    /// </summary>
    public static Color EventColor(HonorStatePacket state) => state.LastDelta > 0
        ? new Color(1f, 0.82f, 0.3f, 1f)
        : state.LastDelta < 0
            ? new Color(1f, 0.45f, 0.4f, 1f)
            : new Color(0.72f, 0.77f, 0.82f, 1f);
}
