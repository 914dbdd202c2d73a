/*
 * Checks castle designs against the game rules and prices them, returning French messages or null
 * for single actions and lists of issues for whole castles. Costs come from the content tables,
 * adjusted per room by the castle modifiers, and are summed with the event costs for the budget
 * check. Placement checks stack in a fixed order: cell, floor and wall clearance, Gardien reserve,
 * overlap, unlock level, then special-monster rules. Reachability builds a CastleMap grid and runs
 * a FlowField from the heroes' spawn cell. Validate runs the room count check first, then the
 * structure checks, and stops after either fails, before the per-room and reachability checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// The design rules behind the castle constraints.
///
/// <para>A castle is a small set of hexagonal rooms (an entrance, then one or more rooms
/// and a final exit room that leads to the vault). Elements (monsters, traps, bosses) are
/// placed inside a room, on its floor.</para>
///
/// <para>Rules checked here:</para>
/// <list type="bullet">
/// <item>1. The budget depends on the level of the castle; each element has a cost,
///    adjusted by its modifiers, and the total must not exceed the budget.</item>
/// <item>2. Elements sit on the room floor, a footprint radius away from any wall, and
///    never overlap another element (centres at least two footprint radii apart).</item>
/// <item>3. The exit room holds the Gardien's spot, kept free around it.</item>
/// <item>4. Locked elements, room types and bosses cannot be used before their level.</item>
/// <item>5. Special monsters: each production building once per castle, no production
///    building nor mini-boss in a first room or the exit room, and at most one
///    mini-boss per production building of its room.</item>
/// <item>6. The shape must be sound (an entrance, distinct room spots, known room types,
///    the exit room last) and every room and the exit must be reachable.</item>
/// </list>
/// </summary>
public static class CastleRules
{
    /// <summary>Radius of an element footprint (the centre never leaves the hexagon inner circle).</summary>
    public static readonly Fix FootprintRadius = HexGeometry.InnerRadius;

    /// <summary>Room cells kept free around the Gardien, so the hero can reach it.</summary>
    public static readonly Fix GuardianClearance = Fix.One;

    /// <summary>
    /// Small margin taken off every distance threshold below, so a point lying right on a limit,
    /// give or take fixed-point rounding, is still accepted.
    /// </summary>
    static readonly Fix Tolerance = Fix.Milli(5);

    /// <summary>Castle Budget (BM) at a castle level.</summary>
    public static int BudgetAt(int level) => GameContent.Current.Build.Budget(level);

    /// <summary>Budget of a castle, at its level.</summary>
    public static int Budget(CastleData castle) => BudgetAt(castle.Level);

    /// <summary>Castle Budget cost of one element for a given castle level.</summary>
    public static int ElementCost(ElementKind kind, int level) => ContentDb.Get(kind).Cost;

    /// <summary>Highest castle level available while the team is at <paramref name="castleLevel"/>.</summary>
    public static int MaxCastleLevel(int castleLevel) => Math.Clamp(castleLevel, 1, Curves.MaxLevel);

    /// <summary>
    /// Cost of one element in its room, modifiers included: the base cost adjusted by the
    /// per-cent cost of the element's modifiers, never below 1 unless the base cost is 0.
    /// </summary>
    public static int ElementCost(CastleData castle, int roomIndex, ElementKind kind)
    {
        // A base cost of 0 stays 0 whatever the modifiers, so free elements never become paid
        // ones.
        int baseCost = ElementCost(kind, castle.Level);
        if (baseCost == 0) return 0;
        int percent = CastleModifiers.ForElement(castle, roomIndex, kind).Cost;
        // Percentages round half up for positive results: base 10 with -15 % gives (10*85+50)/100
        // = 9. The floor of 1 keeps a paid element paid: base 3 with -90 % gives (30+50)/100 = 0,
        // raised to 1.
        return percent == 0 ? baseCost : Math.Max(1, (baseCost * (100 + percent) + 50) / 100);
    }

    /// <summary>
    /// Cost of a placed element in its room, the mini-boss chosen list entry included (a
    /// chosen mini-boss that is not in the content costs nothing).
    /// </summary>
    public static int ElementCost(CastleData castle, int roomIndex, PlacedElement e) =>
        e.Kind == ElementKind.MiniBoss
            ? ContentDb.MiniBoss(e.Id) is { } boss ? boss.Cost : 0
            : ElementCost(castle, roomIndex, e.Kind);

    /// <summary>
    /// Each element is priced with the index of its own room, because modifiers are looked up per
    /// room; the castle events' cost is added on top.
    /// </summary>
    public static int TotalCost(CastleData castle) =>
        castle.Rooms.Select((r, i) => r.Elements.Sum(e => ElementCost(castle, i, e))).Sum() + CastleEvents.TotalCost(castle);

    /// <summary>Rules for the special monsters: each production building once, none in a first room nor the exit room, mini-bosses only beside production buildings.</summary>
    public static string? SpecialIssue(CastleData castle, int roomIndex, ElementKind kind, string id, bool placing, bool checkUnlocks = true)
    {
        // Only special kinds go through these rules; any other element passes.
        if (!ElementIds.IsSpecial(kind)) return null;
        var map = new CastleMap(castle);
        // The exit room counts with the first rooms here, since both refuse production buildings
        // and mini-bosses.
        bool first = roomIndex == castle.ExitRoomIndex || map.FirstRooms.Contains(roomIndex);
        var room = castle.Rooms[roomIndex];
        if (kind == ElementKind.ProductionBuilding)
        {
            // An unknown building id is refused before the room is looked at.
            if (GameContent.Current.DomainBuildings.All(b => b.Id != id))
                return "bâtiment de production inconnu";
            if (first)
                return "pas de bâtiment de production dans la première salle ni dans la salle de sortie";
            // Counts buildings with this id across all rooms. When validating, the element itself
            // is already in the list.
            int count = castle.Rooms.Sum(r => r.Elements.Count(e => e.Kind == ElementKind.ProductionBuilding && e.Id == id));
            // When placing, the new building is added to the count: one already placed gives 1 + 1
            // = 2, refused. When validating, two copies give 2, so each copy reports the issue.
            return count + (placing ? 1 : 0) > 1
                ? "ce bâtiment est déjà posé dans le château"
                : null;
        }
        // Any special kind other than a production building is handled as a mini-boss from here
        // on.
        var boss = ContentDb.MiniBoss(id);
        if (boss == null) return "mini-boss inconnu";
        if (checkUnlocks && boss.UnlockLevel > castle.Level) return $"{boss.Name} se débloque au niveau {boss.UnlockLevel} du château";
        if (first) return "pas de mini-boss dans la première salle ni dans la salle de sortie";
        // Counts the production buildings in this same room, which set how many mini-bosses it may
        // hold.
        int buildingsHere = room.Elements.Count(e => e.Kind == ElementKind.ProductionBuilding);
        int bosses = room.Elements.Count(e => e.Kind == ElementKind.MiniBoss) + (placing ? 1 : 0);
        // Example: two buildings and two mini-bosses, placing a third: 3 > 2, refused with "(2
        // ici)". With no building at all, the other message is used.
        if (bosses > buildingsHere)
            return buildingsHere == 0
                ? "un mini-boss se pose dans une salle qui contient un bâtiment de production"
                : $"un mini-boss par bâtiment de production de la salle ({buildingsHere} ici)";
        return null;
    }

    /// <summary>
    /// Why a cell of a room of this type cannot be built on: outside the room (void), or
    /// on a wall.
    /// </summary>
    public static string? CellIssue(RoomType type, Hex cell)
    {
        // Passage cells are accepted even outside the interior, and they skip the wall check.
        bool passage = type.IsPassageCell(cell);
        if (!RoomShape.IsInterior(cell) && !passage) return "hors de la salle";
        if (!passage && !type.IsFloor(cell)) return "mur de la salle";
        return null;
    }

    /// <summary>
    /// A cell can be built on exactly when CellIssue finds nothing to say about it.
    /// </summary>
    static bool Buildable(RoomType type, Hex cell) => CellIssue(type, cell) == null;

    /// <summary>
    /// Why room-local point <paramref name="local"/> cannot hold a floor element in a room
    /// of this type (trap, boss, vault or Gardien spot): null when it can. It must be on a
    /// cell the type marks as floor — the perimeter band and the entrance zone count as
    /// floor — and at least a footprint radius away from any wall.
    /// </summary>
    public static string? FloorIssue(RoomType type, FixVec2 local)
    {
        // The point's own cell must pass the cell rules first; after that only nearby walls can
        // refuse it.
        var cell = HexGeometry.CellAt(local);
        if (CellIssue(type, cell) is { } cellIssue) return cellIssue;
        // Looks at the cells within one step of the point's cell. A cell that cannot be built on,
        // closer to the point than a footprint radius minus the tolerance, refuses the spot.
        foreach (var nb in HexGeometry.Disc(cell, 1))
            if (!Buildable(type, nb) && HexGeometry.ExactDistanceToCell(local, nb, out _) < FootprintRadius - Tolerance)
                return "trop près d'un mur";
        return null;
    }

    /// <summary>The Gardien's spot in the exit room, or null for any other room.</summary>
    static FixVec2? GuardianOf(CastleData castle, int roomIndex) =>
        roomIndex == castle.ExitRoomIndex ? CastleLayout.GuardianLocal(castle) : null;

    /// <summary>
    /// Why an element cannot stand at this point of its room: off the floor or too close to
    /// a wall, too close to the Gardien's spot (exit room), or on top of another element.
    /// </summary>
    public static string? PositionIssue(CastleData castle, int roomIndex, FixVec2 local, PlacedElement? ignore = null) =>
        PositionIssue(castle, roomIndex, local, castle.Rooms[roomIndex].Elements.Where(e => e != ignore));

    static string? PositionIssue(CastleData castle, int roomIndex, FixVec2 local, IEnumerable<PlacedElement> others)
    {
        // Floor and wall checks use the room's type, found through CastleLayout.
        if (FloorIssue(CastleLayout.TypeOf(castle, roomIndex), local) is { } issue) return issue;
        if (GuardianOf(castle, roomIndex) is { } g) // reserved around the spot, for the Gardien to pass
        {
            // Squared distances are compared, so no square root is needed. The reserved radius is
            // the clearance plus one footprint.
            var keep = GuardianClearance + FootprintRadius - Tolerance;
            if (FixVec2.DistanceSquared(local, g) < keep * keep) return "place réservée au Gardien";
        }
        var apart = FootprintRadius * 2 - Tolerance; // centres at least two radii apart (strictly, to tolerate rounding)
        // Reports the first overlapping element in the given order.
        if (others.FirstOrDefault(e => FixVec2.DistanceSquared(e.Pos, local) < apart * apart) is { } other)
            return "empiète sur " + ContentDb.NameOf(other);
        return null;
    }

    /// <summary>
    /// Why the Gardien's hexagon cannot cover point <paramref name="local"/> of this type,
    /// considered alone (placing time): its whole hexagon must be one of the type's floor
    /// cells, away from the doors and the walls.
    /// </summary>
    public static string? GuardianSpotIssue(RoomType exit, FixVec2 local)
    {
        var cell = HexGeometry.CellAt(local);
        // The Gardien cannot stand on a passage cell, even though FloorIssue would accept one.
        if (!RoomShape.IsInterior(cell) || exit.IsPassageCell(cell))
            return "le Gardien reste à l'intérieur de la salle de sortie";
        if (FloorIssue(exit, local) is { } issue) return issue;
        // The entry zone is floor for other elements but forbidden for the Gardien.
        if (exit.IsEntryZone(cell))
            return "trop près d'un passage ou de la porte du donjon";
        return null;
    }

    /// <summary>
    /// Why the Gardien's hexagon cannot cover point <paramref name="local"/> (validation
    /// time, the elements already there included).
    /// </summary>
    public static string? GuardianMoveIssue(CastleData castle, FixVec2 local)
    {
        // Unlike GuardianSpotIssue, this also tests the elements already in the exit room, with
        // the same reserved radius that PositionIssue keeps around the Gardien.
        var exit = castle.Rooms[castle.ExitRoomIndex];
        if (GuardianSpotIssue(CastleLayout.TypeOf(castle, castle.ExitRoomIndex), local) is { } issue) return issue;
        var keep = GuardianClearance + FootprintRadius - Tolerance;
        if (exit.Elements.FirstOrDefault(e => FixVec2.DistanceSquared(e.Pos, local) < keep * keep) is { } blocker)
            return ContentDb.Get(blocker.Kind).Name + " trop près (le Gardien garde une case libre autour de lui)";
        return null;
    }

    /// <summary>
    /// Move the Gardien of the exit room: moving it back to the room type's default spot
    /// clears the post.
    /// </summary>
    public static string? MoveGuardian(CastleData castle, FixVec2 local)
    {
        // Nothing is changed when the move is refused.
        if (GuardianMoveIssue(castle, local) is { } issue) return issue;
        // The type's default spot is the centre of its GuardianCell.
        var spot = new GuardianPost { Pos = HexGeometry.Center(CastleLayout.TypeOf(castle, castle.ExitRoomIndex).GuardianCell) };
        var post = new GuardianPost { Pos = local };
        // A null post means the default spot. Moving back onto it stores null instead of a copy of
        // that position.
        castle.Rooms[castle.ExitRoomIndex].GuardianPost = post.Pos == spot.Pos ? null : post;
        return null;
    }

    // --- placement rules ---------------------------------------------------

    /// <summary>Why this element cannot be put there (null when it can).</summary>
    public static string? CanPlace(CastleData castle, int roomIndex, ElementKind kind, FixVec2 local, string? id = null)
    {
        // Position problems are reported before unlock and special-monster problems, so only the
        // first problem found is shown.
        if (PositionIssue(castle, roomIndex, local) is { } position) return position;
        var data = ContentDb.Get(kind);
        if (data.UnlockLevel > castle.Level) return $"se débloque au niveau {data.UnlockLevel} du château";
        // Passes placing: true so the element being added is counted with those already present.
        if (SpecialIssue(castle, roomIndex, kind, id, placing: true) is { } special) return special;
        return null;
    }

    // --- reachability: the invaders descend the hexagon to the exit room ---

    /// <summary>Why adding this element to its room would cut the path to a room or to the exit.</summary>
    public static string? BlocksPath(CastleData castle, int roomIndex, PlacedElement probe)
    {
        // Only elements that block movement and cannot be broken can cut a path, so the other
        // kinds skip the costly map check.
        if (!ContentDb.Get(probe.Kind).BlocksMovement || ElementIds.IsBreakable(probe.Kind)) return null;
        // The probe is added to a clone, so the castle being edited is left unchanged whatever the
        // result.
        var clone = castle.Clone();
        clone.Rooms[roomIndex].Elements.Add(probe);
        int room = FirstUnreachableRoom(clone);
        if (room < 0) return null;
        // Room numbers in messages start at 1, while indices start at 0.
        return room == clone.ExitRoomIndex
            ? "bloque le chemin vers la sortie"
            : $"coupe l'accès à la salle {room + 1}";
    }

    /// <summary>The exit of the castle can be reached from the entrance.</summary>
    public static bool IsTraversable(CastleData castle) => FirstUnreachableRoom(castle) != castle.ExitRoomIndex;

    /// <summary>
    /// Index of the first room (room list order) that paths cannot reach from the
    /// entrance, based on the current castle shape — the exit room's index when the exit
    /// itself cannot be reached, or -1 when all are.
    /// </summary>
    public static int FirstUnreachableRoom(CastleData castle)
    {
        // The grid reflects the current elements and shape, so placed blockers count as obstacles.
        var map = new CastleMap(castle);
        var grid = map.BuildGrid();
        var field = new FlowField(grid);
        // Distances run from the heroes' spawn cell, so a reached cell is one connected to the
        // spawn.
        field.Compute(map.HeroSpawnCell);
        // The vault cell must be free, and reached next to one of the exit cells.
        bool exitReached = !map.VaultCellTaken && map.ExitCells.Any(c => HexDirs.All.Any(d =>
                   field.Reached(c.Neighbor(d)) && map.AreaAt(c.Neighbor(d)) == map.Vault));
        // The exit is checked before any room, so an unreached exit is reported ahead of earlier
        // unreached rooms.
        if (!exitReached) return castle.ExitRoomIndex;
        // A room counts as reached when at least one of its interior cells, placed in the world,
        // is reached and still belongs to that room's area.
        for (int i = 0; i < castle.RoomCount; i++)
            if (!RoomShape.InteriorCells.Any(c =>
                    field.Reached(map.ToWorld(i, c)) && map.AreaAt(map.ToWorld(i, c)) == i))
                return i;
        return -1;
    }

    /// <summary>
    /// Structural problems of a shape: a castle with no entrance, a room without
    /// coordinates, two rooms on the same spot, a room whose type is unknown, a final room
    /// that is not an exit room or an earlier room that is not a plain room, a room that
    /// cannot be reached from the entrance, or a vault door opening onto a room.
    /// <paramref name="types"/> defaults to the content's room types.
    /// </summary>
    public static List<string> StructureIssues(CastleData castle, IReadOnlyDictionary<string, RoomType>? types = null)
    {
        // Every check before reachability adds its message and goes on, so all shape problems are
        // reported together.
        types ??= GameContent.Current.Build.RoomTypes;
        var rooms = castle.Rooms;
        var issues = new List<string>();
        if (castle.Entrance == null) issues.Add("le château n'a pas d'entrée (« entree »).");
        var spots = new Dictionary<Hex, string>();
        // The entrance claims its spot first, so a room on the same spot is reported against
        // "l'entrée".
        if (castle.Entrance != null) spots[castle.Entrance.Position] = "l'entrée";
        for (int i = 0; i < rooms.Count; i++)
        {
            // A room without coordinates never claims a spot, so it cannot also be reported as a
            // duplicate.
            if (rooms[i].Q == null || rooms[i].R == null)
                issues.Add($"la salle {i + 1} n'a pas de coordonnées « q » et « r » sur la grille des salles.");
            else if (!spots.TryAdd(rooms[i].Position, $"la salle {i + 1}"))
                issues.Add($"{spots[rooms[i].Position]} et la salle {i + 1} sont sur la même case {rooms[i].Position}.");
            // The type check runs whatever the coordinates, so one room can add two messages.
            if (!types.TryGetValue(rooms[i].Type, out var type))
                issues.Add($"la salle {i + 1} a un type inconnu : « {rooms[i].Type} » (types : {string.Join(", ", types.Values.Where(t => t.Kind is RoomKind.Room or RoomKind.Exit).Select(t => t.Id))}).");
            else if (i == rooms.Count - 1 && type.Kind != RoomKind.Exit)
                issues.Add("la dernière salle doit être une salle de sortie (type « " + string.Join("», « ", types.Values.Where(t => t.Kind == RoomKind.Exit).Select(t => t.Id)) + " »).");
            else if (i < rooms.Count - 1 && type.Kind != RoomKind.Room)
                issues.Add($"la salle {i + 1} est de type « {type.Id} » : seule la dernière salle est une salle de sortie, et ni l'entrée ni la salle des coffres ne sont des salles.");
        }
        // Reachability runs only on a shape that passed every check above, and never on an empty
        // room list.
        if (issues.Count > 0 || rooms.Count == 0) return issues;
        var map = new CastleMap(castle, types);
        bool[] reachable = map.ReachableFromEntrance();
        for (int i = 0; i < rooms.Count; i++)
            if (!reachable[i])
                issues.Add(i == map.ExitRoom
                             ? "aucun chemin ne mène de l'entrée à la salle de sortie (les passages doivent se faire face)."
                             : $"aucun chemin ne mène de l'entrée à la salle {i + 1} : ses monstres ne pourraient pas être vaincus.");
        // The vault door is the exit room's neighbour on its exit side; a non-negative area there
        // means a room or the entrance covers that cell.
        int vaultArea = map.AreaAtCell(map.Position(map.ExitRoom).Neighbor(map.ExitSide));
        if (map.VaultCellTaken && vaultArea >= 0)
            issues.Add("la porte du donjon donne sur " +
                       (map.IsEntrance(vaultArea) ? "l'entrée" : $"la salle {vaultArea + 1}") +
                       " : elle doit donner sur une case libre, où se trouve la salle des coffres.");
        return issues;
    }

    /// <summary>
    /// Why the element at <paramref name="index"/> of its room is out of place: off the
    /// floor, on top of an earlier element, or in the Gardien's way. Checked for every
    /// element by <see cref="Validate"/>.
    /// </summary>
    public static string? PlacementIssue(CastleData castle, int roomIndex, int index)
    {
        // Only elements earlier in the list are passed as others, so of two overlapping elements
        // only the later one is reported.
        var elements = castle.Rooms[roomIndex].Elements;
        return PositionIssue(castle, roomIndex, elements[index].Pos, elements.Take(index));
    }

    /// <summary>Why a room of this type is off for the castle's level (null when it is not).</summary>
    public static string? CanUseRoomType(CastleData castle, RoomType type) =>
        type.UnlockLevel > castle.Level ? $"{type.Name} se débloque au niveau {type.UnlockLevel} du château" : null;

    /// <summary>Why this boss cannot be chosen as the castle's Gardien (unknown, or not unlocked yet).</summary>
    public static string? CanChooseGuardian(CastleData castle, string bossId)
    {
        // An unknown id is reported before any unlock check.
        if (!GameContent.Current.Guardians.TryGetValue(bossId, out var boss))
            return $"boss inconnu : « {bossId} »";
        return boss.UnlockLevel > castle.Level
            ? $"{boss.Name} se débloque au niveau {boss.UnlockLevel} du château"
            : null;
    }

    // --- whole-castle checks ----------------------------------------------

    /// <summary>Validate a complete castle against the budget of its level.</summary>
    public static List<RuleIssue> Validate(CastleData castle, bool checkUnlocks = true) =>
        Validate(castle, Budget(castle), checkUnlocks);

    /// <summary>
    /// Validate a complete castle against an explicit element budget, so a castle may be
    /// designed beyond what its owner has yet. Always enforces the structural rules,
    /// including the reachability of the whole castle.
    /// </summary>
    public static List<RuleIssue> Validate(CastleData castle, int budget, bool checkUnlocks = true)
    {
        var issues = new List<RuleIssue>();
        // Without unlock checks the global cap replaces the castle's level-based maximum.
        int roomMax = checkUnlocks ? CastleLayout.MaxRooms(castle) : CastleLayout.MaxRoomsCap;
        if (castle.RoomCount < CastleLayout.MinRooms || castle.RoomCount > roomMax)
        {
            // The level-based message is used only when there are too many rooms and unlocks are
            // checked; otherwise the message gives the full allowed range.
            issues.Add(new RuleIssue(-1, castle.RoomCount > roomMax && checkUnlocks
                ? $"Un château de niveau {castle.Level} compte au plus {roomMax} salles (une de plus tous les {GameContent.Current.Build.RoomsEvery} niveaux ; salle de sortie comprise, entrée et salle des coffres non comprises)."
                : $"Un château compte de {CastleLayout.MinRooms} à {roomMax} salles (salle de sortie comprise, entrée et salle des coffres non comprises)."));
            // With a wrong room count, no other rule is checked.
            return issues;
        }
        if (StructureIssues(castle) is { Count: > 0 } structure)
        {
            // Structure messages begin lower case; their first letter is raised here to fit this
            // list. Every message is non-empty, so m[0] exists.
            issues.AddRange(structure.Select(m => new RuleIssue(-1, char.ToUpperInvariant(m[0]) + m[1..])));
            return issues;
        }

        // The budget check adds an issue and goes on, so cost and layout problems are reported
        // together.
        int total = TotalCost(castle);
        if (total > budget) issues.Add(new RuleIssue(-1, $"Budget de Menace dépassé : {total} / {budget} BM."));
        foreach (string modifier in CastleModifiers.Validate(castle))
            issues.Add(new RuleIssue(-1, modifier));
        issues.AddRange(CastleEvents.Validate(castle, checkUnlocks));

        // The Gardien's spot (exit room).
        var gPost = castle.Rooms[castle.ExitRoomIndex].GuardianPost;
        // The Gardien's spot is checked on its own here. Elements crowding it are caught later by
        // each element's placement check.
        if (gPost is { } gp && GuardianSpotIssue(CastleLayout.TypeOf(castle, castle.ExitRoomIndex), gp.Pos) is { } spotIssue)
            issues.Add(new RuleIssue(castle.ExitRoomIndex, $"Gardien en {gp.Pos} : {spotIssue}."));
        // Rooms before the exit index may not hold a Gardien post at all.
        for (int r = 0; r < castle.ExitRoomIndex; r++)
            if (castle.Rooms[r].GuardianPost != null)
                issues.Add(new RuleIssue(r, "seule la salle de sortie a une position du Gardien."));
        // Boss choice. Its unlock level is only checked with checkUnlocks.
        if (castle.Guardian is { } boss)
        {
            // An unknown Gardien id is always reported; its unlock level only when checkUnlocks is
            // set.
            if (!GameContent.Current.Guardians.ContainsKey(boss))
                issues.Add(new RuleIssue(-1, "Gardien inconnu : « " + boss + " »."));
            else if (checkUnlocks && CanChooseGuardian(castle, boss) is { } refusal)
                issues.Add(new RuleIssue(castle.ExitRoomIndex, "Gardien : " + refusal + "."));
        }
        if (string.IsNullOrWhiteSpace(castle.Name)) issues.Add(new RuleIssue(-1, "Le château doit avoir un nom."));

        for (int r = 0; r < castle.RoomCount; r++)
        {
            var room = castle.Rooms[r];
            var type = CastleLayout.TypeOf(castle, r);
            if (checkUnlocks && type.UnlockLevel > castle.Level)
                issues.Add(new RuleIssue(r, $"{type.Name} : ce type de salle se débloque au niveau {type.UnlockLevel} du château."));
            // Per room, identical special-monster messages are kept once: two mini-bosses in a
            // room without a building report one issue, not two.
            var reported = new HashSet<string>();
            for (int i = 0; i < room.Elements.Count; i++)
            {
                var el = room.Elements[i];
                if (SpecialIssue(castle, r, el.Kind, el.Id, placing: false, checkUnlocks: checkUnlocks) is { } problem
                    && reported.Add(ContentDb.NameOf(el) + " : " + problem + "."))
                    issues.Add(new RuleIssue(r, ContentDb.NameOf(el) + " : " + problem + "."));
                var data = ContentDb.Get(el.Kind);
                // A misplaced element reports its placement only; its unlock level is checked only
                // when its placement is fine.
                if (PlacementIssue(castle, r, i) is { } placement)
                    issues.Add(new RuleIssue(r, $"{data.Name} en {el.Pos} : {placement}."));
                else if (checkUnlocks && data.UnlockLevel > castle.Level)
                    issues.Add(new RuleIssue(r, $"{data.Name} se débloque au niveau {data.UnlockLevel} du château."));
            }
        }

        // Reachability, from the heroes' spawn, for the current shape.
        int unreachable = FirstUnreachableRoom(castle);
        // A blocked exit is reported for the whole castle; any other unreached room is reported
        // against that room.
        if (unreachable == castle.ExitRoomIndex) issues.Add(new RuleIssue(-1, "Aucun chemin ne mène à la sortie."));
        else if (unreachable >= 0) issues.Add(new RuleIssue(unreachable, "inaccessible depuis l'entrée (passage bloqué)."));
        return issues;
    }
}
