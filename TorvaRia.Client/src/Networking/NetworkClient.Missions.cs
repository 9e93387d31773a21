using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

/// <summary>Uno stato di lettura, non uno stato di gioco.</summary>
public readonly record struct MissionTrackState(
    MissionTrack Track,
    MissionTrackPhase Phase,
    MissionChain? Chain,
    MissionChainStatePacket? State)
{
    public bool IsRunning => Phase == MissionTrackPhase.Running;

    /// <summary>Il progresso da mostrare, oppure <c>null</c> se la catena non e' in corso.
    /// Una catena finita o disponibile non ha una posizione: mostrarle quella vecchia
    /// direbbe il falso, cioe' che una missione gia' chiusa sta ancora girando.</summary>
    public MissionChainStatePacket? RunningState => IsRunning ? State : null;

    /// <summary>
    /// Only while running. State.Step is used directly as the index into Chain.Steps.
    /// </summary>
    public MissionStep? CurrentStep => IsRunning && Chain is not null && State is not null ? Chain.Steps[State.Value.Step] : null;

    /// <summary>Dagli stati salvati localmente. Una catena vinta si riconosce dal passo
    /// completato, una in corso dal passo raggiunto.</summary>
    public static MissionTrackState Resolve(MissionTrack track, IReadOnlyDictionary<byte, MissionChainStatePacket> states)
    {
        if (states.Count == 0)
            return new(track, MissionTrackPhase.Waiting, null, null);

        MissionChain? running = null;
        MissionChain? finished = null;
        MissionChainStatePacket? runningState = null;
        MissionChainStatePacket? finishedState = null;

        // Chains are walked in catalog order, so when several match, the last running one and the
        // last finished one are kept. Running beats finished.
        foreach (var chain in MissionChainCatalog.ChainsOf(track))
        {
            if (!states.TryGetValue(chain.Id, out var state))
                continue;

            // A step below CompletedStep means the chain is in progress. Equal or above means it
            // was won.
            if (state.Step < chain.CompletedStep)
            {
                running = chain;
                runningState = state;
            }
            else
            {
                finished = chain;
                finishedState = state;
            }
        }

        if (running is not null)
            return new(track, MissionTrackPhase.Running, running, runningState);
        // A finished chain with a successor makes that successor Next, with no state. Only
        // without a successor is the track Finished.
        if (finished is not null)
            return MissionChainCatalog.TryGetNext(finished.Id, out var nextChain)
                ? new(track, MissionTrackPhase.Next, nextChain, null)
                : new(track, MissionTrackPhase.Finished, finished, finishedState);
        return MissionChainCatalog.TryGetFirst(track, out var firstChain)
            ? new(track, MissionTrackPhase.Next, firstChain, null)
            : new(track, MissionTrackPhase.Waiting, null, null);
    }

    /// <summary>Ricostruisce una sola catena dallo stato che arriva insieme a un cambio di
    /// catena.</summary>
    public static MissionTrackState Resolve(MissionTrack track, MissionChainStatePacket? state)
    {
        var states = new Dictionary<byte, MissionChainStatePacket>();
        // A null state leaves the dictionary empty, so Resolve returns the Waiting phase.
        if (state is { } chainState) states[chainState.ChainId] = chainState;
        return Resolve(track, states);
    }
}

public sealed partial class NetworkClient
{
    private static readonly Dictionary<byte, MissionChainStatePacket> EmptyMissionStates =
        new Dictionary<byte, MissionChainStatePacket>();
}
