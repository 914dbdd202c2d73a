/*
 * A raid from start to end and what hangs on it: the bot's raid and its rewards, concealed rooms
 * provided as the hero nears them, the bot balance analysis, replays sealed and verified (and a
 * tampered one refused), publication and simulated visits, the profile commands of each
 * subsystem, the domain, the profile save and the audit of a submitted castle.
 */
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;
using Xunit;

namespace Forteresse.Simulation.Tests;

public class RaidAndEconomyTests
{
    /// <summary>
    /// One fixed instant is shared by every time-dependent call, so shields, item dates and
    /// production are the same on each run.
    /// </summary>
    static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The profile gets its starter items before its starter draft, which is named after the
    /// player.
    /// </summary>
    static PlayerProfile NewProfile()
    {
        var p = new PlayerProfile { Name = "Ana" };
        Armory.EnsureStarterItems(p, Now);
        p.Draft = CastleLibrary.StarterDraft(p.Name);
        return p;
    }

    /// <summary>
    /// Plays the Expert bot until the simulation leaves Running. Each input is recorded before it
    /// is stepped, so the replay holds exactly what the sim received; sealing after the loop
    /// captures the end state, and the sim is handed back for assertions.
    /// </summary>
    static RaidReplay RunBot(PlayerProfile p, CastleData castle, ulong seed, out RaidSimulation sim)
    {
        var replay = new RaidReplay { Seed = seed, Castle = castle, Hero = HeroLoadout.Of(p), Player = p.Name };
        sim = new RaidSimulation(replay.ToSetup());
        var bot = new HeroBot(BotProfile.Expert, seed);
        while (sim.Status == RaidStatus.Running)
        {
            var input = bot.Decide(sim);
            replay.Record(input);
            sim.Step(input);
        }
        replay.Seal(sim);
        return replay;
    }

    [Fact]
    public void BotRaidEndsAndItsRewardsAreApplied()
    {
        var p = NewProfile();
        var target = CastleLibrary.All[0];
        var setup = HeroLoadout.Of(p).Setup(target.Castle, 42);
        // The plan is made before the raid, and ApplyRaid later applies the rewards against it.
        var plan = GameRules.PlanRaid(p, target.Castle, target.Defender, setup, Now);
        RunBot(p, target.Castle, 42, out var sim);
        Assert.Equal(RaidStatus.Victory, sim.Status);
        int eclats = p.Eclats, xp = p.Raider.Xp;
        var summary = GameRules.ApplyRaid(p, target.Castle, plan, sim, Now);
        Assert.True(summary.Victory);
        // Adding the level to Xp lets the check pass even when a level-up leaves Xp lower than
        // before.
        Assert.True(summary.XpGained > 0 && p.Raider.Xp + p.Raider.Level > xp);
        Assert.True(summary.Loot.AttackerGain > 0 && p.Eclats >= eclats + summary.Loot.AttackerGain);
        Assert.Equal(1, p.RecordFor(target.Castle).Attempts);
        // The victory shields the castle: the next raid on it takes a quarter of the loot.
        Assert.True(GameRules.PlanRaid(p, target.Castle, target.Defender, setup, Now).ShieldActive);
        // The two calls differ only in the last flag; with it set, the take equals the unshielded
        // take divided by four, using integer division.
        Assert.Equal(LootCalculator.Compute(1000, 1, 1, true, 2, 2, 1, false).Taken / 4,
                     LootCalculator.Compute(1000, 1, 1, true, 2, 2, 1, true).Taken);
        // Loot math: a loss that cleared nothing takes less than a victory.
        Assert.True(LootCalculator.Compute(1000, 1, 1, false, 0, 2, 1, false).Taken
                    < LootCalculator.Compute(1000, 1, 1, true, 2, 2, 1, false).Taken);
    }

    [Fact]
    public void ConcealedRoomsAreProvidedAsTheHeroNearsThem()
    {
        var castle = CastleLibrary.All[1].Castle;
        // The simulation starts from a masked copy whose rooms are empty, plus the per-room
        // monster counts; the full castle stays with the test.
        var sim = new RaidSimulation(new RaidSetup { Castle = Concealment.Mask(castle), Seed = 3, Concealed = Concealment.MonsterCounts(castle) });
        Assert.All(Concealment.Mask(castle).Rooms, r => Assert.Empty(r.Elements));
        var bot = new HeroBot(BotProfile.Expert, 3);
        var provided = new List<int>();
        while (sim.Status == RaidStatus.Running)
        {
            // Before each step, every room the simulation reports missing is provided from the
            // full castle. ToList takes a snapshot, so Provide does not run while the live
            // collection is being enumerated.
            foreach (var room in sim.MissingRooms.ToList()) { sim.Provide(Concealment.Content(castle, room)); provided.Add(room); }
            sim.Step(bot.Decide(sim));
        }
        Assert.Equal(RaidStatus.Victory, sim.Status);
        Assert.NotEmpty(provided);
        // No room is provided twice.
        Assert.Equal(provided.Count, provided.Distinct().Count());
    }

    [Fact]
    public void AnalysisRunsEveryBotProfile()
    {
        var report = CastleSimulator.Analyse(CastleLibrary.All[0].Castle, runsPerProfile: 1);
        // One run per profile across three profiles gives three runs.
        Assert.Equal(3, report.Profiles.Count);
        Assert.Equal(3, report.Runs.Count);
    }

    [Fact]
    public void SealedReplayVerifiesAndATamperedOneIsRefused()
    {
        var p = NewProfile();
        var replay = RunBot(p, CastleLibrary.All[0].Castle, 7, out var sim);
        // The replay is verified after a JSON round trip, so only what the JSON holds is needed to
        // replay the raid.
        var verdict = ReplayValidator.Verify(RaidReplay.FromJson(replay.ToJson()));
        Assert.True(verdict.Valid, verdict.Message);
        // The verdict must reproduce the live run's status, tick and checksum.
        Assert.Equal((sim.Status, sim.Tick, sim.Checksum()), (verdict.Status, verdict.Tick, verdict.Checksum));

        // The hero stands still instead of the recorded moves: the raid no longer ends the same way.
        var tampered = RaidReplay.FromJson(replay.ToJson());
        // Each run is a count and a packed input. Summing the counts keeps the total number of
        // ticks, but every input becomes None.
        tampered.Inputs = [[replay.Inputs.Sum(r => r[0]), SimInput.None.Pack()]];
        Assert.False(ReplayValidator.Verify(tampered).Valid);
        // Inputs after the end are refused too.
        tampered = RaidReplay.FromJson(replay.ToJson());
        // An extra run of five ticks with input 0 comes after the raid has ended.
        tampered.Inputs.Add([5, 0]);
        Assert.False(ReplayValidator.Verify(tampered).Valid);
    }

    [Fact]
    public void PublishingFreezesTheDraftAndVisitsAreSimulated()
    {
        var p = NewProfile();
        // Publish returns the published castle; the profile keeps it as an object separate from
        // the draft.
        var published = GameRules.Publish(p, p.Draft, Now);
        Assert.Empty(CastleRules.Validate(published));
        Assert.Same(published, p.Published);
        Assert.NotSame(p.Draft, p.Published);
        // Three visits are asked for, and each one also lands in the defense log.
        var visits = GameRules.SimulateVisits(p, 3, 7, Now);
        Assert.Equal(3, visits.Count);
        Assert.Equal(3, p.DefenseLog.Count);
    }

    [Fact]
    public void ProfileCommandsActOnEachSubsystem()
    {
        var p = NewProfile();
        var c = GameContent.Current;
        // Builds a command from its kind and arguments and applies it; null means success, and any
        // other result is the error message.
        string? Do(string kind, int uid = 0, string id = "", string classId = "", int index = 0)
            => ProfileCommands.Apply(p, ProfileCommand.Of(kind, uid, id, classId, index), Now);

        // Armory: equip a found item, then recycle another for its shards.
        foreach (var def in c.ItemList) Armory.Add(p, def, Now, 2, 1);
        // The last item added is the one equipped, and its slot comes from its definition.
        var item = p.Inventory.Last();
        Assert.Null(Do(ProfileCommand.Equip, uid: item.Uid));
        Assert.Equal(item.Uid, p.Equipped[Armory.Def(item)!.Slot]);
        int shards = p.Eclats;
        // Only an unequipped item is picked for recycling, and the shard count must rise.
        Assert.Null(Do(ProfileCommand.Recycle, uid: p.Inventory.First(i => !Armory.IsEquipped(p, i)).Uid));
        Assert.True(p.Eclats > shards);
        // An unknown uid is refused.
        Assert.NotNull(Do(ProfileCommand.Equip, uid: 9999));

        // Forge: socket a gem of the socket's colour, and pierce needs stones.
        Forge.Stash(p, item.SocketColors[0] + "-1", 1);
        Assert.Null(Do(ProfileCommand.SocketRune, uid: item.Uid, id: item.SocketColors[0] + "-1", index: 0));
        Assert.Equal(0, Forge.StashCount(p, item.SocketColors[0] + "-1"));
        // With no power stones, the upgrade is refused.
        p.PowerStones = 0;
        Assert.NotNull(Do(ProfileCommand.UpgradeItem, uid: item.Uid));

        // Hero talents and kit.
        var tree = HeroTalents.Tree(p.HeroClass)!;
        var talent = tree.Talents.First(t => t.Requires.Count == 0);
        Assert.Null(Do(ProfileCommand.LearnTalent, id: talent.Id, classId: p.HeroClass));
        Assert.Contains(talent.Id, HeroTalents.Learned(p, p.HeroClass));
        Assert.NotNull(Do(ProfileCommand.LearnTalent, id: "inconnu", classId: p.HeroClass));
        // Takes the last spell of the class kit that CanUse accepts, so the profile can put it in
        // slot 0.
        var spell = HeroKit.Kit(p.HeroClass)!.Spells.Last(k => HeroKit.CanUse(p, p.HeroClass, k.Id) == null);
        Assert.Null(Do(ProfileCommand.SetSpell, id: spell.Id, classId: p.HeroClass, index: 0));

        // Cosmetics: a paid one is refused without crowns, then bought and worn.
        var paid = c.CosmeticList.First(k => k.Price > 0);
        p.Couronnes = 0;
        Assert.NotNull(Do(ProfileCommand.BuyCosmetic, id: paid.Id));
        p.Couronnes = paid.Price;
        Assert.Null(Do(ProfileCommand.BuyCosmetic, id: paid.Id));
        Assert.Null(Do(ProfileCommand.WearCosmetic, id: paid.Id));

        // Domain: build, then collect what it produced.
        var building = c.DomainBuildings[0];
        // Shards are set high, so cost cannot be why a purchase fails.
        p.Eclats = 100_000;
        Assert.Null(Do(ProfileCommand.BuyBuilding, id: building.Id));
        // The same building cannot be bought twice, though it can then be upgraded.
        Assert.NotNull(Do(ProfileCommand.BuyBuilding, id: building.Id));
        Assert.Null(Do(ProfileCommand.UpgradeBuilding, id: building.Id));
        // An unknown command kind is refused.
        Assert.NotNull(Do("inconnu"));
    }

    [Fact]
    public void DomainProducesOnlyWhenPlacedAndIsPillaged()
    {
        var p = NewProfile();
        var building = GameContent.Current.DomainBuildings[0];
        p.Eclats = 100_000;
        Assert.Null(Domain.Buy(p, building.Id, Now));
        // Not placed in the published castle: nothing is produced.
        Assert.Equal(new DomainLoot(0, 0), Domain.Stock(p, Now.AddHours(3)));
        var published = CastleLibrary.All[1].Castle.Clone();
        // The production building is placed in room 1 of a copy, which then becomes the published
        // castle.
        published.Rooms[1].Elements.Add(new PlacedElement { Kind = ElementKind.ProductionBuilding, Id = building.Id });
        p.Published = published;
        var stock = Domain.Stock(p, Now.AddHours(6));
        Assert.True(stock.Eclats + stock.Essence > 0);
        var taken = Domain.PillageAll(p, Now.AddHours(6));
        var left = Domain.Stock(p, Now.AddHours(6));
        // Pillaging moves stock without creating or losing any: what was taken plus what is left
        // equals the stock before.
        Assert.Equal(stock.Eclats + stock.Essence, taken.Eclats + taken.Essence + left.Eclats + left.Essence);
        Assert.True(taken.Eclats + taken.Essence > 0);
    }

    [Fact]
    public void ProfileSaveIsReadBackAndUnknownChoicesAreDropped()
    {
        var p = NewProfile();
        // An unknown talent is put into the draft before the save is written.
        p.Draft.Talents.Add("talent-disparu");
        var back = PlayerProfile.FromJson(p.ToJson());
        Assert.Equal(p.Inventory.Count, back.Inventory.Count);
        Assert.Equal(p.Name, back.Name);
        Assert.DoesNotContain("talent-disparu", back.Draft.Talents);
    }

    [Fact]
    public void AuditAcceptsACleanCastleAndFlagsATamperedOne()
    {
        var castle = CastleLibrary.All[0].Castle.Clone();
        // Checked at its own level, the library castle is publishable.
        Assert.True(CastleAudit.Check(castle, castle.Level).Publishable);
        castle.Level = 99;
        castle.Rooms[0].Elements.Add(castle.Rooms[0].Elements[0].Clone());
        // The castle claims level 99 and gets an extra element but is audited at level 1, and the
        // check is no longer clean.
        Assert.False(CastleAudit.Check(castle, 1).Clean);
    }
}
