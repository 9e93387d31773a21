/*
 * Picks the respawn button's text, status line and colour from a respawn quote plus pending and
 * can-request flags. The NetworkClient overload gathers those values and delegates to the explicit
 * one. A pending request wins over the wait timer, which wins over the paid or free label. Style
 * records the applied kind in node metadata, so the theme is rebuilt only when paid switches to
 * free or back.
 */
using System;
using System.Globalization;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>The respawn button's text, status line and style: pending, waiting out the timer, paid or free.</summary>
internal static class RespawnButtonView
{
    internal const string PendingText = "RINASCITA IN CORSO…";
    internal const string PendingStatus = "In attesa della stazione.";
    internal const string PaidStatus = "La rinascita alla base costa Aetherium; scafo e scudo tornano pieni.";
    private const string StyleMeta = "dgw_respawn_style";

    internal static string PaidText(uint cost) =>
        "RINASCI · " + cost.ToString("N0", CultureInfo.GetCultureInfo("it-IT")) + " AET";

    internal static string FreeText(RespawnFreeReason reason) =>
        reason == RespawnFreeReason.Premium ? "RINASCI · GRATIS · PREMIUM" : "RINASCI · GRATIS";

    internal static string WaitText(double secondsLeft)
    {
        // Rounds up and clamps negatives to zero: 61.2 s becomes 62 and shows 1:02.
        var total = (int)Math.Ceiling(Math.Max(0d, secondsLeft));
        return $"RINASCI TRA {total / 60}:{total % 60:00}";
    }

    internal static string WaitStatus(int cost) =>
        $"Non hai i {cost} AET della rinascita: alla fine dell'attesa rinasci gratis.";

    internal static void Refresh(Button button, Label status, NetworkClient client, string? riftHint,
        string idleStatus) =>
        Refresh(button, status,
            client.TryGetLocalRespawnQuote(out var quote) ? quote : (NetworkClient.LocalRespawnQuote?)null,
            client.HasPendingRespawnRequest, client.CanRequestRespawn, riftHint, idleStatus);

    internal static void Refresh(Button button, Label status, NetworkClient.LocalRespawnQuote? quote,
        bool pending, bool canRequest, string? riftHint, string idleStatus)
    {
        // With no quote or a zero cost, the button is styled and labelled as free.
        var paid = quote is { CostAetherium: not 0u };
        var waiting = quote is { IsWaiting: true };
        Style(button, paid);
        // Enabled state follows canRequest alone, even while a request is pending.
        button.Disabled = !canRequest;
        if (pending)
        {
            button.Text = PendingText;
            status.Text = PendingStatus;
            return;
        }

        if (waiting)
        {
            button.Text = WaitText(quote!.Value.WaitSecondsLeft);
            // The shortfall message quotes the rules' cost constant, not the quote's
            // CostAetherium.
            status.Text = WaitStatus(RespawnRules.CostAetherium);
            return;
        }

        button.Text = paid ? PaidText(quote!.Value.CostAetherium) : FreeText(quote?.FreeReason ?? default);
        // A rift hint, when present, replaces both the paid and the idle status.
        status.Text = riftHint ?? (paid ? PaidStatus : idleStatus);
    }

    private static void Style(Button button, bool paid)
    {
        var kind = paid ? "paid" : "free";
        // Skips restyling when the stored kind already matches, so repeated refreshes leave the
        // overrides untouched.
        if (button.HasMeta(StyleMeta) && button.GetMeta(StyleMeta).AsString() == kind)
            return;
        HudStyle.ApplyButton(button, paid ? HudStyle.Amber : HudStyle.Accent, 14);
        if (paid)
            button.AddThemeColorOverride("font_color", HudStyle.Amber);
        button.SetMeta(StyleMeta, kind);
    }
}
