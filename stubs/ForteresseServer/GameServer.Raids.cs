/*
 * Stand-in for the game server: its raids. A start opens a ticket on a masked castle with a seed
 * and the hidden rooms' monster counts, and the server keeps the whole castle, the reward plan and
 * its own RaidSimulation. Each input batch steps that simulation and answers with the content of
 * the hidden rooms the hero now needs. The end rebuilds the replay from the whole castle and every
 * input, verifies it, then pays the raid, moves the ratings and fills the owner's defense log.
 */
using System.Net;
using System.Security.Cryptography;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Economy;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Replay;
using Forteresse.Simulation.Sim;

namespace Forteresse.Server;

/// <summary>Un raid ouvert : ce que le serveur garde pour lui pendant que le client joue.</summary>
internal sealed class OpenRaid
{
    public required Account Raider { get; init; }
    /// <summary>Le propriétaire du château, ou null pour un château de campagne.</summary>
    public Account? Owner { get; init; }
    /// <summary>Raid amical : les cotes ne bougent pas.</summary>
    public bool Friendly { get; init; }
    /// <summary>Le château entier, salles cachées comprises.</summary>
    public required CastleData Castle { get; init; }
    public required RaidTicket Ticket { get; init; }
    public required RaidSimulation Sim { get; init; }
    public required RaidRewardPlan Plan { get; init; }
    public DateTime StartUtc { get; init; }
    public List<long[]> Inputs { get; } = [];
    /// <summary>Salles cachées déjà envoyées au client.</summary>
    public HashSet<int> Sent { get; } = [];
}

public sealed partial class GameServer
{
    private readonly Dictionary<string, OpenRaid> _raids = [];

    private RaidTicket StartRaid(Account me, RaidStartRequest r, DateTime now)
    {
        Account? owner = null;
        CastleData castle;
        NpcDefender defender;
        if (r.Campaign)
        {
            var library = CastleLibrary.Find(r.CastleId) ?? throw Refused(HttpStatusCode.NotFound, "Château de campagne inconnu.");
            castle = library.Castle.Clone();
            defender = library.Defender;
        }
        else
        {
            owner = _accounts.Values.FirstOrDefault(o => o.Profile.Published?.Id == r.CastleId)
                ?? throw Refused(HttpStatusCode.NotFound, "Ce château n'est plus publié.");
            if (owner == me) throw Refused(HttpStatusCode.BadRequest, "Vous ne pouvez pas piller votre propre château.");
            castle = owner.Profile.Published!.Clone();
            // The owner's treasury is the stock the raid takes from.
            defender = new NpcDefender(owner.Profile.Name, castle.Level, owner.Profile.Eclats);
        }

        var hero = HeroLoadout.Of(me.Profile);
        var seed = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        var ticket = new RaidTicket
        {
            RaidId = Guid.NewGuid().ToString("N"), Castle = Concealment.Mask(castle), Hero = hero, Seed = seed,
            Concealed = Concealment.MonsterCounts(castle),
        };
        // One open raid per account: a new start drops the one left unfinished.
        foreach (var id in _raids.Where(kv => kv.Value.Raider == me).Select(kv => kv.Key).ToList())
            _raids.Remove(id);
        _raids[ticket.RaidId] = new OpenRaid
        {
            Raider = me, Owner = owner, Friendly = owner is not null && me.Friends.Contains(owner.Id),
            Castle = castle, Ticket = ticket, Sim = new RaidSimulation(ticket.ToSetup()), StartUtc = now,
            // The rewards are fixed from the state before the fight, on the whole castle.
            Plan = GameRules.PlanRaid(me.Profile, castle, defender, hero.Setup(castle, seed), now, owner?.Profile),
        };
        return ticket;
    }

    private OpenRaid RaidOf(Account me, string id) =>
        _raids.TryGetValue(id, out var raid) && raid.Raider == me ? raid
            : throw Refused(HttpStatusCode.NotFound, "Raid inconnu ou déjà terminé.");

    private RaidProgressResponse SendInputs(Account me, string id, List<long[]> runs)
    {
        var raid = RaidOf(me, id);
        Advance(raid, runs);
        // The hidden rooms the simulation has revealed or queued and the client has not had yet.
        var rooms = Concealment.Known(raid.Sim).Where(room => raid.Ticket.Concealed.ContainsKey(room) && raid.Sent.Add(room))
            .Select(room => Concealment.Content(raid.Castle, room)).ToList();
        rooms.ForEach(raid.Sim.Provide);
        return new RaidProgressResponse { Revealed = rooms };
    }

    /// <summary>Fait avancer la simulation du serveur sur <paramref name="runs"/> ; tout refus met fin au raid.</summary>
    private void Advance(OpenRaid raid, List<long[]> runs)
    {
        try
        {
            var elapsed = Clock() - raid.StartUtc;
            if (elapsed > OnlineRules.TicketLifetime)
                throw Refused(HttpStatusCode.Gone, "Raid expiré : le ticket n'est plus valable.");
            var inputs = InputBatch.Expand(runs).ToList();
            if (raid.Sim.Tick + inputs.Count > OnlineRules.MaxTicksAfter(elapsed))
                throw Refused(HttpStatusCode.UnprocessableEntity, "Entrées plus rapides que l'horloge du raid.");
            foreach (var input in inputs)
            {
                if (raid.Sim.Status != RaidStatus.Running)
                    throw Refused(HttpStatusCode.UnprocessableEntity, "Des entrées suivent la fin du raid.");
                var tick = raid.Sim.Tick;
                raid.Sim.Step(input);
                // A step that stalls waited on a room the client was never sent.
                if (raid.Sim.Tick == tick)
                    throw Refused(HttpStatusCode.UnprocessableEntity, "Entrées reçues pour une salle que le serveur n'a pas encore révélée.");
            }
            raid.Inputs.AddRange(runs);
        }
        catch
        {
            _raids.Remove(raid.Ticket.RaidId);
            throw;
        }
    }

    private RaidResultResponse FinishRaid(Account me, string id, RaidFinishRequest finish)
    {
        var raid = RaidOf(me, id);
        Advance(raid, finish.Inputs);
        _raids.Remove(id);
        var sim = raid.Sim;
        var content = GameContent.Current;
        var verdict = ReplayValidator.Verify(new RaidReplay
        {
            Castle = raid.Castle, Hero = raid.Ticket.Hero, Seed = raid.Ticket.Seed, Player = me.Profile.Name,
            Inputs = raid.Inputs, Status = finish.Status, FinalTick = finish.FinalTick, Checksum = finish.Checksum,
            ContentVersion = content.Version, ContentHash = content.Hash,
        });
        if (!verdict.Valid || sim.Status == RaidStatus.Running || sim.Tick != verdict.Tick)
            throw Refused(HttpStatusCode.UnprocessableEntity, "Raid refusé par le serveur : "
                + (verdict.Valid ? "il n'est pas terminé." : verdict.Message));

        var now = Clock();
        var p = me.Profile;
        var rewards = GameRules.ApplyRaid(p, raid.Castle, raid.Plan, sim, now);
        if (raid.Owner is { } owner)
        {
            var o = owner.Profile;
            bool victory = sim.Status == RaidStatus.Victory;
            // The Eclats taken leave the owner's treasury (the system bonus does not); broken
            // buildings give up their planned share, and a victory the chests' share too.
            var taken = Math.Min(rewards.Loot.Taken, o.Eclats);
            o.Eclats -= taken;
            var domain = Domain.Sum(sim.BrokenBuildings.Distinct().Where(raid.Plan.Buildings.ContainsKey)
                .Select(b => Domain.Take(o, now, b, raid.Plan.Buildings[b]))
                .Concat(victory ? raid.Plan.Chests.Select(kv => Domain.Take(o, now, kv.Key, kv.Value)) : []).ToList());
            Domain.Gain(p, domain);
            var change = raid.Friendly ? null : Glicko2.Apply(me.Raider, owner.Castle, victory, now);
            owner.Raids++;
            if (!victory) owner.Defenses++;

            // The owner is paid for the visit as for the simulated ones, and it enters the defense log.
            var loot = content.Loot;
            var entry = new DefenseLogEntry
            {
                Utc = now, Attacker = p.Name, AttackerLevel = raid.Ticket.Hero.HeroLevel, Defended = !victory,
                RoomsReached = GameRules.RoomsCleared(sim), EclatsLost = taken,
                DomainEclatsLost = domain.Eclats, DomainEssenceLost = domain.Essence,
                EclatsEarned = victory ? loot.DefenseLossEclats : loot.DefenseWinEclats,
                RenownEarned = victory ? loot.DefenseLossRenown : loot.DefenseWinRenown,
                EssenceEarned = CastleProgress.DefenseEssence(sim.Reason == DefeatReason.Death),
                RatingDelta = change is null ? 0 : change.CastleAfter - change.CastleBefore,
            };
            o.Eclats += entry.EclatsEarned;
            o.Architect.Add(entry.RenownEarned);
            CastleProgress.AddEssence(o, entry.EssenceEarned);
            o.DefenseLog.Insert(0, entry);
            if (o.DefenseLog.Count > 50) o.DefenseLog.RemoveRange(50, o.DefenseLog.Count - 50);
        }
        return new RaidResultResponse { Account = View(me) };
    }
}
