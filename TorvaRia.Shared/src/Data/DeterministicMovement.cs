/*
 * Computes where an entity moving in a straight line at constant speed is at a given time, using
 * only the start point, target, speed and start time. Any caller with the same vector and time
 * therefore gets the same position. Speed is capped by a shared constant read when the type
 * initializes.
 */
using System.Numerics;
using System.Text.Json;

namespace TorvaRia.Shared.Data;

public readonly record struct MovementVector(
    float StartX,
    float StartY,
    float TargetX,
    float TargetY,
    float Speed,
    long StartTimeMs);

public static class DeterministicMovement
{
    /// <summary>
    /// Read from the shared data constants when the type first initializes. Requested speeds above
    /// it are reduced to it.
    /// </summary>
    public static readonly float HardSpeedCap =
        SharedDataCatalog.Current.Constants
            .GetProperty("HARD_SPEED_CAP")
            .GetSingle();

    public static Vector2 GetDeterministicPosition(
        MovementVector move, long currentTimeMs)
    {
        if (!float.IsFinite(move.StartX) ||
            !float.IsFinite(move.StartY) ||
            !float.IsFinite(move.TargetX) ||
            !float.IsFinite(move.TargetY) ||
            !float.IsFinite(move.Speed) || move.Speed < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(move));
        }
        // The deltas and the distance use double to limit rounding before the result is narrowed
        // back to float.
        double
            deltaX = (double)move.TargetX - move.StartX,
            deltaY = (double)move.TargetY - move.StartY,
            distance =
                Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        Vector2 target = new(move.TargetX, move.TargetY);
        // A start and target within 0.01 units of each other count as arrived, which avoids
        // dividing by a near-zero distance.
        if (distance <= 0.01D)
        {
            return target;
        }
        double speed = Math.Min(move.Speed, HardSpeedCap);
        if (speed <= 0D ||
            currentTimeMs <= move.StartTimeMs)
        {
            return new Vector2(move.StartX, move.StartY);
        }
        // Example: start (0,0), target (10,0), speed 5 and 1000 ms elapsed give 5 units travelled
        // and progress 0.5, so the position is (5,0).
        double
            elapsedSeconds =
                ((double)currentTimeMs - move.StartTimeMs) / 1000D,
            travelled = speed * elapsedSeconds;
        if (travelled >= distance)
        {
            return target;
        }
        double progress = travelled / distance;
        return new Vector2(
            (float)(move.StartX + deltaX * progress),
            (float)(move.StartY + deltaY * progress));
    }
}
