/*
 * Produces one tick of hero input from the live raid state. Decide rebuilds a flow field from the
 * hero's cell whenever the grid or that cell changes. Every path helper (StepToward, NearestExit,
 * NearestHiddenRoom, NearestSite) reads that field, so they are only valid after the refresh. Each
 * tick it picks a target: a reachable monster in the room, else a building or a breakable blocking
 * the way. It then sets movement, aim and attack or spell buttons. Hazard evasion, stuck recovery
 * and the forge timer override the movement in that order. The profile and a seeded random stream
 * set the potion threshold, reaction delay and dodge chance.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Sim;

namespace Forteresse.Simulation.Ai;

/// <summary>
/// Deterministic stand-in for a player, used by tests and the balance harness. It drives the same
/// input surface a human would, so balance numbers are measured against the real combat model.
///
/// It is deliberately simple and legible: follow the flow field toward the objective, attack inside
/// range, and react to danger by dodging when a telegraph lands under its feet. The profiles
/// degrade it in named ways (slower reactions, more missed dodges).
/// </summary>
public sealed class HeroBot
{
    private readonly BotProfile _profile;
    private readonly DetRandom _rng;
    /// <summary>
    /// Reused every tick: CollectHazards refills it at the start of Decide, and both the threat
    /// response and the step-ahead probe read it.
    /// </summary>
    private readonly List<Hazard> _hazards = new();

    // The flow field is rebuilt when the grid changes or the hero stands on another cell.
    private int _fieldVersion = -1;
    private Hex _fieldCell = new(int.MinValue, int.MinValue);
    /// <summary>
    /// Created once against the simulation's grid and then recomputed in place. Together with the
    /// -1 version, being null forces a compute on the first Decide.
    /// </summary>
    private FlowField? _field;

    /// <summary>
    /// Hero position at the end of the previous Decide, so the stuck check measures exactly one
    /// tick of movement.
    /// </summary>
    private FixVec2 _lastPos;
    /// <summary>
    /// Consecutive moving ticks with almost no progress; going past 45 starts a sidestep.
    /// </summary>
    private int _stuckTicks;
    /// <summary>
    /// While positive, _unstickDir replaces every other move, and the count drops by one per tick.
    /// </summary>
    private int _unstickTicks;
    private FixVec2 _unstickDir;
    /// <summary>
    /// Set from the first tick of a danger onset until a tick with no danger at all, so the dodge
    /// chance is rolled once per onset.
    /// </summary>
    private bool _committedEvade;
    /// <summary>
    /// After a failed dodge roll, the tick until which danger is ignored and the planned move is
    /// kept.
    /// </summary>
    private int _ignoreUntilTick = -1;
    /// <summary>
    /// Buttons of slots holding a dash spell at the last ChooseSpell call; evasion strips them.
    /// </summary>
    private InputButtons _dashButtons;

    public BotProfile Profile => _profile;

    public HeroBot(BotProfile profile, ulong seed)
    {
        _profile = profile;
        // Decorrelated from the simulation's own random stream.
        _rng = new DetRandom(seed ^ 0xB07B07ul);
    }

    /// <summary>Nearest cell of a room the hero has not entered yet, scanning by distance.</summary>
    private Hex? NearestHiddenRoom(RaidSimulation sim)
    {
        // Needs the field computed by Decide. Only cells that map back to the same area count. An
        // unreachable cell (int.MaxValue) never beats the starting distance, so the result is null
        // when every room is revealed or none is reachable. Ties keep the first room and cell
        // scanned.
        Hex? best = null;
        int bestDist = int.MaxValue;
        for (int i = 0; i < sim.RoomCount; i++)
        {
            if (sim.IsRevealed(i)) continue;
            foreach (var cell in RoomShape.InteriorCells)
            {
                var world = sim.Map.ToWorld(i, cell);
                int d = _field!.DistanceAt(world);
                if (d < bestDist && sim.Map.AreaAt(world) == i)
                {
                    bestDist = d;
                    best = world;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// The nearest unbroken building in the hero's room. The second tuple item is a walkable cell
    /// next to it to stand on while swinging.
    /// </summary>
    private (SimBuilding? Site, Hex Stand) NearestBuilding(RaidSimulation sim, int room) =>
        NearestSite(sim, sim.Buildings.Where(b => b.RoomIndex == room), _ => 0);

    /// <summary>
    /// The breakable to clear on the way to a goal. Cost is detour-weighted: a breakable's distance
    /// from the goal counts twice on top of the walk to it.
    /// </summary>
    private (SimBuilding? Site, Hex Stand) BreachToward(RaidSimulation sim, FixVec2 goal) =>
        NearestSite(sim, sim.Breakables, b => (FixVec2.Distance(b.Pos, goal) * 2).RoundToInt());

    /// <summary>
    /// Scores each usable standing cell around each unbroken site as path steps from the hero plus
    /// the site's extra cost, and keeps the lowest. It returns (null, default) when no site has
    /// one. With BreachToward's cost, a breakable 5 steps away and 3 units from the goal scores 5 +
    /// 6 = 11. One 9 steps away and 0.5 units from the goal scores 9 + 1 = 10 and wins.
    /// </summary>
    private (SimBuilding? Site, Hex Stand) NearestSite(RaidSimulation sim,
        IEnumerable<SimBuilding> sites, System.Func<SimBuilding, int> cost)
    {
        SimBuilding? best = null;
        var bestStand = default(Hex);
        long bestCost = long.MaxValue;
        foreach (var b in sites)
        {
            if (b.Broken) continue;
            int weight = cost(b);
            // Any reachable cell close enough to the site serves as a standing spot.
            foreach (var cell in HexGeometry.Disc(HexGeometry.CellAt(b.Pos), 2))
            {
                // The radius-2 disc only supplies candidates; a cell is kept only if its centre
                // lies within SiteReach of the site.
                if (FixVec2.DistanceSquared(HexGeometry.Center(cell), b.Pos) > SiteReach * SiteReach)
                    continue;
                // Solid cells get int.MaxValue, the value this code treats as unreachable, so the
                // next check drops both kinds.
                int cellDist = sim.Grid.IsSolid(cell) ? FlowField.Unreachable : _field!.DistanceAt(cell);
                if (cellDist == FlowField.Unreachable) continue;
                // Summed as long so a large weight cannot overflow; ties keep the first site and
                // cell found.
                long total = cellDist + (long)weight;
                if (total < bestCost) { bestCost = total; best = b; bestStand = cell; }
            }
        }
        return (best, bestStand);
    }

    /// <summary>Produces this tick's input.</summary>
    public SimInput Decide(RaidSimulation sim)
    {
        var hero = sim.Hero;
        var cell = HexGeometry.CellAt(hero.Pos);

        // Recomputed only when the grid changed or the hero entered another cell. Distances are
        // then path steps counted from the hero's cell, which all helpers below rely on.
        if (_field is null || _fieldVersion != sim.GridVersion || _fieldCell != cell)
        {
            _field ??= new FlowField(sim.Grid);
            _field.Compute(cell);
            _fieldVersion = sim.GridVersion;
            _fieldCell = cell;
        }

        sim.CollectHazards(_hazards);

        InputButtons buttons = InputButtons.None;
        var aim = hero.Facing;
        var move = FixVec2.Zero;

        // Compares in percent without division. With Hp 30, MaxHp 100 and a threshold of 35, 3000
        // < 3500, so a potion is requested.
        if (hero.Hp * 100 < hero.MaxHp * _profile.PotionHpPercent && hero.Potions > 0)
            buttons |= InputButtons.Potion;

        int heroRoom = sim.HeroRoom;
        Monster? nearestMonster = null;
        int nearestDist = int.MaxValue;
        foreach (var m in sim.Monsters)
        {
            if (!m.Alive) continue;
            // Nearest by walking distance, not straight line; a monster the field cannot reach
            // keeps int.MaxValue and is never chosen.
            int d = _field!.DistanceAt(HexGeometry.CellAt(m.Pos));
            if (d < nearestDist) { nearestDist = d; nearestMonster = m; }
        }

        Fix targetDistance = Fix.MaxValue;
        var target = default(FixVec2?);
        var targetRadius = Fix.Zero;

        // The nearest monster is engaged when it shares the hero's room and is close enough;
        // guardians are engaged from much farther away.
        if (nearestMonster is not null)
        {
            var monsterDistance = FixVec2.Distance(nearestMonster.Pos, hero.Pos);
            var engageReach = nearestMonster.IsGuardian ? Fix.FromInt(40) : Fix.FromInt(6);
            // Straight-line reach is 6, or 40 for a guardian, and only within the hero's room. A
            // nearest monster outside this is not engaged but still sets the default walk.
            if (nearestMonster.RoomIndex == heroRoom && monsterDistance < engageReach)
            {
                targetDistance = monsterDistance;
                target = nearestMonster.Pos;
                targetRadius = nearestMonster.Radius;
            }
        }

        // Without anything to fight, head for the exit, then the vault, then the nearest unvisited room.
        FixVec2 defaultMove;
        // Any reachable monster outranks exits and rooms. StepToward returns zero when the goal is
        // unreachable, and that zero is what triggers the breach search.
        if (nearestMonster is not null)
            defaultMove = StepToward(sim, HexGeometry.CellAt(nearestMonster.Pos), hero.Pos);
        else if (sim.ExitOpen)
            defaultMove = StepToward(sim, NearestExit(sim), hero.Pos);
        else if (sim.DungeonDoorOpen)
            defaultMove = StepToward(sim, sim.Map.Center(sim.Map.Vault), hero.Pos);
        else
            defaultMove = NearestHiddenRoom(sim) is { } hidden ? StepToward(sim, hidden, hero.Pos) : FixVec2.Zero;

        // When no path leads on, something has to be broken down on the way to the goal.
        var goal = target is not null || !defaultMove.IsZero ? null : BreachGoal(sim, nearestMonster);

        if (target is null)
        {
            // Without a breach goal, the nearest unbroken building in the hero's room becomes the
            // target, so such buildings are broken before walking on even while a path exists.
            var (building, standCell) = goal is { } breachGoal
                ? BreachToward(sim, breachGoal)
                : NearestBuilding(sim, heroRoom);

            if (building is not null)
            {
                targetDistance = FixVec2.Distance(building.Pos, hero.Pos);
                target = building.Pos;
                targetRadius = HexGeometry.InnerRadius;
                // Once on the standing cell, step toward the building itself so the swing connects.
                defaultMove = HexGeometry.CellAt(hero.Pos) == standCell
                    ? (building.Pos - hero.Pos).Normalized()
                    : StepToward(sim, standCell, hero.Pos);
            }
        }

        if (target is { } tg)
        {
            var toTarget = tg - hero.Pos;
            aim = toTarget.IsZero ? aim : toTarget.Normalized();

            // Closing stops 0.25 short of the attack edge, so the hero ends up inside range rather
            // than at its limit; within this distance move stays zero.
            Fix engage = HeroDef.AttackRange + targetRadius - Fix.Milli(250);
            if (targetDistance > engage)
            {
                // Without line of sight to the target the bot keeps following the path.
                move = sim.Grid.HasLineOfSight(hero.Pos, tg) ? aim : defaultMove;
            }

            // Attack uses the full range, so between the engage distance and the range the bot
            // both walks and swings.
            if (targetDistance <= HeroDef.AttackRange + targetRadius)
                buttons |= InputButtons.Attack;

            // At most one spell per tick; spell buttons are set nowhere else.
            if (_profile.UsesSkills)
                buttons |= ChooseSpell(sim, tg, targetDistance, targetRadius);
        }
        else
        {
            move = defaultMove;
        }

        // Threat response.
        bool inDanger = false;
        var escapeDir = FixVec2.Zero;
        int soonest = int.MaxValue;
        // A hazard counts when it reaches the hero's radius plus 0.15.
        Fix bodyReach = HeroDef.Radius + Fix.Milli(150);

        foreach (var hz in _hazards)
        {
            if (!hz.Damaging) continue;
            // Telegraphs are only noticed once the profile's reaction time has passed.
            if (hz.ElapsedTicks < _profile.ReactionTicks && hz.Phase == HazardPhase.Telegraph) continue;
            if (!hz.Contains(hero.Pos, bodyReach)) continue;

            inDanger = true;
            // The earliest impact among hazards covering the hero decides whether Dodge is
            // pressed.
            soonest = System.Math.Min(soonest, hz.TicksToImpact);
            var away = hero.Pos - hz.ClosestPoint(hero.Pos);
            // For a capsule the push is square to its axis, toward the side the hero already
            // stands on, rather than away from the nearest point.
            if (hz.Shape == HazardShape.Capsule)
            {
                var axis = (hz.B - hz.A).Normalized();
                var side = axis.Perpendicular;
                away = side.Dot(hero.Pos - hz.A) >= Fix.Zero ? side : -side;
            }
            // Unit vectors are summed so each overlapping hazard pulls equally; a hero exactly on
            // a closest point gets (0, 1).
            escapeDir += away.IsZero ? new FixVec2(Fix.Zero, Fix.One) : away.Normalized();
        }

        if (inDanger && sim.Tick >= _ignoreUntilTick)
        {
            // One roll per danger onset, not per tick: a bot that rolled every tick of an overlap
            // would dodge at a rate higher than its profile says.
            if (!_committedEvade)
            {
                _committedEvade = true;
                // A failed roll ignores danger for 20 ticks. The flag stays set, so if the danger
                // outlasts that window the bot evades without a second roll.
                if (!_rng.Chance(_profile.DodgePercent))
                    _ignoreUntilTick = sim.Tick + 20;
            }

            if (sim.Tick >= _ignoreUntilTick)
            {
                move = escapeDir.IsZero ? new FixVec2(Fix.Zero, Fix.One) : escapeDir.Normalized();

                // Dodge only when off cooldown and impact is at most 6 ticks away; otherwise the
                // bot just walks out.
                if (hero.DodgeCooldown == 0 && soonest <= 6)
                    buttons |= InputButtons.Dodge;

                // No dash spells while evading.
                buttons &= ~_dashButtons;
            }
        }
        else if (!inDanger)
        {
            // Reached only with no danger at all. While danger is being ignored neither branch
            // runs and the planned move stands. The reset lets the next onset roll again.
            _committedEvade = false;
            // Do not step into a gathering or active hazard just because it lies on the way.
            if (!move.IsZero)
            {
                // Probes 0.9 ahead along the move; a damaging hazard there that is active or under
                // 25 ticks from impact holds the hero still this tick.
                var probe = hero.Pos + move * Fix.Milli(900);
                foreach (var hz in _hazards)
                {
                    if (hz.Damaging && hz.Contains(probe, bodyReach)
                        && (hz.Phase == HazardPhase.Active || hz.TicksToImpact < 25))
                    { move = FixVec2.Zero; break; }
                }
            }
        }

        // Stuck recovery: corners eat flow-field moves, so a bot that stops progressing walks off to
        // the side for a moment instead of head-butting the wall; the flow field re-routes from wherever
        // it ends up.
        if (_unstickTicks > 0)
        {
            // Runs after the threat response, so a sidestep in progress overrides an evade move.
            _unstickTicks--;
            move = _unstickDir;
        }
        else if (!move.IsZero && hero.State == HeroState.Normal)
        {
            // Squared distance under 0.001, so under about 0.032 units of progress counts as a
            // stuck tick. Ticks with no move or outside Normal leave the count unchanged.
            if (FixVec2.DistanceSquared(_lastPos, hero.Pos) < Fix.Milli(1))
            {
                if (++_stuckTicks > 45)
                {
                    _stuckTicks = 0;
                    _unstickTicks = 12;
                    // Drawn from the bot's seeded stream, so a given seed repeats the same
                    // sidesteps.
                    _unstickDir = new FixVec2(Fix.FromInt(_rng.Range(-1, 1)), Fix.FromInt(_rng.Range(-1, 1)));
                }
            }
            else
            {
                _stuckTicks = 0;
            }
        }

        // A hero standing still for too long heats the forge; step sideways before the grace runs out.
        if (move.IsZero && hero.StillTicks > ContentDb.ForgeHeatGraceTicks - 10)
            move = hero.Facing.Perpendicular;

        // Stored on every tick, sidesteps included, so the stuck check always compares consecutive
        // ticks.
        _lastPos = hero.Pos;
        return SimInput.From(move, aim, buttons);
    }

    /// <summary>
    /// Returns null once every breakable is broken (All is also true for none). Without
    /// path-nearest prey it takes the living monster nearest in a straight line, possibly one the
    /// field cannot reach. After that come the open exit and the open vault door. Last is the
    /// lowest-numbered unrevealed room, not the nearest one.
    /// </summary>
    private static FixVec2? BreachGoal(RaidSimulation sim, Monster? prey)
    {
        if (sim.Breakables.All(b => b.Broken)) return null;
        var hero = sim.Hero.Pos;
        var nearest = sim.Monsters.Where(m => m.Alive).OrderBy(m => FixVec2.DistanceSquared(m.Pos, hero).Raw).FirstOrDefault();
        if ((prey ?? nearest)?.Pos is { } p) return p;
        if (sim.ExitOpen && sim.Map.ExitCells.Count > 0) return sim.Map.ExitPosition;
        if (sim.DungeonDoorOpen) return HexGeometry.Center(sim.Map.Center(sim.Map.Vault));
        for (int i = 0; i < sim.RoomCount; i++)
            if (!sim.IsRevealed(i)) return HexGeometry.Center(sim.Map.Center(i));
        return null;
    }

    /// <summary>
    /// Requires at least one exit cell. Starting from the first one means a set with no reachable
    /// cell still yields a goal, which StepToward turns into zero.
    /// </summary>
    private Hex NearestExit(RaidSimulation sim)
    {
        // Route to the nearest of the exit cells.
        var best = sim.Map.ExitCells[0];
        int bestDist = int.MaxValue;
        foreach (var cell in sim.Map.ExitCells)
        {
            int d = _field!.DistanceAt(cell);
            if (d < bestDist) { bestDist = d; best = cell; }
        }
        return best;
    }

    /// <summary>
    /// Walks back from the goal down the distance gradient to the cell one step from the hero, then
    /// aims at that cell's centre. A goal 4 steps away passes neighbours at 3, 2 and 1. A goal at
    /// distance 0 or 1 is aimed at directly. Neighbours are tried in HexDirs.All order, so ties
    /// resolve the same way on every run.
    /// </summary>
    private FixVec2 StepToward(RaidSimulation sim, Hex goal, FixVec2 from)
    {
        var field = _field!;
        int d = field.DistanceAt(goal);
        if (d == FlowField.Unreachable) return FixVec2.Zero;
        var cell = goal;
        for (int v = d; v > 1; v--)
        {
            var found = cell;
            foreach (var dir in HexDirs.All)
            {
                var next = cell.Neighbor(dir);
                if (field.DistanceAt(next) != v - 1) continue;
                cell = next;
                break;
            }
            // No neighbour one step closer exists, so the walk stops and the cell reached is aimed
            // at.
            if (cell == found) break;
        }
        var toward = HexGeometry.Center(cell) - from;
        return toward.IsZero ? FixVec2.Zero : toward.Normalized();
    }

    private InputButtons ChooseSpell(RaidSimulation sim, FixVec2 target, Fix dist, Fix targetRadius)
    {
        var hero = sim.Hero;

        // Remember which slots hold dash spells so an evasion can hold them back.
        _dashButtons = InputButtons.None;
        // Rebuilt from all four slots on every call, ready or not.
        for (int slot = 0; slot < Spells.Slots; slot++)
            if (sim.Spell(slot)?.Behavior == SpellBehavior.Dash)
                _dashButtons |= SpellButtons.Of(slot);

        // The first ready slot whose condition holds is cast, so a lower slot wins over a higher
        // one.
        for (int slot = 0; slot < Spells.Slots; slot++)
        {
            if (!sim.SpellReady(slot) || sim.Spell(slot) is not { } spell) continue;

            // Heal needs under half HP: 49 of 100 gives 98 < 100 and casts, 50 does not. Whirl and
            // Nova need two monsters within reach.
            bool ok = spell.Behavior switch
            {
                SpellBehavior.Dash       => dist > Fix.FromInt(2) && dist < Fix.FromInt(4) && sim.Grid.HasLineOfSight(hero.Pos, target),
                SpellBehavior.Whirl or
                SpellBehavior.Nova       => CountNear(sim, spell.Radius) >= 2,
                SpellBehavior.Strike     => dist <= spell.Range + targetRadius,
                SpellBehavior.Shout      => dist < Fix.FromInt(3) && hero.BuffTicks == 0,
                SpellBehavior.Heal       => hero.Hp * 2 < hero.MaxHp,
                _                        => false,
            };

            if (ok) return SpellButtons.Of(slot);
        }

        return InputButtons.None;
    }

    /// <summary>
    /// Counts living monsters in any room whose edge lies within radius of the hero's centre;
    /// squared distances avoid a square root.
    /// </summary>
    private static int CountNear(RaidSimulation sim, Fix radius)
    {
        int n = 0;
        foreach (var m in sim.Monsters)
        {
            if (!m.Alive) continue;
            var reach = radius + m.Radius;
            if (FixVec2.DistanceSquared(m.Pos, sim.Hero.Pos) <= reach * reach) n++;
        }
        return n;
    }

    // How far a standing cell's centre may lie from the site it serves.
    private static readonly Fix SiteReach = Fix.Milli(1_800);
}
