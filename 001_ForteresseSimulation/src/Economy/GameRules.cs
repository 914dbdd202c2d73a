/*
 * Applies the outcome of a raid to a player profile and simulates visits to the player's published
 * castle. PlanRaid records every reward input before the fight: attempt number, shield state, XP
 * rates, drops, chest extractors and domain plans. ApplyRaid then pays from that plan and from the
 * finished RaidSimulation, and LootCalculator sets the Eclats taken. SimulateVisits runs seeded
 * bot raids against the published castle, moves Eclats, renown and essence, and keeps a capped
 * defense log. Publish freezes a copy of a draft as the castle others attack.
 */
using System;
using System.Collections.Generic;
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// Apply Rules - the only writer of game state. Given a raid result, the castle
/// and the profile, mutates the profile and tells you what happened (for the UI).
///
/// A record is the best SPEED-RUN: the fastest victory in a castle sets your best time.
/// </summary>
public static class GameRules
{
    /// <summary>Rooms Cleared: the room count on a victory, else what was reached.</summary>
    public static int RoomsCleared(RaidSimulation sim) =>
        sim.Status == RaidStatus.Victory ? sim.RoomCount : sim.Stats.RoomsCleared;

    /// <summary>
    /// Reads the profile without changing it, and fixes the reward inputs from the state before the
    /// raid. A plan built now and applied later still pays by these values, even if the record or
    /// the shield has changed since.
    /// </summary>
    public static RaidRewardPlan PlanRaid(PlayerProfile profile, CastleData castle,
        NpcDefender defender, RaidSetup setup, DateTime nowUtc, PlayerProfile? owner = null)
    {
        // TryGetValue instead of RecordFor, so planning never adds an empty record for a castle
        // the player has only looked at.
        var hadRecord = profile.Records.TryGetValue(PlayerProfile.RecordKey(castle), out var existing);
        var record = hadRecord ? existing! : new CastleRecord();
        var loot = GameContent.Current.Loot;
        // The drop level depends on the castle and on the hero level in the setup, not on the
        // profile's current level.
        var dropLevel = RaidSimulation.DropLevelFor(castle, setup.HeroLevel);
        bool shielded = profile.IsShielded(castle.Id, nowUtc);
        return new RaidRewardPlan
        {
            DefenderStock = defender.Stock,
            DefenderLevel = defender.Level,
            AttackerLevel = profile.Raider.Level,
            AttemptNumber = record.Attempts + 1,
            ShieldActive = shielded,
            XpVictory = loot.RaiderWinBase + loot.RaiderWinPerRoom * castle.RoomCount,
            XpLossBase = loot.RaiderLossBase,
            XpLossPerRoom = loot.RaiderLossPerRoom,
            CrownsOnVictory = GameContent.Current.CosmeticRules.CrownsPerVictory,
            DropLevel = dropLevel,
            Drops = Forge.PlanDrops(setup.Seed, castle, dropLevel, setup.HeroClass),
            Buildings = owner != null ? Domain.BreakPlan(owner, nowUtc)
                                      : new System.Collections.Generic.Dictionary<string, DomainLoot>(),
            Chests = owner != null ? Domain.ChestPlan(owner, nowUtc)
                                      : new System.Collections.Generic.Dictionary<string, DomainLoot>(),
            ChestExtractors = Forge.RollChestExtractors(setup.Seed)
        };
    }

    /// <summary>
    /// Builds the plan from the simulation's own setup at apply time, then applies it in one step.
    /// </summary>
    public static RaidRewardSummary ApplyRaid(PlayerProfile profile, CastleData castle,
        NpcDefender defender, RaidSimulation sim, DateTime nowUtc)
    {
        return ApplyRaid(profile, castle, PlanRaid(profile, castle, defender, sim.Setup, nowUtc), sim, nowUtc);
    }

    /// <summary>
    /// Mutates the profile: attempt count, Eclats, victories, record, shield, XP, power stones,
    /// crowns, found items and extractors. It returns a summary of the changes for display.
    /// </summary>
    public static RaidRewardSummary ApplyRaid(PlayerProfile profile, CastleData castle,
        RaidRewardPlan plan, RaidSimulation sim, DateTime nowUtc)
    {
        var record = profile.RecordFor(castle);
        record.Attempts++;

        bool victory = sim.Status == RaidStatus.Victory;
        // On a victory this is the castle's full room count, even if the stats counted fewer
        // rooms.
        int cleared = RoomsCleared(sim);

        // The loot uses the defender stock, levels, attempt number and shield flag frozen in the
        // plan, not the current profile state.
        var loot = LootCalculator.Compute(plan.DefenderStock, plan.DefenderLevel, plan.AttackerLevel,
            victory, cleared, castle.RoomCount, plan.AttemptNumber, plan.ShieldActive);

        // AttackerGain is the Eclats taken plus the system bonus on top of them.
        profile.Eclats += loot.AttackerGain;

        bool newRecord = false;
        // Example: BestTicks is 900 and this victory ends at tick 850, so 850 becomes the record.
        // A stored 0 means never beaten, so any first victory sets it.
        if (victory)
        {
            record.Victories++;
            profile.TotalVictories++;
            // Lowest tick = fastest. A record is mastery made visible.
            if (record.BestTicks == 0 || sim.Tick < record.BestTicks)
            {
                newRecord = true;
                record.BestTicks = sim.Tick;
            }
            // Each victory restarts the shield for this castle id from nowUtc, so the next
            // PlanRaid on it sees a shield and applies ShieldRate.
            profile.ShieldsUntilUtc[castle.Id] = nowUtc + LootCalculator.ShieldDuration;
        }

        profile.TotalRaids++;

        int xpGained = plan.Xp(victory, cleared);
        // The XP is capped at Curves.MaxLevel. Any XP past the cap comes back as power stones,
        // which count toward both the spendable total and the lifetime total.
        var (levelsGained, stonesGained) = profile.Raider.AddCapped(xpGained, Curves.MaxLevel, GameContent.Current.Progression.StoneXp);
        profile.PowerStones += stonesGained;
        profile.PowerStonesEarned += stonesGained;

        // Crowns are paid only on a victory.
        int crowns = victory ? plan.CrownsOnVictory : 0;
        profile.Couronnes += crowns;
        // Collect is called on defeats too. It gets the plan and the simulation and decides what
        // was found.
        var found = Forge.Collect(profile, sim, plan, nowUtc);
        // The planned chest extractors are paid only on a victory.
        int chestGain = victory ? plan.ChestExtractors : 0;
        profile.Extractors += chestGain;

        return new RaidRewardSummary
        {
            Victory = victory,
            Ticks = sim.Tick,
            AttemptNumber = plan.AttemptNumber,
            Loot = loot,
            XpGained = xpGained,
            LevelsGained = levelsGained,
            NewRecord = newRecord,
            ShieldWasActive = plan.ShieldActive,
            Found = found,
            ChestExtractors = chestGain,
            PowerStonesGained = stonesGained,
            CrownsGained = crowns
        };
    }

    /// <summary>
    /// Daily Defense: OTHER players - here seeded NPCs - come to take Eclats.
    /// Same loot rule as a real raid.
    /// </summary>
    public static List<DefenseLogEntry> SimulateVisits(PlayerProfile profile, int count, ulong seed, DateTime nowUtc)
    {
        // Visits need a published castle. Without one this throws InvalidOperationException before
        // the profile is touched.
        var castle = profile.Published ?? throw new InvalidOperationException("Aucun château publié.");
        // One seeded generator feeds every draw in order: bot roll, level offset, simulation seed,
        // then visitor name. Changing that order changes every visit for the same seed.
        var rng = new DetRandom(seed);
        var log = new List<DefenseLogEntry>();

        for (int i = 0; i < count; i++)
        {
            // Rolls 0 to 34 pick Beginner, 35 to 74 Average, and 75 and up Expert.
            var profileRoll = rng.Next(100);
            var bot = profileRoll < 35 ? BotProfile.Beginner
                : profileRoll < 75 ? BotProfile.Average
                : BotProfile.Expert;

            var loot = GameContent.Current.Loot;
            // The bot's level is the castle level moved by rng.Range(-1, 2), and never below 1.
            int attackerLevel = Math.Max(1, castle.Level + rng.Range(-1, 2));
            var result = CastleSimulator.RunOnce(castle, bot, attackerLevel, rng.NextULong());

            var entry = new DefenseLogEntry
            {
                Utc = nowUtc,
                Attacker = VisitorNames[rng.Next(VisitorNames.Length)] + " (" + bot.Name + ")",
                AttackerLevel = attackerLevel,
                Defended = !result.Victory,
                RoomsReached = result.RoomsReached
            };

            // A bot victory means the defense failed. Only then does the player lose Eclats, get
            // pillaged and gain a shield.
            if (result.Victory)
            {
                bool shielded = profile.IsShielded(castle.Id, nowUtc);
                // Uses the same loot rule as a real raid: the profile's Eclats is the stock, and
                // it counts as a full clear on a first attempt, with the shield state at the time
                // of the visit.
                var visitLoot = LootCalculator.Compute(profile.Eclats, castle.Level, attackerLevel, true,
                    castle.RoomCount, castle.RoomCount, 1, shielded);
                // Taken is clamped to the exposed treasure, and the exposed treasure is never more
                // than the stock, so Eclats stays at zero or above.
                profile.Eclats -= visitLoot.Taken;
                entry.EclatsLost = visitLoot.Taken;
                // The domain is pillaged as well.
                var domainLost = Domain.PillageAll(profile, nowUtc);
                entry.DomainEclatsLost = domainLost.Eclats;
                entry.DomainEssenceLost = domainLost.Essence;
                entry.EclatsEarned = loot.DefenseLossEclats;
                entry.RenownEarned = loot.DefenseLossRenown;
                // The shield is set after this visit's loot, so it only reduces the visits that
                // follow in the same loop.
                profile.ShieldsUntilUtc[castle.Id] = nowUtc + LootCalculator.ShieldDuration;
            }
            else
            {
                entry.EclatsEarned = loot.DefenseWinEclats;
                entry.RenownEarned = loot.DefenseWinRenown;
            }

            // Both branches get defense Eclats and renown, so the player is still paid after
            // losing a defense.
            profile.Eclats += entry.EclatsEarned;
            profile.Architect.Add(entry.RenownEarned);
            // The essence depends on whether the bot's raid ended by death.
            entry.EssenceEarned = CastleProgress.DefenseEssence(result.Reason == DefeatReason.Death);
            CastleProgress.AddEssence(profile, entry.EssenceEarned);
            log.Add(entry);
            // The profile log keeps the newest entries first, while the returned list keeps the
            // order in which the visits were simulated.
            profile.DefenseLog.Insert(0, entry);
        }

        // The profile keeps only the 50 newest entries. The trim runs after the loop, so one call
        // with more than 50 visits still returns them all.
        if (profile.DefenseLog.Count > 50)
            profile.DefenseLog.RemoveRange(50, profile.DefenseLog.Count - 50);

        return log;
    }

    private static readonly string[] VisitorNames =
        ["Brunehaut", "Ysolde", "Gauvain", "Mélisende", "Tancrède", "Aliénor", "Perceval", "Ermengarde", "Bohémond", "Clothilde", "Enguerrand", "Sibylle"];

    /// <summary>
    /// Publishes a clone, so later edits to the draft do not change the castle that visitors
    /// attack.
    /// </summary>
    public static CastleData Publish(PlayerProfile profile, CastleData draft, DateTime? nowUtc = null)
    {
        // Bring the domain's production up to date before publishing.
        Domain.ProduceAll(profile, nowUtc ?? DateTime.UtcNow);
        var published = draft.Clone();
        published.Author = profile.Name;
        // Republishing the same castle id adds one to the previous version. A new id starts at 1:
        // a draft with the published id at version 3 becomes version 4.
        published.Version = (profile.Published?.Id == draft.Id ? profile.Published.Version : 0) + 1;

        bool first = profile.Published == null;
        profile.Published = published;
        // The draft keeps the published version number so the two stay matched.
        draft.Version = published.Version;

        // FirstPublishRenown is paid once, when the profile had nothing published before.
        if (first)
            profile.Architect.Add(GameContent.Current.Loot.FirstPublishRenown);

        return published;
    }
}
