/*
 * Replays a castle with bot heroes and condenses the runs into a balance report. RunOnce drives
 * one raid to its end and copies its stats out. Analyse runs the three profiles with derived
 * seeds, then tallies deaths per room and per cause and adds warnings. The report's rates, score
 * and label are recomputed from Runs on each read.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Ai;

/// <summary>
/// Snapshot of one finished raid, with the damage array cloned so it does not share the
/// simulation's array.
/// </summary>
public sealed class BotRunResult
{
    public BotSkill Skill { get; init; }
    public bool Victory { get; init; }
    public int Ticks { get; init; }
    public DefeatReason Reason { get; init; }
    /// <summary>
    /// -1 means no death room was recorded, and Analyse ignores any value outside the room range.
    /// </summary>
    public int DeathRoom { get; init; } = -1;
    public Forteresse.Simulation.Maths.FixVec2 DeathPos { get; init; }
    public string? DeathCause { get; init; }
    public int RoomsReached { get; init; }
    public int[] DamagePerRoom { get; init; } = [];
    public int MonstersKilled { get; init; }
}

public sealed class ProfileSummary
{
    public BotSkill Skill { get; init; }
    public int Runs { get; init; }
    public int Victories { get; init; }
    /// <summary>
    /// Integer division truncates, so 2 wins out of 3 runs gives 66, and zero runs gives 0 rather
    /// than dividing by zero.
    /// </summary>
    public int SuccessPercent => Runs == 0 ? 0 : Victories * 100 / Runs;
    public double AverageVictorySeconds { get; init; }
}

public sealed class ValidationReport
{
    public List<BotRunResult> Runs { get; } = [];
    public List<ProfileSummary> Profiles { get; } = [];
    public int[] DeathsPerRoom { get; init; } = [];
    public Dictionary<string, int> DeathCauses { get; } = [];
    public List<string> Warnings { get; } = [];
    public bool ExpertCleared => Runs.Any(r => r.Skill == BotSkill.Expert && r.Victory);
    /// <summary>
    /// Share of lost runs across all profiles, truncated, so 7 wins in 30 runs gives 100 - 23 = 77.
    /// </summary>
    public int ChallengeScore => Runs.Count == 0
        ? 0
        : 100 - Runs.Count(r => r.Victory) * 100 / Runs.Count;

    public string DifficultyLabel
    {
        get
        {
            return ChallengeScore switch
            {
                >= 90 => "Cauchemar",
                >= 70 => "Redoutable",
                >= 45 => "Difficile",
                >= 20 => "Moyen",
                _ => "Facile"
            };
        }
    }
}

public static class CastleSimulator
{
    /// <summary>
    /// The same seed goes to both the raid setup and the bot, and the bot picks an input each step
    /// until the raid leaves the Running state.
    /// </summary>
    public static BotRunResult RunOnce(CastleData castle, BotProfile profile, int heroLevel, ulong seed)
    {
        var sim = new RaidSimulation(new RaidSetup { Castle = castle, HeroLevel = heroLevel, Seed = seed });
        var bot = new HeroBot(profile, seed);
        while (sim.Status == RaidStatus.Running)
            sim.Step(bot.Decide(sim));

        return new BotRunResult
        {
            Skill = profile.Skill,
            Victory = sim.Status == RaidStatus.Victory,
            Ticks = sim.Tick,
            Reason = sim.Reason,
            DeathRoom = sim.Stats.DeathRoom,
            DeathPos = sim.Stats.DeathPos,
            DeathCause = sim.Stats.DeathCause,
            RoomsReached = sim.Stats.RoomsVisited,
            DamagePerRoom = (int[])sim.Stats.DamageTakenPerRoom.Clone(),
            MonstersKilled = sim.Stats.MonstersKilled
        };
    }

    public static ValidationReport Analyse(CastleData castle,
        int? runsPerProfile = null, ulong seed = 1, int? heroLevel = null)
    {
        // Omitted arguments fall back to the content's run count and the castle's own level.
        int n = runsPerProfile ?? GameContent.Current.BotRunsPerProfile;
        int lv = heroLevel ?? castle.Level;
        var report = new ValidationReport { DeathsPerRoom = new int[castle.RoomCount] };

        foreach (var profile in new[] { BotProfile.Beginner, BotProfile.Average, BotProfile.Expert })
        {
            var runs = new List<BotRunResult>();
            for (int i = 0; i < n; i++)
            {
                // Each run gets a distinct seed, so seed 1 on run 2 gives 7919 + 62 + 1000 times
                // the skill's numeric value.
                ulong runSeed = seed * 7919UL + (ulong)(i * 31 + (int)profile.Skill * 1000);
                runs.Add(RunOnce(castle, profile, lv, runSeed));
            }
            report.Runs.AddRange(runs);
            var wins = runs.Where(r => r.Victory).ToList();
            // Ticks become seconds at 30 per second, and a profile with no wins averages 0.
            report.Profiles.Add(new ProfileSummary
            {
                Skill = profile.Skill,
                Runs = runs.Count,
                Victories = wins.Count,
                AverageVictorySeconds = wins.Count == 0
                    ? 0
                    : wins.Average(r => r.Ticks) / (double)RaidSimulation.TicksPerSecond
            });
        }

        foreach (var run in report.Runs)
        {
            if (run.DeathRoom >= 0 && run.DeathRoom < report.DeathsPerRoom.Length)
                report.DeathsPerRoom[run.DeathRoom]++;
            if (run.DeathCause is not null)
                report.DeathCauses[run.DeathCause] = report.DeathCauses.GetValueOrDefault(run.DeathCause) + 1;
        }

        if (!report.ExpertCleared)
        {
            // Ties go to the lowest room index, and with no recorded deaths the message names room
            // 1.
            int worstRoom = Array.IndexOf(report.DeathsPerRoom, report.DeathsPerRoom.Max());
            // A single Expert timeout is enough to choose the time-limit message over the
            // deadliest-room one.
            bool expertTimedOut = report.Runs.Any(r => r.Skill == BotSkill.Expert && r.Reason == DefeatReason.Timeout);
            report.Warnings.Add(expertTimedOut
                ? "Aucun profil Expert n'a franchi la porte du donjon dans le temps imparti."
                : $"Aucun profil Expert n'a terminé le château. Salle la plus meurtrière : {worstRoom + 1}.");
        }

        int totalDeaths = report.DeathsPerRoom.Sum();
        // Flags a room holding at least 70% of at least 4 deaths, so 5 of 7 passes since 500 >=
        // 490. The final room index is not examined.
        for (int i = 0; i < report.DeathsPerRoom.Length - 1; i++)
            if (totalDeaths >= 4 && report.DeathsPerRoom[i] * 100 >= totalDeaths * 70)
                report.Warnings.Add($"Salle {i + 1} : {report.DeathsPerRoom[i]} morts sur {totalDeaths}. Les morts sont très concentrées.");

        return report;
    }
}
