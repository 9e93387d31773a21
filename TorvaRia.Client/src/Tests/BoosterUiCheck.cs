/*
 * Checks booster text formatting, reward descriptions and the local booster state in one
 * synchronous pass inside _Initialize. It quits with 0 when all checks pass, or with 1 at the
 * first failure. The state checks cover the countdown, the one-time grant notice, the version
 * counter, the empty server state and the logout reset.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Linq;

namespace TorvaRia.Client.Tests
{
    public partial class BoosterUiCheck : SceneTree
    {
        /// <summary>
        /// Clearing the autoload setting keeps the network service from loading for this offline
        /// check.
        /// </summary>
        public BoosterUiCheck() { ProjectSettings.SetSetting("autoload/NetworkService", default(Variant)); }
        public override void _Initialize()
        {
            try
            {
                // Riquadro e suggerimento: i booster validi, solo quelli
                Check(BoosterText.Hud(Array.Empty<BoosterTimer>()) == string.Empty, "nessun booster");
                BoosterTimer[] active =
                {
                    new BoosterTimer(BoosterKind.Damage, 3252),
                    new BoosterTimer(BoosterKind.Experience, 3840),
                };
                // 3252 s is 54 min 12 s and 3840 s is 1 h 4 min, so hour-long timers gain an hour
                // field.
                Check(BoosterText.Hud(active) == "DANNO 54:12\nXP 1:04:00", "riquadro: " + BoosterText.Hud(active));
                Check(BoosterText.Hint(active).StartsWith("Booster danno +10%: 54:12\nBooster XP +10%: 1:04:00")
                    && BoosterText.Hint(active).EndsWith("Il tempo scorre solo nel mondo."), "suggerimento");
                Check(BoosterText.Granted(BoosterKind.Shield, 3600) == "Booster scudo +25% · +1 h", "avviso: " + BoosterText.Granted(BoosterKind.Shield, 3600));
                // 5400 s is 1 h 30 min; under an hour the hour part is left out, and Clock pads 59
                // s to two minute digits.
                Check(BoosterText.Duration(5400) == "1 h 30 min" && BoosterText.Duration(1800) == "30 min"
                    && BoosterText.Clock(59) == "00:59" && BoosterText.Clock(36000) == "10:00:00", "durate e orologio");

                // Premi della cache e della catena
                Check(BoosterCatalog.TryGet(BoosterKind.Damage, out var boost)
                    && LootTractorEffects.RewardText(boost.RewardId, 60) == "+1 h Booster danno"
                    && DropVisualPool.Describe(boost.RewardId, 60) == "Booster danno (1 h)", "premio della cache: " + LootTractorEffects.RewardText(boost.RewardId, 60));
                Check(MissionChainText.Reward(MissionChainCatalog.Tutorial.Steps.Last().Reward)
                    .EndsWith("+50 Aetherium, +1 h Booster XP"), "premio della catena: " + MissionChainText.Reward(MissionChainCatalog.Tutorial.Steps.Last().Reward));

                // Conto alla rovescia locale
                var state = new ClientBoosterState();
                // Applied at time 100; later readings count down from that instant.
                state.Apply(new BoosterStatePacket(BoosterKind.Damage, 3600, active), 100.0);
                // Damage has 3252 − 60.5 = 3191.5 s left and must report 3192, and XP has 3779.5 s
                // and must report 3780, so half seconds are rounded up.
                var running = state.Active(100.0 + 60.5);
                Check(running.Count == 2 && running[0].Kind == BoosterKind.Damage && running[0].SecondsLeft == 3192
                    && running[1].SecondsLeft == 3780, $"conto alla rovescia: {running[0].SecondsLeft}");
                // At exactly 3252 s the damage timer drops out. Far past expiry, SecondsLeft
                // reports 0, not a negative value.
                Check(state.Active(100.0 + 3252).Count == 1 && state.SecondsLeft(BoosterKind.Damage, 9999.0) == 0,
                    "booster scaduto in locale");

                // Avviso una sola volta
                Check(state.TryTakeGrant(out var kind, out var seconds) && kind == BoosterKind.Damage && seconds == 3600
                    && !state.TryTakeGrant(out _, out _), "avviso una volta");

                // Lo stato vuoto del server cancella tutto
                var version = state.Version;
                state.Apply(new BoosterStatePacket(BoosterKind.None, 0, Array.Empty<BoosterTimer>()), 200.0);
                // An empty packet clears the timers and any pending grant, and still raises
                // Version by exactly one.
                Check(state.Active(200.0).Count == 0 && !state.TryTakeGrant(out _, out _)
                    && state.Version == version + 1, "stato vuoto dal server");

                // Reset al logout: nessun booster
                state.Apply(new BoosterStatePacket(BoosterKind.Shield, 60, new[] { new BoosterTimer(BoosterKind.Shield, 60) }), 0.0);
                // Reset must drop both the timer and the pending shield grant just applied.
                state.Reset();
                Check(state.Active(0.0).Count == 0 && !state.TryTakeGrant(out _, out _), "reset al logout");

                GD.Print("PASS booster ui: riquadro e suggerimento, conto alla rovescia locale, avviso una volta, premi di cache e catena");
                Quit(0);
            }
            catch (Exception error)
            {
                GD.PushError($"FAIL booster ui: {error}");
                Quit(1);
            }
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }
}
