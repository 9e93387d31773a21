/*
 * Tracks radiation exposure from server packets against a caller-supplied clock in seconds. Each
 * in-radiation packet stores the interval, damage and absolute next pulse time; a packet saying
 * the player is outside clears everything.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Radiation exposure from the server RadiationField stream.</summary>
public sealed class ClientRadiationState
{
    private double _nextPulseAtSeconds;

    public bool InRadiation { get; private set; }
    public double PulseIntervalSeconds { get; private set; }
    public float PulseHullDamage { get; private set; }
    public ulong PulsesReceived { get; private set; }

    public double SecondsToNextPulse(double nowSeconds)
    {
        // Written as a negated comparison so a NaN time also yields 0. A past-due pulse gives 0,
        // never a negative value.
        if (!InRadiation || !(_nextPulseAtSeconds > nowSeconds))
            return 0;
        return _nextPulseAtSeconds - nowSeconds;
    }

    public void Apply(RadiationStatePacket packet, double nowSeconds)
    {
        if (!packet.InRadiation)
        {
            Reset();
            return;
        }

        // Counts consecutive in-radiation packets, restarting at 1 after the player has left
        // radiation.
        PulsesReceived = InRadiation ? PulsesReceived + 1UL : 1UL;
        InRadiation = true;
        PulseIntervalSeconds = packet.PulseIntervalMilliseconds / 1000.0;
        PulseHullDamage = packet.PulseHullDamage;
        // Turns the relative delay into an absolute time: now 10 s with 1500 ms gives 11.5 s.
        _nextPulseAtSeconds = nowSeconds + packet.NextPulseMilliseconds / 1000.0;
    }

    public void Reset()
    {
        InRadiation = false;
        PulseIntervalSeconds = 0d;
        PulseHullDamage = 0f;
        PulsesReceived = 0;
        _nextPulseAtSeconds = 0d;
    }
}
