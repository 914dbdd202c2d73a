/*
 * Carries a raid's end state from the simulation to the rest of the application as init-only
 * properties, so it is filled once when built and not changed afterwards. It groups the final
 * result, the rewards, the replay with its check, the finished simulation and the server-side
 * finish data.
 */
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;

namespace Forteresse.Client;

/// <summary>
/// Résultat d'un raid pour l'application : le requérant, l'état final, les récompenses et le
/// chemin du replay.
/// </summary>
public sealed class RaidOutcome
{
    public RaidRequest Request { get; init; }
    public RaidStatus Status { get; init; }
    public DefeatReason Reason { get; init; }
    public int Ticks { get; init; }
    public RaidStats Stats { get; init; }
    /// <summary>
    /// The hero's health when the raid ended, kept apart from the finished simulation.
    /// </summary>
    public int HeroHp { get; init; }
    public int HeroMaxHp { get; init; }

    /// <summary>Le replay du raid.</summary>
    public RaidReplay Replay { get; init; }

    /// <summary>Verdict de l'auto-relecture : la simulation a-t-elle reproduit le résultat ?</summary>
    public ReplayVerdict Verdict { get; init; }

    public RaidRewardSummary Rewards { get; init; }
    public string ReplayPath { get; init; }

    /// <summary>La simulation terminée.</summary>
    public RaidSimulation Sim { get; init; }

    /// <summary>La déclaration de fin serveur.</summary>
    public RaidFinishRequest Finish { get; init; }

    /// <summary>Motif de rejet du raid.</summary>
    public string Rejected { get; init; }
}
