/*
 * Runs one raid as a fixed-step simulation. The constructor clones the castle with every room
 * emptied, and Reveal then fills rooms in as the hero nears them, from the setup or, for concealed
 * rooms, from content handed to Provide. Step advances one tick in a set order: hero, loot, room
 * entry, monsters, traps, projectiles, ground effects, forge heat, room events and locks, then the
 * door, victory, death and timeout checks. It stalls without advancing while a queued concealed
 * room has no content. Any change to walls or obstacles bumps GridVersion, which invalidates the
 * cached flow fields. Two seeded generators keep gameplay and loot randomness apart, and Checksum
 * hashes the resulting state.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;
using Forteresse.Simulation.Online;

namespace Forteresse.Simulation.Sim;

/// <summary>
/// One instance runs one raid; once Status leaves Running, Step returns at once, so a finished
/// instance cannot be reused.
/// </summary>
public sealed class RaidSimulation
{
    /// <summary>
    /// Converts every seconds-based duration to ticks. For example, a "delai" event with Value 5
    /// fires 150 ticks after room entry, and a lock with Duration 4 lasts 120 ticks.
    /// </summary>
    public const int TicksPerSecond = 30;
    /// <summary>
    /// Length of one tick as a fixed-point ratio; speeds given per second are multiplied by it to
    /// get the displacement per tick.
    /// </summary>
    public static readonly Fix Dt = Fix.Ratio(1, TicksPerSecond);
    /// <summary>
    /// The smallest raw Fix step, added to every push in Resolve so that a body ends just outside
    /// the surface it collided with rather than exactly on it.
    /// </summary>
    static readonly Fix Epsilon = Fix.FromRaw(1); // anti-tunneling des murs
    /// <summary>
    /// Longest sub-step MoveWithCollision takes, 0.2 units; longer moves are split so no single
    /// step can jump past a thin wall.
    /// </summary>
    static readonly Fix MaxStep = Fix.Milli(200);

    /// <summary>
    /// Cells the hero must stand on to win; EnterRoom clears their walls when the vault is entered,
    /// and Step tests membership every tick.
    /// </summary>
    readonly HashSet<Hex> _exitCells;
    /// <summary>
    /// Indexed by room from 0 to RoomCount - 1; set by Reveal and read by TryReveal, RevealAllKnown
    /// and QueueNeighbors to skip rooms already filled.
    /// </summary>
    readonly bool[] _revealed;
    /// <summary>
    /// Monsters already counted in MonstersAlive but not yet created: the constructor adds the
    /// expected count per room plus one for the guardian, and Reveal subtracts one for each monster
    /// it creates.
    /// </summary>
    int _dormantMonsters;
    /// <summary>
    /// Gameplay stream: first-attack delays, cadence jitter and ember offsets. Every draw shifts
    /// all later results, so the order in which monsters are created and updated matters for
    /// replays.
    /// </summary>
    readonly DetRandom _rng;
    /// <summary>
    /// Separate stream for loot rolls and trap caches, so the number of gameplay draws does not
    /// change which drops appear, and vice versa.
    /// </summary>
    readonly DetRandom _lootRng;
    /// <summary>
    /// Hero level multiplier; it scales max HP and melee damage once in the constructor, and spell
    /// damage on every cast.
    /// </summary>
    readonly Fix _heroMult;
    /// <summary>
    /// Spell slots with equipment modifiers applied; an empty slot holds null, which Spell and
    /// SpellReady treat as no spell.
    /// </summary>
    readonly SpellDef[] _spells;
    /// <summary>
    /// Castle level multiplier; it scales HP and damage for every monster, trap, building,
    /// breakable and guardian ability created in this class.
    /// </summary>
    readonly Fix _contentMult;
    /// <summary>
    /// Hero stats with equipment applied; speed, radius, cooldowns and fury rules are read from
    /// here each tick, while HP and attack damage are scaled once into Hero.
    /// </summary>
    readonly HeroStats _heroStats;
    (MonsterBehavior? Behavior, int? GuardRadius) _providedGuardian;

    public RaidSetup Setup { get; }
    public CastleData Castle { get; }
    public TileGrid Grid { get; }
    public CastleMap Map { get; }
    /// <summary>
    /// Reports only production buildings; breakables live in a separate list and are never
    /// included.
    /// </summary>
    public IEnumerable<string> BrokenBuildings => Buildings.Where(b => b.Broken).Select(b => b.Id);

    /// <summary>
    /// Clamps between 1 and the castle level, allowing a margin above the hero. For example, castle
    /// level 10, hero level 5 and LevelsAboveHero 2 give min(10, 7) = 7; a level 0 castle still
    /// gives 1.
    /// </summary>
    public static int DropLevelFor(CastleData castle, int heroLevel) =>
        Math.Max(1, Math.Min(castle.Level, heroLevel + GameContent.Current.Inventory.Drops.LevelsAboveHero));

    public int DropLevel { get; }

    /// <summary>
    /// Assigned only when the exit room is revealed. Until then it is null despite the initializer,
    /// and Step's pattern test on it fails on null.
    /// </summary>
    public Monster Guardian { get; private set; } = null!;

    public RaidStats Stats { get; }

    /// <summary>
    /// Number of completed Steps. The constructor's entry into the entrance is recorded at tick 0.
    /// </summary>
    public int Tick { get; private set; }
    public RaidStatus Status { get; private set; } = RaidStatus.Running;
    public DefeatReason Reason { get; private set; }

    /// <summary>
    /// Indexed by area, which covers rooms and other map areas. It holds the tick the hero first
    /// stood there, or -1 if never; Step uses it to detect first entry, and IsRoomAwake and room
    /// events measure time from it.
    /// </summary>
    public int[] RoomEnteredTick { get; }
    /// <summary>
    /// Bumped on every wall or obstacle change; each cached flow field stores the version it was
    /// built at and is recomputed when the two differ.
    /// </summary>
    public int GridVersion { get; private set; }
    public int RoomCount => Castle.RoomCount;
    public int HeroRoom => RoomAt(Hero.Pos);
    /// <summary>
    /// Never negative, even after the last tick.
    /// </summary>
    public int TicksLeft => Math.Max(0, Setup.TimeLimitTicks - Tick);
    /// <summary>
    /// Includes monsters in rooms not yet revealed and summons still on their telegraph, not only
    /// the living entries of Monsters.
    /// </summary>
    public int MonstersAlive { get; private set; }
    public int Pursuers => Monsters.Count(m => m.Alive && m.Aggro);
    /// <summary>
    /// Both flags become true once and stay true: the dungeon door opens after the guardian dies,
    /// and the exit opens when the vault is entered.
    /// </summary>
    public bool DungeonDoorOpen { get; private set; }
    public bool ExitOpen { get; private set; }
    /// <summary>
    /// A room can hold several overlapping locks; Distinct reports it once.
    /// </summary>
    public IEnumerable<int> LockedRooms => _locks.Select(l => l.Room).Distinct();

    public IEnumerable<Hex> LockedCells => _locks.SelectMany(l => l.Cells);

    /// <summary>
    /// Longest remaining time among the room's locks, or 0 when it has none. For example, at tick
    /// 180, locks ending at 200 and 260 give 80.
    /// </summary>
    public int LockTicksLeft(int room) =>
        _locks.Where(l => l.Room == room).Select(l => l.UntilTick - Tick).DefaultIfEmpty(0).Max();

    public HeroStats HeroStats => _heroStats;
    public Modifiers Equipment { get; }

    /// <summary>
    /// Casting to uint makes negative slots fail the bound test too, so any out-of-range slot
    /// returns null.
    /// </summary>
    public SpellDef? Spell(int slot) => (uint)slot < _spells.Length ? _spells[slot] : null;

    /// <summary>
    /// A cast needs no cooldown on the slot, enough fury, the hero in the normal state (not dodging
    /// or dashing) and no channel running.
    /// </summary>
    public bool SpellReady(int slot)
    {
        var sp = Spell(slot);
        return sp is not null && Hero.SpellCooldowns[slot] == 0
               && Hero.Fury >= sp.Cost && Hero.State == HeroState.Normal && Hero.ChannelTicks == 0;
    }

    public Hero Hero { get; } = new();
    /// <summary>
    /// Dead monsters stay in the list; loops skip them through Alive, and list order sets both
    /// update order and checksum order.
    /// </summary>
    public List<Monster> Monsters { get; } = [];
    public List<Trap> Traps { get; } = [];
    /// <summary>
    /// Monster and trap projectiles alike; all of them can hit only the hero.
    /// </summary>
    public List<Projectile> Projectiles { get; } = [];
    /// <summary>
    /// Summon telegraphs, embers, shockwaves and glue puddles, each removed by UpdateEffects when
    /// it runs out.
    /// </summary>
    public List<GroundEffect> Effects { get; } = [];
    /// <summary>
    /// Picked drops stay in the list, so a drop's Index remains its position and events can refer
    /// to it.
    /// </summary>
    public List<LootDrop> Drops { get; } = [];
    public List<SimBuilding> Buildings { get; } = [];
    /// <summary>
    /// Breakable elements; they share SimBuilding with production buildings and are told apart by
    /// Kind.
    /// </summary>
    public List<SimBuilding> Breakables { get; } = [];
    /// <summary>
    /// Tick the vault was entered, or -1 before that; it also guards the vault opening so it
    /// happens once.
    /// </summary>
    public int ChestsLootedTick { get; private set; } = -1;
    public IEnumerable<LootDrop> PickedLoot => Drops.Where(d => d.Picked);
    /// <summary>
    /// Cleared at the start of every Step while the raid runs, so callers must read events after
    /// each Step. Events raised by the constructor are lost at the first Step unless read before
    /// it.
    /// </summary>
    public List<SimEvent> Events { get; } = [];

    /// <summary>
    /// Rooms waiting to be revealed. A sorted set makes reveals, and the ids and random draws they
    /// cause, follow ascending room order.
    /// </summary>
    readonly SortedSet<int> _toReveal = [];
    /// <summary>
    /// Queued concealed rooms whose content has not arrived; TryReveal rebuilds it and Provide
    /// removes entries from it.
    /// </summary>
    readonly List<int> _missing = [];
    /// <summary>
    /// Elements supplied through Provide for concealed rooms; Reveal reads these instead of the
    /// setup castle.
    /// </summary>
    readonly Dictionary<int, List<PlacedElement>> _provided = [];
    readonly Dictionary<int, List<CastleEvent>> _providedEvents = [];
    /// <summary>
    /// Live copies of every revealed room event, in reveal order; each fires at most once.
    /// </summary>
    readonly List<LiveEvent> _events = [];
    readonly List<RoomLock> _locks = [];
    /// <summary>
    /// Next monster or trap id. It starts at 1, so ids are positive, which keeps them apart from
    /// the negative building keys in dash hits and from summoner id 0 used by event summons.
    /// </summary>
    int _nextId = 1;

    /// <summary>
    /// Runtime state of one castle event: its room, its position in that room's event list, and
    /// whether it has fired.
    /// </summary>
    sealed class LiveEvent
    {
        public int Room;
        public int Index;
        public bool Fired;
        public CastleEvent Def = null!;
    }

    /// <summary>
    /// Door cells that this lock turned into walls, and the tick at which UpdateLocks reopens them.
    /// </summary>
    sealed class RoomLock
    {
        public int Room;
        public int UntilTick;
        public List<Hex> Cells = [];
    }

    /// <summary>
    /// Fields toward the hero, keyed by confinement room (-1 for the whole grid), together with the
    /// hero cell and grid version they were built for.
    /// </summary>
    readonly Dictionary<int, (FlowField Field, Hex Cell, int Version)> _heroFields = new();
    /// <summary>
    /// Per monster id, fields toward that monster's last-seen hero position.
    /// </summary>
    readonly Dictionary<int, (FlowField Field, Hex Cell, int Version)> _searchFields = new();
    /// <summary>
    /// Per monster id, fields toward its spawn; keyed by version only, because the spawn never
    /// moves.
    /// </summary>
    readonly Dictionary<int, (FlowField Field, int Version)> _homeFields = new();

    /// <summary>
    /// Builds the starting state in order: it throws when the castle has no room, clones the castle
    /// with empty rooms, walls the dungeon door, scales hero stats, counts the monsters still to
    /// come, then enters the entrance and reveals what it can.
    /// </summary>
    public RaidSimulation(RaidSetup setup)
    {
        Setup = setup;
        var castle = setup.Castle;
        if (castle.RoomCount < 1)
            throw new ArgumentException("Le château doit avoir au moins une salle (la salle de sortie).");

        _rng = new DetRandom(setup.Seed);
        // The loot stream is seeded with the setup seed XORed with a constant, so the two
        // generators start from different seeds.
        _lootRng = new DetRandom(unchecked(setup.Seed ^ 0x5DEECE66Dul));
        // The simulation works on this clone with its rooms emptied. Setup.Castle keeps the full
        // description, and Reveal copies elements into the clone room by room.
        Castle = castle.Clone();
        foreach (var room in Castle.Rooms)
            room.Elements = [];

        Map = new CastleMap(Castle);
        Grid = Map.BuildGrid();
        _exitCells = [.. Map.ExitCells];
        // Dungeon door cells start as walls; only OpenDoor clears them, once the guardian has
        // fallen.
        foreach (var cell in Map.DungeonDoorCells)
            Grid.SetWall(cell, true);

        Stats = new RaidStats(Map.AreaCount);
        RoomEnteredTick = Enumerable.Repeat(-1, Map.AreaCount).ToArray();
        _revealed = new bool[castle.RoomCount];

        _heroMult = Curves.StatMultiplier(setup.HeroLevel);
        _contentMult = Curves.StatMultiplier(castle.Level);

        // Equipment, talents, runes, upgrades and passives collapse into one Modifiers value,
        // which is applied to the hero stats and to every spell.
        Equipment = Loadout.Resolve(setup.Equipment, setup.HeroLevel, setup.Talents, setup.HeroClass,
            setup.Runes, setup.Upgrades, setup.PowerTalents, setup.Passive);
        _heroStats = Loadout.Apply(GameContent.Current.Hero, Equipment);
        // Classes et sorts : leurs modificateurs entrent dans la mise à niveau avant l'application, comme pièces et runes.
        _spells = Loadout.SpellSlots(setup.HeroClass, setup.HeroLevel, setup.Spells)
            .Select(sp => sp is null ? null! : Loadout.Apply(sp, Equipment))
            .ToArray();
        DropLevel = DropLevelFor(castle, setup.HeroLevel);

        Hero.Pos = Hero.PrevPos = Map.HeroSpawn;
        // For example, a multiplier of 1.5 on a base MaxHp of 200 gives 300 HP, rounded to the
        // nearest integer.
        Hero.MaxHp = Hero.Hp = (_heroMult * _heroStats.MaxHp).RoundToInt();
        Hero.AttackDamage = (_heroMult * _heroStats.AttackDamage).RoundToInt();
        Hero.Potions = _heroStats.PotionCharges;

        // Concealed rooms only supply a monster count in the setup, since their elements are
        // unknown; other rooms count their listed elements of category Monster.
        for (var r = 0; r < castle.RoomCount; r++)
            _dormantMonsters += setup.Concealed.TryGetValue(r, out var n)
                ? n
                : castle.Rooms[r].Elements.Count(e => ContentDb.Get(e.Kind).Category == ElementCategory.Monster);
        _dormantMonsters++; // le gardien
        // MonstersAlive starts at the full expected count, so it covers rooms not yet revealed.
        MonstersAlive = _dormantMonsters;

        // Entering the entrance queues it and its neighbours. TryReveal then reveals them, or
        // records which concealed rooms are missing, before the first Step.
        EnterRoom(Map.Entrance);
        TryReveal();
    }

    public IReadOnlyList<int> MissingRooms => _missing;
    /// <summary>
    /// While true, every Step returns without advancing until Provide supplies each missing room.
    /// </summary>
    public bool AwaitingContent => _missing.Count > 0;
    public IReadOnlyCollection<int> PendingReveals => _toReveal;
    public bool IsRevealed(int room) => room >= 0 && room < _revealed.Length && _revealed[room];

    /// Force la révélation de tout le connu : appelé quand le joueur ne bouge plus, pour éviter les attentes muettes.
    public void RevealAllKnown()
    {
        // First queues every unrevealed room whose content is in the setup. It then reveals each
        // queued room that can be revealed now, leaving concealed rooms without content queued so
        // TryReveal keeps waiting for them.
        for (var r = 0; r < RoomCount; r++)
            if (!_revealed[r] && !Setup.Concealed.ContainsKey(r))
                _toReveal.Add(r);
        // ToList takes a snapshot because the loop removes entries from the set it is filtering.
        foreach (var r in _toReveal.Where(r => !Setup.Concealed.ContainsKey(r) || _provided.ContainsKey(r)).ToList())
        {
            Reveal(r);
            _toReveal.Remove(r);
        }
    }

    /// Le contenu d'une salle cachée arrive : la simulation peut franchir les salles concernées.
    public void Provide(int room, IEnumerable<PlacedElement> elements, IEnumerable<CastleEvent>? events = null)
    {
        // Only concealed rooms may be provided; any other index, including out-of-range ones,
        // throws. A second call for the same room replaces the earlier content, which only has an
        // effect before that room is revealed.
        if (room < 0 || room >= _revealed.Length || !Setup.Concealed.ContainsKey(room))
            throw new ArgumentOutOfRangeException(nameof(room), $"La salle {room} n'est pas cachée.");
        // Stores clones of the elements and events; a null event list becomes an empty one.
        _provided[room] = elements.Select(e => e.Clone()).ToList();
        _providedEvents[room] = (events ?? []).Select(e => e.Clone()).ToList();
        // The room may not be listed yet; the next TryReveal rebuilds the list anyway.
        _missing.Remove(room);
    }

    /// Dépose la salle cachée telle qu'elle arrive du serveur.
    public void Provide(RoomContent content)
    {
        Provide(content.Room, content.Elements, content.Events);
        // Guardian overrides travel with the exit room's content. They must arrive before that
        // room is revealed, because Reveal reads _providedGuardian when it creates the guardian.
        if (content.Room == Map.ExitRoom)
            _providedGuardian = (content.GuardianBehavior, content.GuardianGuardRadius);
    }

    /// Vrai si de nouvelles salles ont été révélées à cet appel.
    bool TryReveal()
    {
        // All or nothing: if any queued room is concealed and unprovided, nothing is revealed on
        // this call and _missing lists the blockers.
        _missing.Clear();
        foreach (var r in _toReveal)
            if (Setup.Concealed.ContainsKey(r) && !_provided.ContainsKey(r)) _missing.Add(r);
        if (_missing.Count > 0) return false;
        // SortedSet enumerates in ascending order, so reveal order, id assignment and the random
        // draws in CreateMonster depend only on which rooms are queued.
        foreach (var r in _toReveal) Reveal(r);
        _toReveal.Clear();
        return true;
    }

    void Reveal(int r)
    {
        // Concealed rooms read the provided content, which TryReveal and RevealAllKnown check for
        // before calling; other rooms read the setup castle.
        var hidden = Setup.Concealed.ContainsKey(r);
        var elements = hidden ? _provided[r] : Setup.Castle.Rooms[r].Elements;
        var events = hidden ? _providedEvents.GetValueOrDefault(r) ?? [] : Setup.Castle.Rooms[r].Events;
        _revealed[r] = true;

        // Each event is cloned once, and that clone is shared by the working castle and the live
        // list. Index is the event's position within this room's list, used by EventFired and the
        // CastleEvent payload.
        foreach (var (cdef, i) in events.Select((e, i) => (e.Clone(), i)))
        {
            Castle.Rooms[r].Events.Add(cdef);
            _events.Add(new LiveEvent { Room = r, Index = i, Def = cdef });
        }

        var anyObstacle = false;
        var trapCells = new List<Hex>();
        foreach (var e in elements)
        {
            Castle.Rooms[r].Elements.Add(e.Clone());
            var elementDef = ContentDb.Get(e.Kind);
            // Modifiers are computed against the working castle, which at this point holds only
            // elements revealed so far, up to and including this one.
            var mods = CastleModifiers.ForElement(Castle, r, e.Kind);
            var pos = Map.PositionOf(r, e);
            // A negative obstacle index means the element adds no obstacle. Any obstacle added
            // marks the grid as changed once the loop ends.
            var ob = Map.AddObstacle(Grid, r, e);
            anyObstacle |= ob >= 0;

            if (e.Kind == ElementKind.ProductionBuilding)
            {
                var hp = (_contentMult * GameContent.Current.Domain.BuildingHp).RoundToInt();
                Buildings.Add(new SimBuilding { Index = Buildings.Count, Id = e.Id ?? "", RoomIndex = r, Pos = pos, Obstacle = ob, Hp = hp, MaxHp = hp });
                continue;
            }
            if (ElementIds.IsBreakable(e.Kind))
            {
                // Breakable HP is at least 1, even when the content gives none or the scaling
                // rounds to 0.
                var hp = Math.Max(1, (_contentMult * (ContentDb.Breakable(e.Kind)?.Hp ?? 1)).RoundToInt());
                Breakables.Add(new SimBuilding { Index = Breakables.Count, Kind = e.Kind, Id = ElementIds.Of(e.Kind), RoomIndex = r, Pos = pos, Obstacle = ob, Hp = hp, MaxHp = hp });
                continue;
            }
            if (e.Kind == ElementKind.MiniBoss)
            {
                // An unknown mini-boss id falls back to the guardian definition.
                var boss = ContentDb.MiniBoss(e.Id) ?? ContentDb.GuardianDef;
                // Mini-bosses bypass the category switch below; they take their summon total from
                // the boss definition rather than from their stats.
                var miniBoss = CreateMonster(_nextId++, ElementKind.MiniBoss, boss.Stats, r, pos, e.Behavior, false, CastleModifiers.ForMiniBoss(Castle, r, e.Id), Map.FacingOf(r, e));
                miniBoss.GuardRadius = Fix.FromInt(ContentDb.Raid.ClampGuardRadius(e.GuardRadius));
                miniBoss.Boss = boss;
                miniBoss.SummonsLeft = boss.Summon?.Total ?? 0;
                Monsters.Add(miniBoss);
                _dormantMonsters--;
            }
            else switch (elementDef.Category)
            {
                case ElementCategory.Monster:
                    var m = CreateMonster(_nextId++, e.Kind, ContentDb.Monsters[e.Kind], r, pos, e.Behavior, false, mods, Map.FacingOf(r, e));
                    m.GuardRadius = Fix.FromInt(ContentDb.Raid.ClampGuardRadius(e.GuardRadius));
                    Monsters.Add(m);
                    _dormantMonsters--;
                    break;
                case ElementCategory.Trap:
                    var t = CreateTrap(_nextId++, e, r, mods);
                    t.Obstacle = ob;
                    Traps.Add(t);
                    trapCells.Add(HexGeometry.CellAt(pos));
                    break;
            }
        }
        // Caches are placed only after every element of the room has added its obstacle, so a
        // cache never goes on a cell that a later element fills.
        foreach (var c in trapCells)
            PlaceTrapCache(r, c);

        if (r == Map.ExitRoom)
        {
            // The guardian faces the exit room's centre. If it stands exactly on the centre, the
            // vector is zero and it faces +Y instead.
            var toward = HexGeometry.Center(Map.Center(Map.ExitRoom)) - Map.GuardianPos;
            var guardian = ContentDb.GuardianFor(Castle);
            (Castle.GuardianBehavior, Castle.GuardianGuardRadius) = hidden ? _providedGuardian : (Setup.Castle.GuardianBehavior, Setup.Castle.GuardianGuardRadius);
            // Created as kind Ogre with guardian set to true, so CreateMonster leaves its summons
            // and special cooldown at 0; the lines below then set guard radius, boss definition
            // and summons from the guardian data.
            Guardian = CreateMonster(_nextId++, ElementKind.Ogre, guardian.Stats, Map.ExitRoom, Map.GuardianPos,
                Castle.GuardianBehaviorOrDefault, true, CastleModifiers.ForGuardian(Castle), toward.IsZero ? new FixVec2(Fix.Zero, Fix.One) : toward.Normalized());
            Guardian.GuardRadius = Fix.FromInt(ContentDb.Raid.ClampGuardRadius(Castle.GuardianGuardRadius));
            Guardian.Boss = guardian;
            Guardian.SummonsLeft = guardian.Summon?.Total ?? 0;
            Monsters.Add(Guardian);
            _dormantMonsters--;
        }

        // One version bump per room, however many obstacles it added.
        if (anyObstacle) GridVersion++;
        Events.Add(new SimEvent(SimEventType.RoomRevealed, HexGeometry.Center(Map.Center(r)), r));
    }

    void QueueNeighbors(int area)
    {
        // Queues every unrevealed room across each side of the area, plus the area itself if it is
        // a room. A room is therefore revealed while the hero is still in a neighbouring area.
        foreach (var side in Sides.All)
        {
            var n = Map.Neighbor(area, side);
            if (Map.IsRoom(n) && !_revealed[n]) _toReveal.Add(n);
        }
        if (Map.IsRoom(area) && !_revealed[area]) _toReveal.Add(area);
    }

    public int RoomAt(FixVec2 p)
    {
        // Positions outside every area map to the entrance, so callers can index per-area arrays
        // without a bounds check.
        var area = Map.AreaAt(p);
        return area < 0 ? Map.Entrance : area;
    }

    Monster CreateMonster(int id, ElementKind kind, MonsterStats baseStats, int room, FixVec2 pos,
        MonsterBehavior behavior, bool guardian, Modifiers mods, FixVec2 facing)
    {
        // A zero cooldown modifier reuses the base stats as they are; otherwise the attack
        // cooldown is rescaled.
        var stats = mods.Cooldown == 0
            ? baseStats
            : baseStats.WithCooldown(Modifiers.Ticks(baseStats.CooldownTicks, mods.Cooldown));
        var hp = (_contentMult * Modifiers.Percent(stats.MaxHp, mods.Hp)).RoundToInt();
        // Sight falls back to the raid default when the stat is zero, then adds the sight modifier
        // and is floored at one unit. The first-attack delay draws from _rng, so creation order
        // shifts all later gameplay randomness. Guardians start with no special cooldown and no
        // summons. Heal percent is scaled by the damage modifier.
        return new Monster
        {
            Id = id, Kind = kind, IsGuardian = guardian, Stats = stats, Behavior = behavior,
            RoomIndex = room,
            Sight = Fix.Max(Fix.One, (stats.Sight > Fix.Zero ? stats.Sight : ContentDb.Raid.DefaultSight) + Fix.FromInt(mods.Sight)),
            GuardRadius = Fix.FromInt(ContentDb.Raid.GuardRadiusDefault),
            Pos = pos, PrevPos = pos, Spawn = pos, Facing = facing, PostFacing = facing,
            Radius = stats.Radius,
            Speed = Modifiers.Percent(stats.Speed, mods.Speed),
            Hp = hp, MaxHp = hp, Damage = (_contentMult * Modifiers.Percent(stats.Damage, mods.Damage)).RoundToInt(),
            AttackCooldown = _rng.Range(ContentDb.Raid.FirstAttackMinTicks, ContentDb.Raid.FirstAttackMaxTicks),
            SpecialCooldown = guardian ? 0 : _rng.Range(30, 60),
            HealPercent = Modifiers.Percent(stats.HealPercent, mods.Damage), SummonsLeft = guardian ? 0 : stats.SummonTotal,
        };
    }

    Trap CreateTrap(int id, PlacedElement e, int room, Modifiers mods)
    {
        var stats = ContentDb.Traps[e.Kind];
        var ts = mods.Cooldown == 0 ? stats : stats.WithIdle(Modifiers.Ticks(stats.IdleTicks, mods.Cooldown));
        var center = Map.PositionOf(room, e);
        var trap = new Trap
        {
            Id = id, Kind = e.Kind, Stats = ts, RoomIndex = room,
            Aim = Map.FacingOf(room, e), Center = center,
            Damage = (_contentMult * Modifiers.Percent(ts.Damage, mods.Damage)).RoundToInt(),
            State = TrapState.Ready,
        };
        // Cyclic traps start mid-cycle, at a phase taken from the trap centre and folded into
        // 1..IdleTicks, so traps at different spots do not fire in step. The double modulo handles
        // negative phases, since C# % keeps the sign. For example, IdleTicks 60 and phase -5 give
        // ((-5 % 60) + 60) % 60 = 55, so StateTicks is 56.
        if (e.Kind is ElementKind.Spikes or ElementKind.CrossbowTurret or ElementKind.DartLauncher or ElementKind.PendulumBlade)
        {
            var phase = (center.X.Raw >> 14) * 7 + (center.Y.Raw >> 14) * 13;
            trap.State = TrapState.Rearm;
            trap.StateTicks = 1 + (int)((phase % ts.IdleTicks + ts.IdleTicks) % ts.IdleTicks);
        }
        // Line traps compute their segment once, when created: TrapGeometry.Line gives its start,
        // its end and whether a wall blocks it. The aim stays locked for the whole raid, and a
        // blocked flamethrower or dart launcher never harms the hero.
        if (e.Kind is ElementKind.Flamethrower or ElementKind.PendulumBlade or ElementKind.DartLauncher)
        {
            var (lockedStart, lockedEnd, blocked) = TrapGeometry.Line(Grid, e.Kind, ts.Range, center, trap.Aim);
            trap.LockedDir = trap.Aim;
            trap.FlameStart = lockedStart;
            trap.FlameEnd = lockedEnd;
            trap.FlameBlocked = blocked;
        }
        return trap;
    }

    public void Step(SimInput input)
    {
        // A finished raid ignores any further input.
        if (Status != RaidStatus.Running) return;

        Events.Clear();
        // Events are cleared before the reveal check, so a stalled step reports nothing. The tick
        // does not advance, and that call's input is dropped.
        if (_toReveal.Count > 0 && !TryReveal()) return; // contenu à fournir : la simulation s'arrête

        // PrevPos records where everything stood before this tick's movement.
        Tick++;
        Hero.PrevPos = Hero.Pos;
        foreach (var m in Monsters) m.PrevPos = m.Pos;
        foreach (var p in Projectiles) p.PrevPos = p.Pos;

        // Abandon ends the raid after the tick counter has advanced but before anything moves.
        if (input.Has(InputButtons.Abandon))
        {
            End(RaidStatus.Defeat, DefeatReason.Abandon);
            return;
        }

        // The hero moves first, so loot pickup, room entry and every monster decision below see
        // the new position.
        UpdateHero(input);
        PickUpLoot();
        var current = HeroRoom;
        // First entry records the tick and queues the neighbouring rooms; they are revealed at the
        // start of the next Step.
        if (RoomEnteredTick[current] < 0) EnterRoom(current);
        Stats.TicksPerRoom[current]++;

        foreach (var m in Monsters)
            if (m.Alive) UpdateMonster(m);
        // Separation runs after every monster has moved, so overlaps created this tick are
        // resolved before traps and projectiles test positions.
        SeparateMonsters();

        // Hit flashes of buildings and breakables count down here; monster flashes count down in
        // UpdateMonster.
        foreach (var b in Buildings.Concat(Breakables)) if (b.HitFlashTicks > 0) b.HitFlashTicks--;

        foreach (var t in Traps)
            if (t.Alive) UpdateTrap(t);
        UpdateProjectiles();
        UpdateEffects();
        UpdateHeat(input);
        UpdateEvents();
        UpdateLocks();

        // Porte de la crypte : ouverte à la mort du gardien, une fois qu'aucun monstre ne poursuit plus le héros.
        if (!DungeonDoorOpen && Hero.Alive && Guardian is { Alive: false } && Monsters.All(m => !m.Alive || !m.Aggro))
        {
            // Requires a dead guardian and no living monster still chasing. The test runs every
            // tick, so the door opens as soon as the last pursuer dies or loses aggro.
            DungeonDoorOpen = true;
            OpenDoor(Map.DungeonDoorCells);
            Events.Add(new SimEvent(SimEventType.DungeonDoorOpened, Map.DungeonDoorPosition));
        }

        // Sortie : victoire dès que le héros pose le pied sur une case de sortie ouverte.
        if (ExitOpen && Hero.Alive && _exitCells.Contains(HexGeometry.CellAt(Hero.Pos)))
        {
            // Victory is tested before death and timeout, so reaching an open exit cell wins even
            // on the final tick.
            End(RaidStatus.Victory, DefeatReason.None);
            return;
        }

        if (Hero.Hp <= 0)
        {
            // The raid ends here, not in DamageHero, so the room and position recorded are those
            // at the end of the tick.
            Stats.DeathRoom = HeroRoom;
            Stats.DeathPos = Hero.Pos;
            End(RaidStatus.Defeat, DefeatReason.Death);
            return;
        }

        // Timeout is checked last, so a raid can still end in victory or death on its final tick.
        if (Tick >= Setup.TimeLimitTicks)
            End(RaidStatus.Defeat, DefeatReason.Timeout);
    }

    void End(RaidStatus status, DefeatReason reason)
    {
        Status = status;
        Reason = reason;
    }

    void EnterRoom(int room)
    {
        // Also runs for non-room areas: they get an entry tick and queue their neighbours but do
        // not count as visited rooms.
        RoomEnteredTick[room] = Tick;
        QueueNeighbors(room);
        if (Map.IsRoom(room)) Stats.RoomsVisited++;

        // Salle finale : l'entrée du trésor ouvre le coffre, et la sortie se dévoile.
        if (Map.IsVault(room) && ChestsLootedTick < 0)
        {
            // ChestsLootedTick being set means the vault opens the exit only once.
            ChestsLootedTick = Tick;
            Events.Add(new SimEvent(SimEventType.ChestsLooted, HexGeometry.Center(Map.Center(room))));
            ExitOpen = true;
            OpenDoor(_exitCells);
            Events.Add(new SimEvent(SimEventType.ExitOpened, Map.ExitPosition));
        }
    }

    void OpenDoor(IEnumerable<Hex> cells)
    {
        // Clears the walls and bumps GridVersion so flow fields route through the opening.
        foreach (var c in cells) Grid.SetWall(c, false);
        GridVersion++;
    }

    /// <summary>
    /// A room wakes RoomGraceTicks after first entry; until then its traps, their hazards and forge
    /// heat stay idle. Non-room areas are never awake.
    /// </summary>
    public bool IsRoomAwake(int room) => Map.IsRoom(room) && RoomEnteredTick[room] >= 0
        && Tick - RoomEnteredTick[room] >= ContentDb.RoomGraceTicks;

    void UpdateHero(SimInput input)
    {
        var hero = Hero;
        // All hero timers count down once per tick before input is read. Slows and buffs reset
        // their values on the tick they expire.
        if (hero.AttackCooldown > 0) hero.AttackCooldown--;
        if (hero.DodgeCooldown > 0) hero.DodgeCooldown--;
        if (hero.PotionCooldown > 0) hero.PotionCooldown--;
        if (hero.AttackAnimTicks > 0) hero.AttackAnimTicks--;
        if (hero.HurtFlashTicks > 0) hero.HurtFlashTicks--;
        if (hero.SlowTicks > 0 && --hero.SlowTicks == 0) hero.SlowFactor = Fix.One;
        if (hero.BuffTicks > 0 && --hero.BuffTicks == 0) { hero.BuffSpeed = hero.BuffArmor = hero.BuffDamage = 0; }
        for (var s = 0; s < hero.SpellCooldowns.Length; s++)
            if (hero.SpellCooldowns[s] > 0) hero.SpellCooldowns[s]--;

        // A zero aim keeps the previous facing. Move input is clamped to unit length, so oversized
        // input is no faster than full input.
        var aim = input.Aim;
        if (!aim.IsZero) hero.Facing = aim.Normalized();
        var move = input.Move;
        if (move.LengthSquared > Fix.One) move = move.Normalized();

        var slowFactor = hero.SlowTicks > 0 ? hero.SlowFactor : Fix.One;

        // État « neutre » : l'esquive prime sur les sorts.
        if (hero.State == HeroState.Normal)
        {
            // Dodge wins when both dodge and a spell are pressed. The dash direction is the move
            // input, or the facing when standing still.
            if (input.Has(InputButtons.Dodge) && hero.DodgeCooldown == 0)
            {
                hero.State = HeroState.Dodging;
                hero.StateTicks = _heroStats.DodgeTicks;
                hero.DashDir = move.IsZero ? hero.Facing : move.Normalized();
                hero.DodgeCooldown = _heroStats.DodgeCooldownTicks;
            }
            else
            {
                // Only the first pressed and ready slot casts per tick.
                for (var s = 0; s < _spells.Length; s++)
                {
                    if (!input.Has(SpellButtons.Of(s)) || !SpellReady(s)) continue;
                    Cast(s);
                    break;
                }
            }
        }

        // Potions work in any state but need a charge, a free cooldown and missing HP, so none is
        // spent at full health.
        if (input.Has(InputButtons.Potion) && hero.Potions > 0 && hero.PotionCooldown == 0 && hero.Hp < hero.MaxHp)
        {
            hero.Potions--;
            hero.PotionCooldown = _heroStats.PotionCooldownTicks;
            Heal(_heroStats.PotionHealPercent);
            Stats.PotionsUsed++;
        }

        switch (hero.State)
        {
            case HeroState.Dodging:
                // Dodging moves at DodgeSpeed along the locked direction until StateTicks runs
                // out, then returns to the normal state.
                hero.Pos = MoveWithCollision(hero.Pos, hero.DashDir * (_heroStats.DodgeSpeed * Dt), HeroWallRadius);
                if (--hero.StateTicks <= 0) hero.State = HeroState.Normal;
                break;

            case HeroState.Dashing:
                var spell = _spells[hero.DashSpell];
                var step = hero.DashDir * (spell.Speed * Dt);
                var before = hero.Pos;
                hero.Pos = MoveWithCollision(hero.Pos, step, HeroWallRadius);
                DashHits(spell);
                // The dash stops early when collision let it travel less than half the intended
                // step; squared distances are compared, hence the factor 4. For example, a 0.4
                // step that moves only 0.15 gives 0.09 < 0.16, so the dash ends.
                var blocked = FixVec2.DistanceSquared(before, hero.Pos) * 4 < step.LengthSquared;
                if (--hero.StateTicks <= 0 || blocked)
                {
                    hero.State = HeroState.Normal;
                    hero.DashSpell = -1;
                }
                break;

            default:
                // Speed is built as base × slow factor, then the shout buff, then the channel's
                // MovePercent - 100 as a modifier, so a MovePercent of 100 is the neutral value.
                var speed = _heroStats.Speed * slowFactor;
                if (hero.BuffTicks > 0 && hero.BuffSpeed != 0)
                    speed = Modifiers.Percent(speed, hero.BuffSpeed);
                if (hero.ChannelTicks > 0) speed = Modifiers.Percent(speed, _spells[hero.ChannelSpell].MovePercent - 100);
                hero.Pos = MoveWithCollision(hero.Pos, move * (speed * Dt), HeroWallRadius);
                // Melee needs the normal state, a free cooldown and no channel running.
                if (input.Has(InputButtons.Attack) && hero.AttackCooldown == 0 && hero.ChannelTicks == 0)
                {
                    hero.AttackCooldown = _heroStats.AttackCooldownTicks;
                    hero.AttackAnimTicks = _heroStats.AttackAnimTicks;
                    MeleeAttack();
                }
                break;
        }

        // Canalisation du tourbillon : zone centrée sur le héros, frappée à intervalles réguliers.
        if (hero.ChannelTicks > 0)
        {
            var channelSpell = _spells[hero.ChannelSpell];
            // Hits when the elapsed channel time is a multiple of IntervalTicks, with the cast
            // tick counted as 0. For example, DurationTicks 60 and IntervalTicks 15 hit at elapsed
            // 0, 15, 30 and 45.
            if ((channelSpell.DurationTicks - hero.ChannelTicks) % channelSpell.IntervalTicks == 0)
                AreaHit(hero.Pos, channelSpell.Radius, SpellDamage(channelSpell), 0);
            if (--hero.ChannelTicks == 0) hero.ChannelSpell = -1;
        }
    }

    void Cast(int slot)
    {
        var hero = Hero;
        var spell = _spells[slot];
        // Fury is charged and refunded together, then capped at MaxFury; SpellReady has already
        // checked that Fury covers the cost.
        hero.Fury = Math.Min(_heroStats.MaxFury, hero.Fury - spell.Cost + spell.Gain);
        hero.SpellCooldowns[slot] = spell.CooldownTicks;
        Stats.SpellsCast++;
        Events.Add(new SimEvent(SimEventType.SpellCast, hero.Pos, slot));

        switch (spell.Behavior)
        {
            case SpellBehavior.Dash:
                hero.State = HeroState.Dashing;
                hero.StateTicks = spell.DurationTicks;
                hero.DashDir = hero.Facing;
                hero.DashSpell = slot;
                // Each dash starts with an empty hit set, so every target can be struck once per
                // dash.
                hero.DashHits.Clear();
                break;
            case SpellBehavior.Whirl:
                hero.ChannelTicks = spell.DurationTicks;
                hero.ChannelSpell = slot;
                break;
            case SpellBehavior.Nova:
                AreaHit(hero.Pos, spell.Radius, SpellDamage(spell), spell.StunTicks);
                break;
            case SpellBehavior.Strike:
                hero.AttackAnimTicks = _heroStats.AttackAnimTicks;
                // Strike grants fury for each target struck, like a melee swing.
                var struck = ArcHit(spell.Range, spell.ArcCos, SpellDamage(spell), spell.StunTicks);
                hero.Fury = Math.Min(_heroStats.MaxFury, hero.Fury + struck * _heroStats.FuryPerHit);
                break;
            case SpellBehavior.Shout:
                hero.BuffTicks = spell.DurationTicks;
                hero.BuffDamage = spell.BuffDamage; hero.BuffArmor = spell.BuffArmor; hero.BuffSpeed = spell.BuffSpeed;
                // Shout stuns only when it has both a radius and stun ticks. Zero damage leaves
                // buildings untouched but still turns every monster hit aggressive.
                if (spell.Radius > Fix.Zero && spell.StunTicks > 0) AreaHit(hero.Pos, spell.Radius, 0, spell.StunTicks);
                break;
            case SpellBehavior.Heal:
                Heal(spell.HealPercent);
                break;
        }
    }

    void Heal(int percent)
    {
        var hero = Hero;
        // Capped at missing HP. For example, MaxHp 250 at 30% heals 75, or only 20 if the hero is
        // 20 below max; the event reports the amount actually healed.
        var healed = Math.Min(hero.MaxHp - hero.Hp, hero.MaxHp * percent / 100);
        hero.Hp += healed;
        Events.Add(new SimEvent(SimEventType.HeroHealed, hero.Pos, healed));
    }

    int HeroDamage(int baseDamage)
    {
        var d = baseDamage;
        // The shout buff adjusts damage only while its timer runs.
        if (Hero.BuffTicks > 0 && Hero.BuffDamage != 0) d = Modifiers.Percent(d, Hero.BuffDamage);
        return d;
    }

    /// <summary>
    /// Spell damage scales with the hero level multiplier, then with the shout buff.
    /// </summary>
    int SpellDamage(SpellDef spell) => HeroDamage((_heroMult * spell.Damage).RoundToInt());

    /// <summary>
    /// Bosses shorten stuns by integer division: 60 ticks with StunDivisor 3 give 20, while 2 ticks
    /// with divisor 3 give 0.
    /// </summary>
    static int StunFor(Monster m, int ticks) => m.Boss is { } b ? ticks / b.StunDivisor : ticks;

    void MeleeAttack()
    {
        var hero = Hero;
        // Fury is earned per target struck, buildings and breakables included.
        var hit = ArcHit(_heroStats.AttackRange, _heroStats.AttackArcCos, HeroDamage(hero.AttackDamage), 0);
        hero.Fury = Math.Min(_heroStats.MaxFury, hero.Fury + hit * _heroStats.FuryPerHit);
    }

    /// Touche tout ce qui est proche et face au héros ; renvoie le nombre de cibles.
    int ArcHit(Fix range, Fix arcCos, int dmg, int stun)
    {
        var count = 0;
        foreach (var m in Monsters)
            if (m.Alive && InArc(m.Pos, m.Radius, range, arcCos))
            {
                DamageMonster(m, dmg, StunFor(m, stun));
                count++;
            }
        foreach (var b in Buildings.Concat(Breakables))
            if (!b.Broken && InArc(b.Pos, HexGeometry.InnerRadius, range, arcCos))
            {
                DamageBuilding(b, dmg);
                count++;
            }
        return count;
    }

    void DamageBuilding(SimBuilding b, int dmg)
    {
        // Broken targets and zero damage are ignored, so stun-only area hits do not flash
        // buildings. Every Kind other than ProductionBuilding, meaning every breakable, reports
        // obstacle events.
        if (b.Broken || dmg <= 0) return;
        var isBreakable = b.Kind != ElementKind.ProductionBuilding;
        b.Hp -= dmg;
        b.HitFlashTicks = 4;
        Events.Add(new SimEvent(isBreakable ? SimEventType.ObstacleHit : SimEventType.BuildingHit, b.Pos, dmg));
        if (b.Hp > 0) return;
        // On breaking, HP is clamped to 0, the obstacle leaves the grid and GridVersion changes,
        // so paths can cross the spot.
        b.Hp = 0;
        b.BrokenTick = Tick;
        Grid.RemoveObstacle(b.Obstacle);
        GridVersion++;
        Events.Add(new SimEvent(isBreakable ? SimEventType.ObstacleBroken : SimEventType.BuildingBroken, b.Pos, b.Index));
    }

    bool InArc(FixVec2 target, Fix targetRadius, Fix range, Fix arcCos)
    {
        // Three tests: beyond range plus the target's radius misses; overlapping the hero's body
        // always hits, whatever the facing; otherwise the target must be in front and inside the
        // arc.
        var d = target - Hero.Pos;
        var maxDist = range + targetRadius;
        var dist2 = d.LengthSquared;
        if (dist2 > maxDist * maxDist) return false;
        var melee = _heroStats.Radius + targetRadius;
        if (dist2 <= melee * melee) return true;
        var cos = Hero.Facing.Dot(d);
        if (cos <= Fix.Zero) return false;
        // Compares without a square root. Facing is unit length, so the dot product is |d|·cosθ,
        // and once it is positive the test means cosθ ≥ arcCos. For example, arcCos 0.5 accepts
        // targets within 60° of the facing.
        return cos * cos >= arcCos * arcCos * dist2;
    }

    void DashHits(SpellDef spell)
    {
        var hero = Hero;
        var dmg = SpellDamage(spell);
        foreach (var m in Monsters)
        {
            if (!m.Alive || hero.DashHits.Contains(m.Id)) continue;
            // Contact reach is both radii plus 0.2.
            var hitDist = _heroStats.Radius + m.Radius + Fix.Milli(200);
            if (FixVec2.DistanceSquared(hero.Pos, m.Pos) > hitDist * hitDist) continue;
            hero.DashHits.Add(m.Id);
            // A dash with neither damage nor stun still marks monsters as struck but leaves them
            // untouched and earns no fury.
            if (dmg > 0 || spell.StunTicks > 0)
            {
                DamageMonster(m, dmg, StunFor(m, spell.StunTicks));
                hero.Fury = Math.Min(_heroStats.MaxFury, hero.Fury + _heroStats.FuryPerHit);
            }
        }
        foreach (var b in Buildings.Concat(Breakables))
        {
            // Building keys are negative, so they never match monster ids, which start at 1.
            // Breakables start at -100001, so they stay apart from production buildings while
            // there are fewer than 100000 of those.
            var key = b.Kind == ElementKind.ProductionBuilding ? -1 - b.Index : -100_001 - b.Index;
            var hitDist = _heroStats.Radius + HexGeometry.InnerRadius + Fix.Milli(200);
            if (b.Broken || hero.DashHits.Contains(key)
                || FixVec2.DistanceSquared(hero.Pos, b.Pos) > hitDist * hitDist) continue;
            hero.DashHits.Add(key);
            DamageBuilding(b, dmg);
        }
    }

    void AreaHit(FixVec2 center, Fix r, int dmg, int stun)
    {
        foreach (var m in Monsters)
        {
            // Reach is measured from the centre, adding the target's radius to the area radius.
            var range = r + m.Radius;
            if (m.Alive && FixVec2.DistanceSquared(center, m.Pos) <= range * range)
                DamageMonster(m, dmg, StunFor(m, stun));
        }
        foreach (var b in Buildings.Concat(Breakables))
        {
            var range = r + HexGeometry.InnerRadius;
            if (!b.Broken && FixVec2.DistanceSquared(center, b.Pos) <= range * range)
                DamageBuilding(b, dmg);
        }
    }

    void AddDrop(LootSource source, FixVec2 pos, int room)
    {
        // Index is the drop's position in Drops, which never shrinks.
        var drop = new LootDrop { Index = Drops.Count, Source = source, Pos = pos, Room = room };
        Drops.Add(drop);
        Events.Add(new SimEvent(SimEventType.LootDropped, pos, drop.Index));
    }

    void DropMonsterLoot(Monster m)
    {
        var rules = GameContent.Current.Inventory.Drops;
        if (m.IsGuardian)
        {
            // The guardian drops GuardianDrops items 0.5 units out along successive hex
            // directions, reusing directions when there are more drops than directions.
            for (var i = 0; i < rules.GuardianDrops; i++)
            {
                var dir = HexGeometry.Direction(HexDirs.All[i % HexDirs.All.Length]) * Fix.Milli(500);
                AddDrop(LootSource.Guardian, m.Pos + dir, m.RoomIndex);
            }
        }
        else if (m.Kind == ElementKind.MiniBoss)
        {
            // Mini-bosses always drop; ordinary monsters roll MonsterPercent on the loot stream.
            AddDrop(LootSource.MiniBoss, m.Pos, RoomAt(m.Pos));
        }
        else if (_lootRng.Chance(rules.MonsterPercent))
        {
            AddDrop(LootSource.Monster, m.Pos, RoomAt(m.Pos));
        }
    }

    void PlaceTrapCache(int room, Hex trapCell)
    {
        // Rolls TrapPercent, then scans the neighbour directions from a random start and places
        // the cache on the first open cell inside the same room. If no cell qualifies, there is no
        // cache.
        if (!_lootRng.Chance(GameContent.Current.Inventory.Drops.TrapPercent)) return;
        var start = _lootRng.Next(HexDirs.All.Length);
        for (var i = 0; i < HexDirs.All.Length; i++)
        {
            var cell = trapCell + HexDirs.Offset(HexDirs.All[(start + i) % HexDirs.All.Length]);
            if (!Grid.IsSolid(cell) && Map.AreaAt(cell) == room)
            {
                AddDrop(LootSource.Trap, HexGeometry.Center(cell), room);
                return;
            }
        }
    }

    void PickUpLoot()
    {
        if (!Hero.Alive) return;
        // Reach is the content pickup radius plus the hero radius; drops already picked are
        // skipped, so each is picked once.
        var range = GameContent.Current.Inventory.Drops.PickupRadius + _heroStats.Radius;
        foreach (var d in Drops)
        {
            if (d.Picked || FixVec2.DistanceSquared(Hero.Pos, d.Pos) > range * range) continue;
            d.PickedTick = Tick;
            Events.Add(new SimEvent(SimEventType.LootPicked, d.Pos, d.Index));
        }
    }

    void DamageMonster(Monster m, int dmg, int stun)
    {
        // Does not check Alive; callers filter out dead monsters. Any hit, even for zero damage,
        // alerts the monster, turns it aggressive, records the hero's position as last seen, and
        // pulls others if it was not already chasing.
        m.Hp -= dmg;
        m.HitFlashTicks = 4;
        var wasAggro = m.Aggro;
        m.Alerted = m.Aggro = true;
        m.LastSeenTick = Tick;
        m.LastSeenPos = Hero.Pos;
        if (!wasAggro) Pull(m);
        Events.Add(new SimEvent(SimEventType.MonsterHit, m.Pos, dmg));
        if (stun > 0)
        {
            // A new stun never shortens a longer one already running.
            m.StunTicks = Math.Max(m.StunTicks, stun);
            if (m.State is MonsterState.Windup or MonsterState.Charging)
            {
                // Stun pendant l'attaque : l'attaque s'annule (le télégraphe disparaît).
                // Recover, pas Chase : le gardien ne glisse pas un pas vers le héros entre deux coups.
                m.State = MonsterState.Recover;
                m.StateTicks = 1;
                // ... mais le stun ne rembourse rien : le coup doit pouvoir partir juste derrière (sinon le gardien ne tape jamais).
                m.AttackCooldown = Math.Max(m.AttackCooldown, m.Stats.CooldownTicks / 2);
            }
        }
        // Rage du gardien sous son seuil de points de vie.
        if (m.Boss is { } boss && !m.Enraged && m.Hp > 0 && m.Hp * 100 < m.MaxHp * boss.EnrageThresholdPercent)
        {
            // For example, MaxHp 1000 with a threshold of 30 enrages once HP drops below 300 (HP ×
            // 100 < 30000); a killing blow never enrages.
            m.Enraged = true;
            m.Speed = Modifiers.Percent(m.Speed, boss.EnrageSpeedPercent);
            m.Damage = Modifiers.Percent(m.Damage, boss.EnrageDamagePercent);
            // Les capacités de fureur démarrent avec leur premier délai : la rage n'appelle pas une pluie sur l'instant.
            m.RainCooldown = boss.Rain?.FirstDelayTicks ?? 0;
            m.BossSummonCooldown = boss.Summon?.FirstDelayTicks ?? 0;
            m.WaveCooldown = boss.Wave?.FirstDelayTicks ?? 0;
            Events.Add(new SimEvent(SimEventType.GuardianEnraged, m.Pos));
        }
        // Rage des élites (standard, mini-boss). Le gardien a la sienne.
        if (m.Stats.RageThresholdPercent > 0 && !m.IsGuardian && !m.Enraged && m.Hp > 0
            && m.Hp * 100 < m.MaxHp * m.Stats.RageThresholdPercent)
        {
            // The boss branch sets Enraged first, so a monster with a boss definition never also
            // takes the elite rage on the same hit.
            m.Enraged = true;
            m.Speed = Modifiers.Percent(m.Speed, m.Stats.RageSpeedPercent);
            m.Damage = Modifiers.Percent(m.Damage, m.Stats.RageDamagePercent);
            Events.Add(new SimEvent(SimEventType.MonsterEnraged, m.Pos));
        }
        if (m.Hp <= 0)
        {
            // HP is clamped at 0 and the counters update once, since later hits are filtered by
            // Alive. Summoned monsters leave no loot.
            m.Hp = 0;
            MonstersAlive--;
            Stats.MonstersKilled++;
            Events.Add(new SimEvent(SimEventType.MonsterKilled, m.Pos));
            if (!m.Summoned) DropMonsterLoot(m);
        }
    }

    void DamageHero(int dmg, string cause, bool dodgeable = true)
    {
        var hero = Hero;
        if (!hero.Alive) return;
        // Dodgeable hits are absorbed while the hero is invulnerable and counted as dodges; forge
        // heat passes dodgeable false and always lands.
        if (dodgeable && hero.Invulnerable)
        {
            Stats.DodgedHits++;
            Events.Add(new SimEvent(SimEventType.HeroDodged, hero.Pos));
            return;
        }
        // L'armure du cri réduit les coups reçus, sans descendre sous 1.
        if (hero.BuffTicks > 0 && hero.BuffArmor > 0) dmg = Math.Max(1, Modifiers.Percent(dmg, -hero.BuffArmor));
        // HP may reach 0 here, but the raid only ends in Step's death check at the end of the
        // tick.
        hero.Hp -= dmg;
        hero.HurtFlashTicks = 5;
        hero.Fury = Math.Min(_heroStats.MaxFury, hero.Fury + _heroStats.FuryWhenHurt);
        // Damage is booked to the room the hero is in when hit.
        Stats.DamageTakenPerRoom[HeroRoom] += dmg;
        Events.Add(new SimEvent(SimEventType.HeroHurt, hero.Pos, dmg));
        if (hero.Hp <= 0)
        {
            hero.Hp = 0;
            Stats.DeathCause = cause;
        }
    }

    /// <summary>
    /// Tests the hero against a hazard, passing half the hero radius as the margin to
    /// Hazard.Contains.
    /// </summary>
    bool HeroInside(in Hazard hz) => hz.Contains(Hero.Pos, _heroStats.Radius / 2);

    /// Forge : le héros resté immobile trop longtemps dans une salle éveillée brûle à intervalles réguliers.
    void UpdateHeat(SimInput input)
    {
        var hero = Hero;
        // Moving, dodging, dashing or being in a room that is not awake resets the stillness
        // count.
        if (!input.Move.IsZero || hero.State != HeroState.Normal || !IsRoomAwake(HeroRoom))
        {
            hero.StillTicks = 0;
            return;
        }
        hero.StillTicks++;
        // For example, with a grace of 90 and an interval of 30, burns come at 120, 150 and 180
        // ticks of stillness. Each burn takes ForgeHeatPercent of max HP, at least 1.
        var elapsed = hero.StillTicks - ContentDb.ForgeHeatGraceTicks;
        if (elapsed <= 0 || elapsed % ContentDb.ForgeHeatIntervalTicks != 0) return;
        DamageHero(Math.Max(1, hero.MaxHp * ContentDb.ForgeHeatPercent / 100), GameContent.Current.Burn.Name, dodgeable: false);
        Events.Add(new SimEvent(SimEventType.Heat, hero.Pos));
    }

    FlowField HeroField(int room)
    {
        // Reuses the cached field while the hero stays in the same cell and the grid is unchanged;
        // otherwise it recomputes into the same FlowField object. When the key is missing, cached
        // is the default tuple, so Field is null and a new field is made.
        var goal = HexGeometry.CellAt(Hero.Pos);
        if (_heroFields.TryGetValue(room, out var cached) && cached.Cell == goal && cached.Version == GridVersion)
            return cached.Field;
        var field = cached.Field ?? new FlowField(Grid);
        // Room -1 searches the whole grid; any other room confines the search to cells of that
        // area.
        if (room >= 0)
            field.Compute(goal, c => InRoom(c, room));
        else
            field.Compute(goal);
        _heroFields[room] = (field, goal, GridVersion);
        return field;
    }

    bool InRoom(Hex cell, int room) => Map.AreaAt(cell) == room;

    public bool Sees(Monster m, FixVec2 target)
    {
        // Three gates. Beyond Sight is never seen. Beyond NearSightPercent of Sight, the target
        // must also lie in the view cone, tested as dot ≥ ConeCos × distance. The line of sight
        // must be clear. For example, Sight 8 at 50% sees everything within 4 units in any
        // direction, walls permitting.
        var delta = target - m.Pos;
        var dist = delta.Length;
        if (dist > m.Sight) return false;
        var near = m.Sight * Fix.Ratio(ContentDb.Raid.NearSightPercent, 100);
        if (dist > near && m.Facing.Dot(delta) < ContentDb.Raid.ConeCos * dist) return false;
        return Grid.HasLineOfSight(m.Pos, target);
    }

    void Pull(Monster spotter)
    {
        foreach (var o in Monsters)
        {
            // Spreads aggro from a monster that just started chasing to idle ones that
            // CastleLayout.Pulls links to it. Alert does not call Pull, so the spread goes one
            // step deep.
            if (ReferenceEquals(o, spotter) || !o.Alive || o.Aggro) continue;
            if (!CastleLayout.Pulls(Grid, spotter.Pos, o.Pos, o.Radius)) continue;
            Alert(o);
        }
    }

    void Alert(Monster o)
    {
        // Points the monster at the hero unless both stand on the same spot.
        o.Aggro = o.Alerted = true;
        o.LastSeenTick = Tick;
        o.LastSeenPos = Hero.Pos;
        var d = Hero.Pos - o.Pos;
        if (!d.IsZero) o.Facing = d.Normalized();
    }

    void UpdateAggro(Monster m)
    {
        var hero = Hero;
        // When the hero is dead, every monster drops aggro.
        if (!hero.Alive)
        {
            m.Aggro = false;
            return;
        }
        // Seeing the hero refreshes the last-seen tick and position; only the switch into aggro
        // pulls others.
        if (Sees(m, hero.Pos))
        {
            var wasAggro = m.Aggro;
            m.Aggro = m.Alerted = true;
            m.LastSeenTick = Tick;
            m.LastSeenPos = hero.Pos;
            if (!wasAggro) Pull(m);
        }
        else if (m.Aggro && m.Behavior != MonsterBehavior.Relentless
                         && Tick - m.LastSeenTick > ContentDb.Raid.AggroLossTicks)
        {
            // Aggro is lost AggroLossTicks after the last sighting, except for Relentless
            // monsters. Alerted stays set, so the monster keeps running UpdateMonster and walks
            // back home.
            m.Aggro = false;
        }
    }

    void UpdateMonster(Monster m)
    {
        if (m.HitFlashTicks > 0) m.HitFlashTicks--;

        var hero = Hero;
        var heroDelta = hero.Pos - m.Pos;
        var heroDist = heroDelta.Length;
        // Monsters never alerted do nothing more: their cooldowns do not run and they stay at
        // their post.
        UpdateAggro(m);
        if (!m.Alerted) return;

        if (m.AttackCooldown > 0) m.AttackCooldown--;
        if (m.SpecialCooldown > 0) m.SpecialCooldown--;
        if (m.RainCooldown > 0) m.RainCooldown--;
        if (m.BossSummonCooldown > 0) m.BossSummonCooldown--;
        if (m.WaveCooldown > 0) m.WaveCooldown--;
        // A stun freezes the state machine, while the cooldowns above still run down.
        if (m.StunTicks > 0)
        {
            m.StunTicks--;
            return;
        }

        // Windup, Charging and Recover take over the monster's whole tick and return. During
        // windup, bombers keep chasing and facing the hero.
        switch (m.State)
        {
            case MonsterState.Windup:
                if (m.Stats.Sacrifice && !m.IsGuardian)
                {
                    if (!heroDelta.IsZero) m.Facing = heroDelta.Normalized();
                    MoveToward(m, ChaseDirection(m, Grid.HasLineOfSight(m.Pos, hero.Pos), heroDist));
                }
                if (--m.StateTicks <= 0)
                    ResolveAttack(m);
                return;
            case MonsterState.Charging:
                // Charge : fonce dans la direction verrouillée jusqu'à la fin de l'élan ou un mur, touche le héros une fois.
                var step = m.LockedDir * (ContentDb.KnightChargeSpeed * Dt);
                var chargeBefore = m.Pos;
                m.Pos = MoveMonster(m, step);
                var hitDist = m.Radius + _heroStats.Radius;
                if (!m.ChargeHit && FixVec2.DistanceSquared(m.Pos, hero.Pos) <= hitDist * hitDist)
                {
                    m.ChargeHit = true;
                    // Charge damage is KnightChargeDamage scaled by current damage over base
                    // damage, so rage and level scaling apply. For example, base 20, current 30
                    // and KnightChargeDamage 40 give 60.
                    DamageHero(m.Damage * ContentDb.KnightChargeDamage / Math.Max(1, m.Stats.Damage),
                        ContentDb.Get(m.Kind).Name + " (charge)");
                }
                // Same blocked test as the hero dash: less than half the intended step means a
                // wall stopped the charge.
                var blocked = FixVec2.DistanceSquared(chargeBefore, m.Pos) * 4 < step.LengthSquared;
                if (--m.StateTicks <= 0 || blocked)
                {
                    m.State = MonsterState.Recover;
                    m.StateTicks = m.Stats.RecoverTicks;
                }
                return;
            case MonsterState.Recover:
                if (--m.StateTicks <= 0) m.State = MonsterState.Chase;
                return;
        }

        // Boss abilities run only while enraged, chasing, and in the same room as the hero.
        if (m.Boss is not null && m.Enraged && m.Aggro && HeroRoom == m.RoomIndex) UseFury(m);

        if (!m.Aggro)
        {
            m.State = MonsterState.Idle;
            ReturnToSpawn(m);
            return;
        }
        // La garde rentre à son poste si le héros s'en éloigne trop.
        if (m.Behavior == MonsterBehavior.Guard && !m.Stats.Ranged)
        {
            // The leash is the guard radius plus the trigger range, measured from spawn to hero;
            // ranged guards skip it.
            var leash = m.GuardRadius + m.Stats.TriggerRange;
            if (FixVec2.DistanceSquared(hero.Pos, m.Spawn) > leash * leash)
            {
                m.State = MonsterState.Idle;
                ReturnToSpawn(m);
                return;
            }
        }

        m.State = MonsterState.Chase;
        if (!heroDelta.IsZero) m.Facing = heroDelta.Normalized();
        var los = Grid.HasLineOfSight(m.Pos, hero.Pos);

        // Les invocateurs appellent des renforts quand ils voient le héros.
        if (m.Stats.SummonKind is { } summonKind && m.SpecialCooldown == 0 && m.SummonsLeft > 0 && los)
        {
            // Living summons and pending telegraphs both count against SummonMaxAlive. For
            // example, SummonCount 3, 5 left, max 4 with 2 alive gives min(3, min(5, 2)) = 2.
            var alive = Monsters.Count(o => o.Alive && o.SummonerId == m.Id)
                        + Effects.Count(e => e.Kind == GroundEffectKind.Summon && e.SummonerId == m.Id);
            var count = Math.Min(m.Stats.SummonCount, Math.Min(m.SummonsLeft, m.Stats.SummonMaxAlive - alive));
            // SummonsLeft drops by the number actually placed, which is lower when free cells run
            // out.
            if (count > 0) m.SummonsLeft -= QueueSummons(summonKind, m.Pos, count, m.Stats.SummonTelegraphTicks, m.Id);
            // Le cycle se lance même quand le terrain n'a pas fourni de case libre : sinon le nécromancien rappelle tout de suite, indéfiniment.
            m.SpecialCooldown = m.Stats.SummonCooldownTicks;
        }

        // Soigneur : soigne dès qu'un allié blessé est à portée.
        if (m.HealPercent > 0
            && m.AttackCooldown == 0
            && Monsters.Any(o => o.Alive && o.Hp < o.MaxHp && WithinHeal(m, o)))
        {
            // Healers wind up action 2 where they stand and never take the normal attack branch
            // below.
            StartWindup(m, 2, m.Stats.WindupTicks, m.Facing, m.Pos);
            return;
        }

        if (m.Kind == ElementKind.DarkKnight && m.SpecialCooldown == 0 && los
            && heroDist >= ContentDb.KnightChargeMinRange && heroDist <= ContentDb.KnightChargeMaxRange)
        {
            // The charge needs sight and a distance inside the charge band. The windup locks the
            // current facing, which was just turned toward the hero, as the charge direction.
            StartWindup(m, 1, ContentDb.KnightChargeWindupTicks, m.Facing, hero.Pos);
        }
        else if (m.HealPercent == 0 && m.AttackCooldown == 0 && heroDist <= m.Stats.TriggerRange && (los || !m.Stats.Ranged))
        {
            // Ranged monsters need sight to start an attack; melee ones attack as soon as the hero
            // is within TriggerRange.
            StartWindup(m, 0, m.Stats.WindupTicks, m.Facing, hero.Pos);
        }
        else
        {
            MoveToward(m, ChaseDirection(m, los, heroDist));
        }
    }

    FixVec2 ChaseDirection(Monster m, bool los, Fix dist)
    {
        // Ranged monsters back away, opposite a facing just turned toward the hero, when more than
        // 2 units closer than PreferredDistance; they approach when farther or without sight, and
        // otherwise hold. For example, PreferredDistance 6 retreats under 4, holds from 4 to 6
        // with sight, and advances beyond 6. Melee monsters approach until the two bodies touch.
        var dir = m.Stats.Ranged
            ? dist < m.Stats.PreferredDistance - Fix.FromInt(2) ? -m.Facing
                : dist > m.Stats.PreferredDistance || !los ? PathTowardHero(m, los, dist)
                : FixVec2.Zero
            : dist > m.Radius + _heroStats.Radius ? PathTowardHero(m, los, dist) : FixVec2.Zero;

        // La garde ne se dégage jamais au-delà de son rayon de poursuite.
        if (m.Behavior == MonsterBehavior.Guard && !dir.IsZero)
        {
            // A step is refused only if it ends outside the guard radius and also increases the
            // distance to spawn, so a guard already outside can still walk back in.
            var after = m.Pos + dir * (m.Speed * Dt);
            var guardRadiusSquared = m.GuardRadius * m.GuardRadius;
            if (FixVec2.DistanceSquared(after, m.Spawn) > guardRadiusSquared
                && FixVec2.DistanceSquared(after, m.Spawn) > FixVec2.DistanceSquared(m.Pos, m.Spawn))
                dir = FixVec2.Zero;
        }
        return dir;
    }

    void MoveToward(Monster m, FixVec2 dir)
    {
        if (!dir.IsZero) m.Pos = MoveMonster(m, dir * (m.Speed * Dt));
    }

    FixVec2 PathTowardHero(Monster m, bool los, Fix dist)
    {
        // Within 3 units with sight, go straight at the hero. Without sight, a non-Relentless
        // monster heads for where it last saw the hero; the LastSeenTick < Tick test skips the
        // tick of the sighting itself. Otherwise it follows the shared whole-grid field to the
        // hero, which Relentless monsters use even without sight.
        if (los && dist < Fix.FromInt(3)) return (Hero.Pos - m.Pos).Normalized();
        if (!los && m.Behavior != MonsterBehavior.Relentless && m.LastSeenTick < Tick)
            return SearchField(m).DirectionFrom(m.Pos);
        return HeroField(-1).DirectionFrom(m.Pos);
    }

    FlowField SearchField(Monster m)
    {
        // Cached per monster id, valid while the last-seen cell and the grid version both match.
        var cell = HexGeometry.CellAt(m.LastSeenPos);
        if (_searchFields.TryGetValue(m.Id, out var cached) && cached.Cell == cell && cached.Version == GridVersion)
            return cached.Field;
        var field = cached.Field ?? new FlowField(Grid);
        field.Compute(cell);
        _searchFields[m.Id] = (field, cell, GridVersion);
        return field;
    }

    void ReturnToSpawn(Monster m)
    {
        var toSpawn = m.Spawn - m.Pos;
        // Within about 0.32 units (squared length ≤ 0.1), the monster stops and takes back its
        // post facing; it is not snapped onto the spawn.
        if (toSpawn.LengthSquared <= Fix.Milli(100)) m.Facing = m.PostFacing;
        else
        {
            // Within 2 units, or with the spawn in sight, it walks straight; otherwise it follows
            // its home field.
            var dir = toSpawn.LengthSquared < Fix.FromInt(4) || Grid.HasLineOfSight(m.Pos, m.Spawn)
                ? toSpawn.Normalized()
                : HomeField(m).DirectionFrom(m.Pos);
            if (dir.IsZero) dir = toSpawn.Normalized(); // field sans direction : ligne droite
            m.Facing = dir;
            m.Pos = MoveMonster(m, dir * (m.Speed * Dt));
        }
    }

    FlowField HomeField(Monster m)
    {
        if (_homeFields.TryGetValue(m.Id, out var cached) && cached.Version == GridVersion) return cached.Field;
        var field = cached.Field ?? new FlowField(Grid);
        field.Compute(HexGeometry.CellAt(m.Spawn));
        _homeFields[m.Id] = (field, GridVersion);
        return field;
    }

    void StartWindup(Monster m, int action, int ticks, FixVec2 dir, FixVec2 target)
    {
        // Action codes read by ResolveAttack and CollectHazards are 0 for a normal attack, 1 for
        // the dark knight charge and 2 for a heal. LockedDir and LockedTarget freeze the aim for
        // the whole windup.
        m.State = MonsterState.Windup;
        m.Action = action;
        m.StateTicks = ticks;
        m.LockedDir = dir;
        m.LockedTarget = target;
    }

    void ResolveAttack(Monster m)
    {
        // Recover is the default. The charge replaces it with Charging and returns before the
        // cadence code, so the charge never touches AttackCooldown.
        m.State = MonsterState.Recover;
        m.StateTicks = m.Stats.RecoverTicks;

        if (m.Action == 1) // charge du chevalier noir
        {
            m.State = MonsterState.Charging;
            m.StateTicks = ContentDb.KnightChargeTicks;
            m.ChargeHit = false;
            m.SpecialCooldown = ContentDb.KnightChargeCooldownTicks;
            return;
        }

        // The attack cooldown gets a random offset of up to ±CadenceJitterPercent. For example,
        // CooldownTicks 60 at 10% gives jitter 6, and the cooldown becomes 60 plus Range(-6, 6).
        var cooldown = m.Stats.CooldownTicks;
        var jitter = cooldown * ContentDb.Raid.CadenceJitterPercent / 100;
        m.AttackCooldown = cooldown + _rng.Range(-jitter, jitter);

        if (m.Action == 2) // Soin de l'acolyte : sur tout allié blessé dans la zone
        {
            var healed = 0;
            foreach (var o in Monsters)
                if (o.Alive && o.Hp < o.MaxHp && WithinHeal(m, o))
                {
                    // Each wounded ally in reach gets HealPercent of its own max HP, at least 1
                    // and never past max; the event reports the total.
                    var h = Math.Min(o.MaxHp - o.Hp, Math.Max(1, o.MaxHp * m.HealPercent / 100));
                    o.Hp += h;
                    healed += h;
                }
            Events.Add(new SimEvent(SimEventType.MonsterHealed, m.Pos, healed));
        }
        else if (m.Stats.ProjectileSpeed > Fix.Zero && !m.IsGuardian)
            Projectiles.Add(new Projectile
            {
                Pos = m.Pos, PrevPos = m.Pos,
                Velocity = m.LockedDir * (m.Stats.ProjectileSpeed * Dt),
                Damage = m.Damage, TicksLeft = ContentDb.Raid.ProjectileLifetimeTicks, Source = m.Kind,
            });
        else if (m.Kind == ElementKind.Pyromancer && !m.IsGuardian)
        {
            // L'explosion à retardement : elle finit à l'endroit visé, quoi qu'il arrive au mage ensuite.
            var hz = Hazard.Circle(HazardSource.Fireball, HazardPhase.Active,
                m.LockedTarget, m.Stats.HitRadius, 0, m.Stats.WindupTicks);
            // Damage uses the circle at the target locked at windup start, not the mage's current
            // position.
            if (HeroInside(in hz)) DamageHero(m.Damage, ContentDb.Get(m.Kind).Name);
            Events.Add(new SimEvent(SimEventType.Explosion, m.LockedTarget));
        }
        else if (m.Stats.Sacrifice && !m.IsGuardian)
        {
            // Le kamikaze explose et meurt avec son explosion.
            var hz = BombHazard(m, HazardPhase.Active);
            if (HeroInside(in hz)) DamageHero(m.Damage, ContentDb.Get(m.Kind).Name);
            Events.Add(new SimEvent(SimEventType.Explosion, m.Pos));
            // The bomber dies by having its HP set straight to 0, so it drops no loot and skips
            // the rage checks; the death counters are updated here instead.
            m.Hp = 0;
            MonstersAlive--;
            Stats.MonstersKilled++;
            Events.Add(new SimEvent(SimEventType.MonsterKilled, m.Pos));
        }
        else if (m.Kind == ElementKind.Shaman && !m.IsGuardian)
        {
            // La glu du chaman : une flaque sans dégâts, qui ralentit le héros.
            Effects.Add(new GroundEffect
            {
                Kind = GroundEffectKind.Glue, Center = m.LockedTarget,
                Radius = m.Stats.HitRadius, ActiveTicks = ContentDb.GlueDurationTicks,
            });
        }
        else
        {
            // Every other monster, the guardian included, strikes a circle HitOffset ahead along
            // its locked direction.
            var hazard = MeleeHazard(m, HazardPhase.Active);
            if (HeroInside(in hazard)) DamageHero(m.Damage, m.Boss?.Name ?? ContentDb.Get(m.Kind).Name);
        }
    }

    static bool WithinHeal(Monster priest, Monster o)
    {
        var range = priest.Stats.HitRadius + o.Radius;
        return FixVec2.DistanceSquared(priest.Pos, o.Pos) <= range * range;
    }

    /// <summary>
    /// Searches a radius-4 disc, nearest cells first. OrderBy is stable, so equal distances keep
    /// Disc order and the choice stays deterministic. Returns null when every candidate is solid,
    /// outside a room or taken.
    /// </summary>
    Hex? FreeCellNear(Hex start, HashSet<Hex> taken) => HexGeometry.Disc(start, 4)
        .OrderBy(c => c.DistanceTo(start))
        .Where(c => !Grid.IsSolid(c) && Map.IsRoom(Map.AreaAt(c)) && !taken.Contains(c))
        .Cast<Hex?>().FirstOrDefault();

    /// Pose des télégraphes d'invocation ; renvoie le nombre réellement posé.
    int QueueSummons(ElementKind kind, FixVec2 around, int count, int telegraph, int summonerId)
    {
        // Cells of pending summon telegraphs and the hero's own cell are excluded up front, and
        // each chosen cell is added, so no two summons share a cell.
        var taken = Effects.Where(e => e.Kind == GroundEffectKind.Summon)
            .Select(e => HexGeometry.CellAt(e.Center)).Append(HexGeometry.CellAt(Hero.Pos)).ToHashSet();
        var placed = 0;
        for (var i = 0; i < count; i++)
        {
            if (FreeCellNear(HexGeometry.CellAt(around), taken) is not { } cell) break;
            taken.Add(cell);
            Effects.Add(new GroundEffect
            {
                Kind = GroundEffectKind.Summon, Center = HexGeometry.Center(cell),
                Radius = Fix.Milli(450),
                TelegraphTicks = telegraph, TelegraphTotal = telegraph,
                SummonKind = kind, SummonRoom = Map.AreaAt(cell), SummonerId = summonerId,
            });
            // MonstersAlive counts the summon from its telegraph onward; SpawnSummon creates the
            // monster when the telegraph ends.
            MonstersAlive++;
            placed++;
        }
        return placed;
    }

    void SpawnSummon(GroundEffect e)
    {
        var cell = HexGeometry.CellAt(e.Center);
        // When the recorded room is not a room, this falls back to the cell's area, or to room 0
        // if that area is negative.
        var room = Map.IsRoom(e.SummonRoom) ? e.SummonRoom : Math.Max(0, Map.AreaAt(cell));
        var toHero = Hero.Pos - e.Center;
        // Summons face the hero, are Aggressive and are alerted at once, so they chase straight
        // away; like any new monster, they draw from _rng.
        var m = CreateMonster(_nextId++, e.SummonKind, ContentDb.Monsters[e.SummonKind], room, HexGeometry.Center(cell),
            MonsterBehavior.Aggressive, false, CastleModifiers.ForElement(Castle, room, e.SummonKind),
            toHero.IsZero ? new FixVec2(Fix.One, Fix.Zero) : toHero.Normalized());
        m.Summoned = true;
        m.SummonerId = e.SummonerId;
        Monsters.Add(m);
        Alert(m);
        Events.Add(new SimEvent(SimEventType.MonsterSummoned, m.Pos));
    }

    void UpdateEvents()
    {
        foreach (var e in _events)
        {
            // Nothing fires while the hero is dead; each event fires once, in reveal order.
            if (e.Fired || !Hero.Alive || !Triggered(e)) continue;
            e.Fired = true;
            Fire(e);
        }
    }

    bool Triggered(LiveEvent e)
    {
        // Unentered rooms have -1 here. entree fires on first entry; delai fires Value seconds
        // after entry; mort fires once at least max(1, Value) non-summoned monsters of the room
        // are dead; pv fires when the hero is in the room below Value% HP. Unknown triggers never
        // fire.
        var entered = RoomEnteredTick[e.Room];
        return e.Def.Trigger switch
        {
            "entree" => entered >= 0,
            "delai" => entered >= 0 && Tick - entered >= e.Def.Value * TicksPerSecond,
            "mort" => Monsters.Count(m => !m.Alive && !m.Summoned && m.RoomIndex == e.Room) >= Math.Max(1, e.Def.Value),
            "pv" => HeroRoom == e.Room && Hero.Hp * 100 < Hero.MaxHp * e.Def.Value,
            _ => false,
        };
    }

    void Fire(LiveEvent e)
    {
        // The payload packs room and index as room × 16 + index; for example, room 3, event 2
        // gives 50.
        Events.Add(new SimEvent(SimEventType.CastleEvent, Hero.Pos, e.Room * 16 + e.Index));
        switch (e.Def.Action)
        {
            case "invocation":
                if (CastleEvents.SummonedKind(e.Def) is { } kind)
                {
                    // L'invocation tombe derrière le héros, ou sur lui si cette case est hors salle ou pleine.
                    var from = Hero.Pos - Hero.Facing * Fix.FromInt(3);
                    if (!Map.IsRoom(Map.AreaAt(from)) || Grid.IsSolid(from)) from = Hero.Pos;
                    // Count is clamped between 1 and MaxSummons. Summoner id 0 matches no monster,
                    // so these summons count against no summoner's cap.
                    QueueSummons(kind, from, Math.Clamp(e.Def.Count, 1, GameContent.Current.Build.Events.MaxSummons),
                        GameContent.Current.Build.Events.SummonTelegraphTicks, 0);
                }
                break;
            case "verrouillage":
                LockRoom(e.Room, e.Def.Duration * TicksPerSecond);
                break;
            case "alerte":
                foreach (var m in Monsters)
                    if (m.Alive && m.RoomIndex == e.Room) Alert(m);
                break;
        }
    }

    void LockRoom(int room, int ticks)
    {
        // For each door of the room, walls the matching door cells on the neighbour's side,
        // skipping cells that are already walls. Only the cells it changed are recorded, so expiry
        // reopens exactly those.
        var cells = new List<Hex>();
        foreach (var side in Map.Doors(room))
        {
            var n = Map.Neighbor(room, side);
            foreach (var c in Map.DoorCells(n, Sides.Opposite(side)))
                if (Map.AreaAt(c) == n && !Grid.IsWall(c)) { Grid.SetWall(c, true); cells.Add(c); }
        }
        _locks.Add(new RoomLock { Room = room, Cells = cells, UntilTick = Tick + ticks });
        GridVersion++;
    }

    void UpdateLocks()
    {
        // Walks backwards so RemoveAt does not skip the next lock. A lock ends on the first tick
        // at or past UntilTick.
        for (var i = _locks.Count - 1; i >= 0; i--)
        {
            var l = _locks[i];
            if (Tick < l.UntilTick) continue;
            _locks.RemoveAt(i);
            foreach (var c in l.Cells) Grid.SetWall(c, false);
            GridVersion++;
            Events.Add(new SimEvent(SimEventType.RoomUnlocked, HexGeometry.Center(Map.Center(l.Room)), l.Room));
        }
    }

    public bool EventFired(int room, int index) => _events.Any(e => e.Room == room && e.Index == index && e.Fired);

    //  ─── Le gardien du château ────────────────────────────────────────────

    Hazard MeleeHazard(Monster m, HazardPhase phase) => Hazard.Circle(HazardSource.MonsterMelee, phase,
        m.Pos + m.LockedDir * m.Stats.HitOffset, m.Stats.HitRadius, phase == HazardPhase.Active ? 0 : m.StateTicks, m.Stats.WindupTicks);

    /// <summary>
    /// Both hazards report 0 remaining ticks when active and the windup countdown while
    /// telegraphing. The melee circle sits HitOffset ahead along the locked direction; the bomb
    /// circle sits on the monster.
    /// </summary>
    Hazard BombHazard(Monster m, HazardPhase phase) => Hazard.Circle(HazardSource.Bomb, phase,
        m.Pos, m.Stats.HitRadius, phase == HazardPhase.Active ? 0 : m.StateTicks, m.Stats.WindupTicks);

    void UseFury(Monster m)
    {
        var boss = m.Boss!;
        // Each ability has its own cooldown: DamageMonster sets it to the ability's first delay on
        // enrage, and it resets after each use.
        if (boss.Rain is { } rain)
        {
            if (m.RainCooldown == 0) { SpawnRain(m, rain); m.RainCooldown = rain.CooldownTicks; }
        }
        if (boss.Summon is { } summon && m.BossSummonCooldown == 0)
        {
            var alive = Monsters.Count(o => o.Alive && o.SummonerId == m.Id)
                        + Effects.Count(e => e.Kind == GroundEffectKind.Summon && e.SummonerId == m.Id);
            // Same cap as regular summons: live summons and pending telegraphs both count against
            // MaxAlive.
            var count = Math.Min(summon.Count, Math.Min(m.SummonsLeft, summon.MaxAlive - alive));
            if (count > 0) m.SummonsLeft -= QueueSummons(summon.Kind, m.Pos, count, summon.TelegraphTicks, m.Id);
            m.BossSummonCooldown = summon.CooldownTicks;
        }
        // L'onde de choc : un cercle de dégâts autour du gardien.
        if (boss.Wave is { } wave && m.WaveCooldown == 0)
        {
            // The shockwave is centred where the guardian stood when it was cast. It hits once,
            // when its telegraph ends, with damage scaled by the castle level.
            Effects.Add(new GroundEffect
            {
                Kind = GroundEffectKind.Shockwave, Center = m.Pos, Radius = wave.Radius,
                TelegraphTicks = wave.TelegraphTicks, TelegraphTotal = wave.TelegraphTicks,
                ActiveTicks = 1, Damage = (_contentMult * wave.Damage).RoundToInt(), Name = wave.Name,
                SlowPercent = wave.SlowPercent, SlowTicks = wave.SlowTicks,
            });
            m.WaveCooldown = wave.CooldownTicks;
        }
    }

    void SpawnRain(Monster m, GuardianRain rain)
    {
        var room = m.RoomIndex;
        // Spread is applied in raw fixed-point units, so embers land uniformly in a square of
        // ±Spread around the hero.
        var spread = rain.Spread.Raw;
        for (var i = 0; i < rain.Count; i++)
        {
            // Le premier tombe pile sur le héros ; les autres autour dans un carré de dispersion.
            var offset = i == 0 ? FixVec2.Zero : new FixVec2(Fix.FromRaw(_rng.Range((int)-spread, (int)spread)), Fix.FromRaw(_rng.Range((int)-spread, (int)spread)));
            var center = Hero.Pos + offset;
            // An ember that would land outside the guardian's room falls on the hero instead.
            if (!InRoom(HexGeometry.CellAt(center), room)) center = Hero.Pos;
            Effects.Add(new GroundEffect
            {
                Kind = GroundEffectKind.Ember, Center = center, Radius = rain.Effect.Radius,
                TelegraphTicks = rain.Effect.TelegraphTicks, TelegraphTotal = rain.Effect.TelegraphTicks,
                ActiveTicks = rain.Effect.ActiveTicks, Damage = (_contentMult * rain.Effect.Damage).RoundToInt(), Name = rain.Effect.Name,
            });
        }
    }

    void SlowHero(int percent, int ticks)
    {
        // Dodging blocks slows. Overlapping slows keep the longer duration and the stronger
        // factor; for example, 40% gives 0.6, and a later 20% slow leaves 0.6 in place.
        if (percent <= 0 || Hero.Invulnerable) return;
        Hero.SlowTicks = Math.Max(Hero.SlowTicks, ticks);
        Hero.SlowFactor = Fix.Min(Hero.SlowFactor, Fix.Ratio(100 - percent, 100));
    }

    // ─── Déplacement et collisions ────────────────────────────────────────

    FixVec2 MoveMonster(Monster m, FixVec2 delta) => MoveWithCollision(m.Pos, delta, m.Radius);

    void SeparateMonsters()
    {
        // Pairwise push: each overlapping pair moves apart by half the overlap each, through
        // collision, so no monster is pushed into a wall. Charging monsters neither push nor get
        // pushed.
        for (var i = 0; i < Monsters.Count; i++)
        {
            var a = Monsters[i];
            if (!a.Alive || a.State == MonsterState.Charging) continue;
            for (var j = i + 1; j < Monsters.Count; j++)
            {
                var b = Monsters[j];
                if (!b.Alive || b.State == MonsterState.Charging) continue;
                var delta = b.Pos - a.Pos;
                var min = a.Radius + b.Radius;
                var d2 = delta.LengthSquared;
                if (d2 >= min * min) continue;
                var d = Fix.Sqrt(d2);
                // Monsters on exactly the same spot separate along +X.
                var n = d.Raw == 0 ? new FixVec2(Fix.One, Fix.Zero) : delta / d;
                var push = n * ((min - d) / 2);
                a.Pos = MoveMonster(a, -push);
                b.Pos = MoveMonster(b, push);
            }

            // A monster overlapping the hero is pushed out by the full overlap; monsters never
            // move the hero.
            var hDelta = a.Pos - Hero.Pos;
            var hMin = a.Radius + _heroStats.Radius;
            var hd2 = hDelta.LengthSquared;
            if (hd2 < hMin * hMin && Hero.Alive)
            {
                var hd = Fix.Sqrt(hd2);
                var n = hd.Raw == 0 ? new FixVec2(Fix.One, Fix.Zero) : hDelta / hd;
                a.Pos = MoveMonster(a, n * (hMin - hd));
            }
        }
    }

    void UpdateTrap(Trap t)
    {
        // Traps do nothing until their room is awake.
        if (!IsRoomAwake(t.RoomIndex)) return;
        var hero = Hero;
        switch (t.Kind)
        {
            case ElementKind.Spikes:
                // Spikes wait in Ready until the hero steps on the plate, then go Telegraph,
                // Active (at most one hit), Rearm for IdleTicks, and back to Ready.
                if (t.State == TrapState.Ready)
                {
                    if (HeroOnPlate(t)) SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                else if (t.State == TrapState.Active)
                {
                    if (!t.HitThisCycle && HeroInside(TrapHazard(t))) // un seul coup par sortie de terre
                    {
                        t.HitThisCycle = true;
                        DamageHero(t.Damage, ContentDb.Get(t.Kind).Name);
                    }
                    if (--t.StateTicks <= 0) SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                }
                else if (--t.StateTicks <= 0)
                {
                    SetTrapState(t, t.State == TrapState.Telegraph ? TrapState.Active : TrapState.Ready, t.Stats.ActiveTicks);
                }
                break;

            case ElementKind.Flamethrower:
            case ElementKind.LavaFlow:
                // Flamethrower and lava cycle on their own, Telegraph → Active → Rearm →
                // Telegraph, whether or not the hero is near.
                if (t.State == TrapState.Active)
                {
                    // Damage lands every ZoneDamageIntervalTicks from the first active tick,
                    // scaled per second. For example, Damage 30 with an interval of 10 deals
                    // max(1, 30 × 10 / 30) = 10 every 10 ticks.
                    var elapsed = t.Stats.ActiveTicks - t.StateTicks;
                    var step = ContentDb.Raid.ZoneDamageIntervalTicks;
                    if (elapsed % step == 0 && !t.FlameBlocked && HeroInside(TrapHazard(t)))
                        DamageHero(Math.Max(1, t.Damage * step / TicksPerSecond), ContentDb.Get(t.Kind).Name);
                    if (--t.StateTicks <= 0) SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                }
                else if (--t.StateTicks <= 0)
                {
                    SetTrapState(t, t.State == TrapState.Telegraph ? TrapState.Active : TrapState.Telegraph,
                        t.State == TrapState.Telegraph ? t.Stats.ActiveTicks : t.Stats.TelegraphTicks);
                }
                break;

            case ElementKind.CrossbowTurret:
                // The turret aims only when the hero is in its room, within Range and in sight.
                // The direction locks at aim time, so the bolt flies where the hero was. After
                // firing, it waits out IdleTicks in the StateTicks branch before aiming again.
                if (t.State == TrapState.Telegraph)
                {
                    if (--t.StateTicks <= 0)
                    {
                        Projectiles.Add(new Projectile
                        {
                            Pos = t.Center, PrevPos = t.Center,
                            Velocity = t.LockedDir * (ContentDb.TurretProjectileSpeed * Dt),
                            Damage = t.Damage, TicksLeft = ContentDb.Raid.ProjectileLifetimeTicks, Source = ElementKind.CrossbowTurret,
                        });
                        SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                    }
                }
                else if (t.StateTicks > 0) t.StateTicks--;
                else if (HeroRoom == t.RoomIndex && hero.Alive
                         && FixVec2.DistanceSquared(t.Center, hero.Pos) <= t.Stats.Range * t.Stats.Range
                         && LineOfSightIgnoring(t, hero.Pos))
                {
                    t.LockedDir = (hero.Pos - t.Center).Normalized();
                    SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                break;

            case ElementKind.PendulumBlade:
                // The pendulum swings on its own cycle and hits at most once per active phase.
                if (t.State == TrapState.Active)
                {
                    if (!t.HitThisCycle && HeroInside(TrapHazard(t)))
                    {
                        t.HitThisCycle = true;
                        DamageHero(t.Damage, ContentDb.Get(t.Kind).Name);
                    }
                    if (--t.StateTicks <= 0) SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                }
                else if (--t.StateTicks <= 0)
                {
                    SetTrapState(t, t.State == TrapState.Telegraph ? TrapState.Active : TrapState.Telegraph,
                        t.State == TrapState.Telegraph ? t.Stats.ActiveTicks : t.Stats.TelegraphTicks);
                }
                break;

            case ElementKind.Mortar:
            case ElementKind.FrostTower:
            case ElementKind.LightningTower:
                // The mortar locks the hero's position; the frost tower locks nothing; the
                // lightning tower needs sight and fixes a beam from its centre to the first wall
                // or to Range.
                if (t.State == TrapState.Telegraph)
                {
                    if (--t.StateTicks <= 0) { FireTower(t); SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks); }
                }
                else if (t.StateTicks > 0) t.StateTicks--;
                else if (HeroRoom == t.RoomIndex && hero.Alive
                         && FixVec2.DistanceSquared(t.Center, hero.Pos) <= t.Stats.Range * t.Stats.Range)
                {
                    if (t.Kind == ElementKind.Mortar)
                    {
                        t.LockedTarget = hero.Pos;
                        SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                    }
                    else if (t.Kind == ElementKind.FrostTower)
                        SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                    else if (LineOfSightIgnoring(t, hero.Pos))
                    {
                        t.LockedDir = (hero.Pos - t.Center).Normalized();
                        t.FlameStart = t.Center;
                        t.FlameEnd = BeamEnd(t);
                        SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                    }
                }
                break;

            case ElementKind.AlarmPlate:
                // The plate starts the telegraph under the hero; at its end, every living monster
                // within Range is alerted, then the plate rearms for IdleTicks before it can
                // trigger again.
                if (t.State == TrapState.Telegraph)
                {
                    if (--t.StateTicks <= 0)
                    {
                        var alarmRange = t.Stats.Range;
                        foreach (var m in Monsters)
                            if (m.Alive && FixVec2.DistanceSquared(m.Pos, t.Center) <= alarmRange * alarmRange) Alert(m);
                        Events.Add(new SimEvent(SimEventType.Alarm, t.Center));
                        SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                    }
                }
                else if (t.State == TrapState.Rearm)
                {
                    if (--t.StateTicks <= 0) t.State = TrapState.Ready;
                }
                else if (HeroOnPlate(t))
                {
                    SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                break;

            case ElementKind.SteelJaw:
            case ElementKind.GasVent:
                // Jaw and gas vent are plate-triggered like spikes: the jaw bites once per cycle,
                // while the gas deals damage at intervals for the whole active phase.
                if (t.State == TrapState.Ready)
                {
                    if (HeroOnPlate(t)) SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                else if (t.State == TrapState.Active)
                {
                    if (t.Kind == ElementKind.SteelJaw)
                    {
                        if (!t.HitThisCycle && HeroInside(TrapHazard(t)))
                        {
                            t.HitThisCycle = true;
                            // The slow applies only if the bite landed, meaning the hero was not
                            // invulnerable when struck.
                            var wasInvulnerable = hero.Invulnerable;
                            DamageHero(t.Damage, ContentDb.Get(t.Kind).Name);
                            if (!wasInvulnerable) SlowHero(t.Stats.SlowPercent, t.Stats.SlowTicks);
                        }
                    }
                    else
                    {
                        var elapsed = t.Stats.ActiveTicks - t.StateTicks;
                        var step = ContentDb.Raid.ZoneDamageIntervalTicks;
                        if (elapsed % step == 0 && HeroInside(TrapHazard(t)))
                            DamageHero(Math.Max(1, t.Damage * step / TicksPerSecond), ContentDb.Get(t.Kind).Name);
                    }
                    if (--t.StateTicks <= 0) SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                }
                else if (--t.StateTicks <= 0)
                {
                    SetTrapState(t, t.State == TrapState.Telegraph ? TrapState.Active : TrapState.Ready, t.Stats.ActiveTicks);
                }
                break;

            case ElementKind.DartLauncher:
                // A blocked dart launcher stays frozen. Otherwise it alternates Telegraph and
                // Rearm on its own timer and fires along its fixed line.
                if (t.FlameBlocked) break;
                if (--t.StateTicks <= 0)
                {
                    if (t.State == TrapState.Telegraph)
                    {
                        var speed = t.Stats.ProjectileSpeed * Dt;
                        // Lifetime covers the line length plus 2 ticks, capped at the projectile
                        // lifetime. For example, 5 units at 0.5 per tick gives 10 + 2 = 12 ticks.
                        var distance = FixVec2.Distance(t.Center, t.FlameEnd);
                        Projectiles.Add(new Projectile
                        {
                            Pos = t.FlameStart, PrevPos = t.FlameStart, Velocity = t.LockedDir * speed,
                            Damage = t.Damage, TicksLeft = Math.Min(ContentDb.Raid.ProjectileLifetimeTicks, (distance / speed).FloorToInt() + 2),
                            Source = ElementKind.DartLauncher,
                        });
                        SetTrapState(t, TrapState.Rearm, t.Stats.IdleTicks);
                    }
                    else
                    {
                        SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                    }
                }
                break;

            case ElementKind.Brambles:
                // Brambles grow once: from Ready or Rearm they telegraph, then stay Active for
                // good with 0 ticks. Inside them the hero is slowed every tick and, if they have
                // damage, hurt on global ticks divisible by the interval rather than on ticks
                // counted from activation.
                if (t.State is TrapState.Ready or TrapState.Rearm)
                {
                    SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                else if (t.State == TrapState.Telegraph)
                {
                    if (--t.StateTicks <= 0) SetTrapState(t, TrapState.Active, 0); // permanent
                }
                else if (t.State == TrapState.Active && HeroInside(TrapHazard(t)))
                {
                    SlowHero(t.Stats.SlowPercent, t.Stats.SlowTicks);
                    var step = ContentDb.Raid.ZoneDamageIntervalTicks;
                    if (t.Damage > 0 && Tick % step == 0)
                        DamageHero(Math.Max(1, t.Damage * step / TicksPerSecond), ContentDb.Get(t.Kind).Name);
                }
                break;

            case ElementKind.ExplosiveRune:
                // One-shot: the rune arms when the hero comes within Range, explodes over Radius
                // after TelegraphTicks, then is Spent and never rearms.
                if (t.State == TrapState.Ready)
                {
                    var sense = t.Stats.Range;
                    if (FixVec2.DistanceSquared(t.Center, hero.Pos) <= sense * sense)
                        SetTrapState(t, TrapState.Telegraph, t.Stats.TelegraphTicks);
                }
                else if (t.State == TrapState.Telegraph && --t.StateTicks <= 0)
                {
                    var hz = Hazard.Circle(HazardSource.Rune, HazardPhase.Active, t.Center, t.Stats.Radius, 0, t.Stats.TelegraphTicks);
                    if (HeroInside(in hz)) DamageHero(t.Damage, ContentDb.Get(t.Kind).Name);
                    Events.Add(new SimEvent(SimEventType.Explosion, t.Center));
                    t.State = TrapState.Spent;
                }
                break;
        }
    }

    void FireTower(Trap t)
    {
        // Explosion and lightning events fire even on a miss; damage, and the frost slow, need the
        // hero inside the active hazard.
        var hit = HeroInside(TrapHazard(t, HazardPhase.Active));
        var name = ContentDb.Get(t.Kind).Name;
        switch (t.Kind)
        {
            case ElementKind.Mortar: Events.Add(new SimEvent(SimEventType.Explosion, t.LockedTarget)); break;
            case ElementKind.LightningTower: Events.Add(new SimEvent(SimEventType.Lightning, t.Center)); break;
        }
        if (!hit) return;
        DamageHero(t.Damage, name);
        if (t.Kind == ElementKind.FrostTower) SlowHero(t.Stats.SlowPercent, t.Stats.SlowTicks);
    }

    /// Bout du faisceau de la foudre : avant le premier mur, ou à portée maximale.
    FixVec2 BeamEnd(Trap t)
    {
        // Samples every 0.25 units from 0.71 out to Range and keeps the last open sample; if the
        // first sample is solid, the beam ends at the centre. For example, Range 2 samples 0.71,
        // 0.96, … up to 1.96.
        var step = Fix.Milli(250);
        var end = t.Center;
        for (var d = Fix.Milli(710); d <= t.Stats.Range; d += step)
        {
            var p = t.Center + t.LockedDir * d;
            if (Grid.IsSolid(p)) break;
            end = p;
        }
        return end;
    }

    /// <summary>
    /// Starts the ray 0.71 units out from the centre toward the target, so nothing within that
    /// distance of the trap is tested.
    /// </summary>
    bool LineOfSightIgnoring(Trap t, FixVec2 to) =>
        Grid.HasLineOfSight(t.Center + (to - t.Center).Normalized() * Fix.Milli(710), to);

    static void SetTrapState(Trap t, TrapState s, int ticks)
    {
        t.State = s;
        t.StateTicks = ticks;
        // Entering Telegraph re-arms single-hit traps for their next active phase.
        if (s == TrapState.Telegraph) t.HitThisCycle = false;
    }

    bool HeroOnPlate(Trap t)
    {
        // The plate triggers when the hero's centre is within PlateRadius plus half the hero
        // radius of the trap centre.
        var plate = TrapGeometry.PlateRadius + _heroStats.Radius / 2;
        return FixVec2.DistanceSquared(Hero.Pos, t.Center) <= plate * plate;
    }

    Hazard TrapHazard(Trap t, HazardPhase? forced = null)
    {
        // The phase follows the trap state unless forced; FireTower forces Active so it can test a
        // hit while the trap is still in Telegraph.
        var phase = forced ?? (t.State == TrapState.Active ? HazardPhase.Active : HazardPhase.Telegraph);
        var remaining = phase == HazardPhase.Active ? 0 : t.StateTicks;
        switch (t.Kind)
        {
            case ElementKind.CrossbowTurret:
                // The turret's aim line is a capsule 9 units long and 0.25 units wide, drawn along
                // the locked direction.
                return Hazard.Capsule(HazardSource.TurretAim, phase, t.Center,
                    t.Center + t.LockedDir * Fix.FromInt(9), Fix.Milli(250), remaining, t.Stats.TelegraphTicks);
            case ElementKind.Mortar:
                return Hazard.Circle(HazardSource.Fireball, phase, t.LockedTarget, t.Stats.Radius,
                    remaining, t.Stats.TelegraphTicks);
            case ElementKind.LightningTower:
                return Hazard.Capsule(HazardSource.Lightning, phase, t.FlameStart, t.FlameEnd,
                    t.Stats.Radius, remaining, t.Stats.TelegraphTicks);
            default:
                // Every other kind defers to TrapGeometry.Zone, which must return a zone for each
                // kind that reaches this branch.
                return TrapGeometry.Zone(t.Kind, t.Stats, t.Center, t.FlameStart, t.FlameEnd, phase, remaining, t.Damage > 0).Value;
        }
    }

    void UpdateProjectiles()
    {
        // A reverse loop, so removal does not skip entries. A projectile ends when it expires,
        // enters a wall cell, enters an obstacle, or hits the hero.
        for (var i = Projectiles.Count - 1; i >= 0; i--)
        {
            var p = Projectiles[i];
            p.Pos += p.Velocity;
            var gone = --p.TicksLeft <= 0 || Grid.IsWall(HexGeometry.CellAt(p.Pos))
                || Grid.InObstacle(p.Pos, Fix.Zero, true);
            var reach = _heroStats.Radius + Fix.Milli(150);
            if (!gone && Hero.Alive && FixVec2.DistanceSquared(p.Pos, Hero.Pos) <= reach * reach)
            {
                // A dodged projectile keeps flying with zero damage, so it cannot hit again and no
                // longer shows in CollectHazards.
                if (Hero.Invulnerable)
                {
                    Stats.DodgedHits++;
                    Events.Add(new SimEvent(SimEventType.HeroDodged, Hero.Pos));
                    p.Damage = 0; // le projectile continue sa course mais ne touche qu'une fois
                }
                else if (p.Damage > 0)
                {
                    DamageHero(p.Damage, ContentDb.Get(p.Source).Name);
                    gone = true;
                }
            }
            if (gone) Projectiles.RemoveAt(i);
        }
    }

    void UpdateEffects()
    {
        for (var i = Effects.Count - 1; i >= 0; i--)
        {
            var e = Effects[i];
            // Telegraphed effects trigger on the tick their countdown reaches 0. Summons turn into
            // monsters and vanish; embers and shockwaves hit once, then play out their ActiveTicks
            // without further damage.
            if (e.TelegraphTicks > 0)
            {
                e.TelegraphTicks--;
                if (e.TelegraphTicks == 0)
                {
                    if (e.Kind == GroundEffectKind.Summon) { SpawnSummon(e); Effects.RemoveAt(i); continue; }
                    if (e.Kind is GroundEffectKind.Ember or GroundEffectKind.Shockwave)
                    {
                        var src = e.Kind == GroundEffectKind.Ember ? HazardSource.Ember : HazardSource.Shockwave;
                        var hz = Hazard.Circle(src, HazardPhase.Active, e.Center, e.Radius, 0, e.TelegraphTotal);
                        if (HeroInside(in hz))
                        {
                            var wasInvulnerable = Hero.Invulnerable;
                            DamageHero(e.Damage, e.Name);
                            if (!wasInvulnerable) SlowHero(e.SlowPercent, e.SlowTicks);
                        }
                    }
                }
            }
            else
            {
                // Glue has no telegraph. While the hero stands in it, a 2-tick slow is refreshed
                // every tick, so the slow lingers briefly after stepping out.
                if (e.Kind == GroundEffectKind.Glue && Hazard.Circle(HazardSource.Glue, HazardPhase.Active, e.Center, e.Radius, 0, 0).Contains(Hero.Pos, Fix.Zero))
                {
                    Hero.SlowTicks = Math.Max(Hero.SlowTicks, 2);
                    Hero.SlowFactor = Fix.Min(Hero.SlowFactor, ContentDb.GlueSpeedFactor);
                }
                if (--e.ActiveTicks <= 0) Effects.RemoveAt(i);
            }
        }
    }

    /// Déplacement continu par sous-pas : un déplacement rapide ne traverse pas les murs.
    public FixVec2 MoveWithCollision(FixVec2 pos, FixVec2 delta, Fix r, int confineRoom = -1)
    {
        // For example, a 0.5 unit move gives n = floor(0.5 / 0.2) + 1 = 3 sub-steps of about
        // 0.167, each resolved against walls and obstacles. A confineRoom of 0 or more also treats
        // cells outside that room as walls.
        var dist = delta.Length;
        var n = Math.Max(1, (dist / MaxStep).FloorToInt() + 1);
        var step = delta / (Fix)n;
        for (var i = 0; i < n; i++)
            pos = Resolve(pos + step, r, confineRoom);
        return pos;
    }

    /// <summary>
    /// The hero collides with at most PassRadius, so a large hero radius cannot stop it fitting
    /// through passages.
    /// </summary>
    Fix HeroWallRadius => Fix.Min(_heroStats.Radius, HexGeometry.PassRadius);

    bool Blocks(Hex cell, int confineRoom) => Grid.IsWall(cell) || confineRoom >= 0 && !InRoom(cell, confineRoom);

    FixVec2 Resolve(FixVec2 p, Fix r, int confineRoom)
    {
        // Up to four passes. Each pass finds the deepest penetration among blocking cells within
        // two cells and among obstacles, and pushes out along it plus Epsilon; the loop stops
        // early once nothing overlaps.
        for (var iter = 0; iter < 4; iter++)
        {
            var c = HexGeometry.CellAt(p);
            var bestPen = Fix.Zero;
            var bestPush = FixVec2.Zero;
            foreach (var d in HexGeometry.Disc(c, 2))
            {
                if (!Blocks(d, confineRoom)) continue;
                var pen = r - HexGeometry.ExactDistanceToCell(p, d, out var outward);
                if (pen > bestPen)
                {
                    bestPen = pen;
                    bestPush = outward * (pen + Epsilon);
                }
            }
            var obstaclePen = Grid.DeepestObstacle(p, r, out var obstacleOutward);
            if (obstaclePen > bestPen)
            {
                bestPen = obstaclePen;
                bestPush = obstacleOutward * (obstaclePen + Epsilon);
            }
            if (bestPen <= Fix.Zero) break;
            p += bestPush;
        }
        return p;
    }

    /// Zones hostiles du pas courant : télégraphes, effets au sol, projectiles.
    public void CollectHazards(List<Hazard> output)
    {
        // Rebuilds the list from scratch on each call and only reads state, so it can be called at
        // any time between Steps.
        output.Clear();
        foreach (var m in Monsters)
        {
            // Stunned monsters show no telegraph, matching the windup the stun cancels.
            if (!m.Alive || m.StunTicks > 0) continue;
            if (m.State == MonsterState.Windup)
            {
                if (m.Action == 1)
                {
                    // The charge telegraph covers the full charge distance, speed × Dt ×
                    // KnightChargeTicks.
                    var length = ContentDb.KnightChargeSpeed * Dt * ContentDb.KnightChargeTicks;
                    output.Add(Hazard.Capsule(HazardSource.KnightCharge, HazardPhase.Telegraph,
                        m.Pos, m.Pos + m.LockedDir * length, m.Radius + Fix.Milli(150), m.StateTicks, ContentDb.KnightChargeWindupTicks));
                }
                else if (m.Action == 2)
                {
                    // Le soin n'est pas une zone hostile : il n'apparaît pas sur la carte.
                    output.Add(Hazard.Circle(HazardSource.Heal, HazardPhase.Telegraph, m.Pos, m.Stats.HitRadius, m.StateTicks, m.Stats.WindupTicks, false));
                }
                else if (m.Stats.ProjectileSpeed > Fix.Zero && !m.IsGuardian)
                    output.Add(Hazard.Capsule(HazardSource.MonsterAim, HazardPhase.Telegraph,
                        m.Pos, m.Pos + m.LockedDir * 8, Fix.Milli(250), m.StateTicks, m.Stats.WindupTicks));
                else if (m.Kind == ElementKind.Pyromancer && !m.IsGuardian)
                    // La case où l'explosion tombera, pas celle d'où il lance : lisible d'un regard.
                    output.Add(Hazard.Circle(HazardSource.Fireball, HazardPhase.Telegraph,
                        m.LockedTarget, m.Stats.HitRadius, m.StateTicks, m.Stats.WindupTicks));
                else if (m.Stats.Sacrifice && !m.IsGuardian)
                    output.Add(BombHazard(m, HazardPhase.Telegraph));
                else if (m.Kind == ElementKind.Shaman && !m.IsGuardian)
                    output.Add(Hazard.Circle(HazardSource.Glue, HazardPhase.Telegraph,
                        m.LockedTarget, m.Stats.HitRadius, m.StateTicks, m.Stats.WindupTicks, false));
                else
                    output.Add(MeleeHazard(m, HazardPhase.Telegraph));
            }
            else if (m.State == MonsterState.Charging)
            {
                // While charging, the hazard is the knight's body plus 0.1 units, moving with it.
                output.Add(Hazard.Circle(HazardSource.KnightCharge, HazardPhase.Active,
                    m.Pos, m.Radius + Fix.Milli(100), 0, ContentDb.KnightChargeWindupTicks));
            }
        }
        foreach (var t in Traps)
        {
            // Only traps in awake rooms that are telegraphing or active are shown.
            if (!t.Alive || !IsRoomAwake(t.RoomIndex)) continue;
            // Un jet bloqué par un mur ne menace rien.
            if ((t.State is TrapState.Telegraph or TrapState.Active)
                && (t.Kind is not (ElementKind.Flamethrower or ElementKind.DartLauncher) || !t.FlameBlocked))
                output.Add(TrapHazard(t));
        }
        foreach (var e in Effects)
        {
            if (e.Kind == GroundEffectKind.Glue)
                output.Add(Hazard.Circle(HazardSource.Glue, HazardPhase.Active, e.Center, e.Radius, 0, 0, false));
            else if (e.Kind == GroundEffectKind.Summon)
                output.Add(Hazard.Circle(HazardSource.Summon, HazardPhase.Telegraph, e.Center, e.Radius,
                    e.TelegraphTicks, e.TelegraphTotal, false));
            else if (e.TelegraphTicks > 0)
                output.Add(Hazard.Circle(e.Kind == GroundEffectKind.Shockwave ? HazardSource.Shockwave : HazardSource.Ember,
                    HazardPhase.Telegraph, e.Center, e.Radius,
                    e.TelegraphTicks, e.TelegraphTotal));
        }
        // Only armed projectiles are shown, as a capsule covering their next 8 ticks of flight.
        foreach (var p in Projectiles)
            if (p.Damage > 0) output.Add(Hazard.Capsule(HazardSource.Projectile, HazardPhase.Active, p.Pos, p.Pos + p.Velocity * 8, Fix.Milli(200), 0, 0));
    }

    /// Empreinte de l'état de la simulation, pour vérifier qu'un rejeu reste déterministe.
    public ulong Checksum()
    {
        // FNV-1a style: each value is XORed into the hash, which is then multiplied by the prime.
        // Order matters, so lists are walked in their stored order.
        var hash = 14695981039346656037ul;

        void Mix(long v)
        {
            hash ^= (ulong)v;
            hash *= 1099511628211ul;
        }

        Mix(Tick);
        Mix((int)Status);
        Mix(Hero.Pos.X.Raw);
        Mix(Hero.Pos.Y.Raw);
        Mix(Hero.Hp);
        Mix(Hero.Fury);
        Mix(DungeonDoorOpen ? 1 : 0);
        Mix(ExitOpen ? 1 : 0);
        foreach (var m in Monsters)
        {
            Mix(m.Pos.X.Raw);
            Mix(m.Pos.Y.Raw);
            Mix(m.Hp);
            Mix((int)m.State);
            // Packs the three boss cooldowns into one value; the parts stay distinct while each
            // cooldown is below 1000.
            Mix(m.RainCooldown + 1000L * m.BossSummonCooldown + 1000000L * m.WaveCooldown);
        }
        foreach (var t in Traps)
        {
            Mix((int)t.State);
            Mix(t.StateTicks);
        }
        foreach (var b in Buildings.Concat(Breakables))
            Mix(b.Hp);
        Mix(ChestsLootedTick);
        Mix(Monsters.Count);
        Mix(MonstersAlive);
        foreach (var e in _events)
            Mix(e.Fired ? 1 : 0);
        foreach (var l in _locks)
            Mix(l.UntilTick);
        Mix(Projectiles.Count);
        Mix(Drops.Count);
        foreach (var d in Drops)
            Mix(d.PickedTick);
        foreach (var cd in Hero.SpellCooldowns)
            Mix(cd);
        Mix(Hero.BuffTicks);
        // Both generator states are included, so random draws that differ show up even before they
        // change any position.
        Mix((long)_lootRng.State);
        Mix(_dormantMonsters);
        Mix((long)_rng.State);
        return hash;
    }
}
