/*
 * Supplies castles and turns one into a walkable world. CastleLibrary reads ready-made castles
 * from the current game content and builds a starter draft from copies of the template. CastleMap
 * gives every room, the entrance and a derived chest vault an area index. Its constructor fills
 * positions, rotations, types and centres first, then places the vault from the exit room's exit
 * side, then links neighbours through the cell lookup, then sizes a bounding box and records which
 * area owns each world cell. Door, passage and transform queries read those arrays. BuildGrid and
 * ReachableFromEntrance use them to carve a TileGrid and to walk the doors.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

public sealed record PostedMonster(int Room, PlacedElement Element, FixVec2 Pos, Fix Radius)
{
    /// <summary>
    /// A posted monster with no placed element behind it counts as the guardian.
    /// </summary>
    public bool IsGuardian => Element is null;
}

public sealed record NpcDefender(string Name, int Level, int Stock);

public sealed record LibraryCastle(CastleData Castle, NpcDefender Defender, string Pitch);

/// <summary>
/// The starter set of ready-made castles, so a player can open, change and send a working castle
/// without typing a thing.
/// </summary>
public static class CastleLibrary
{
    /// <summary>
    /// Reads GameContent.Current on every access, so it always reflects whatever content is
    /// current.
    /// </summary>
    public static IReadOnlyList<LibraryCastle> All => GameContent.Current.Library;

    /// <summary>
    /// When several castles share an id, the first in library order wins; an unknown id gives null.
    /// </summary>
    public static LibraryCastle? Find(string id) => All.FirstOrDefault(c => c.Castle.Id == id);

    /// <summary>
    /// A fresh castle from the starter template, credited to the given author.
    /// Built on copies, so handing it out can never reach back into the template.
    /// </summary>
    public static CastleData StarterDraft(string author)
    {
        StarterTemplate t = GameContent.Current.Starter;
        // Only the "{auteur}" placeholder in the template name is replaced; a name without it is
        // kept as is.
        return new CastleData
        {
            Name = t.Name.Replace("{auteur}", author),
            Author = author,
            Level = t.Level,
            Entrance = t.Entrance.Clone(),
            Rooms = t.Rooms.Select(r => r.Clone()).ToList(),
        };
    }
}

/// <summary>
/// A castle laid out on the hex grid. Cells may be negative: the castle is a map, not a tower.
///
/// Rooms keep their own local layout. This class turns local cells into world cells at the boundary
/// between rooms: doorways, walls between rooms, room discovery, and room centres.
/// </summary>
public sealed class CastleMap
{
    public CastleData Castle { get; }
    public int RoomCount { get; }

    /// <summary>
    /// The castle cell each area sits on, as stored in the castle or derived for the vault.
    /// </summary>
    private readonly Hex[] _position;
    private readonly Hex[] _center;
    /// <summary>
    /// Each area's turn in sixths, always normalised to 0..5 by the constructor.
    /// </summary>
    private readonly int[] _rotation;
    private readonly RoomType[] _type;
    /// <summary>
    /// Indexed by area and then by side; holds the area on the adjacent castle cell, or -1.
    /// </summary>
    private readonly int[,] _neighbor;
    /// <summary>
    /// Maps a castle cell to the first area placed on it; later areas on the same cell are not
    /// recorded.
    /// </summary>
    private readonly Dictionary<Hex, int> _byCell = new();

    /// <summary>
    /// Rooms, then the entrance at index RoomCount, then the chest vault at RoomCount+1.
    /// </summary>
    public int AreaCount => RoomCount + (HasVault ? 2 : 1);

    /// <summary>The entrance comes after the rooms: it has no row in the castle's room list.</summary>
    public int Entrance => RoomCount;

    /// <summary>The last room, the one leading out to the vault.</summary>
    public int ExitRoom => RoomCount - 1;

    /// <summary>
    /// The chest vault. Like the entrance it has no row in the stored castle; it stands one cell past
    /// the exit room's exit side.
    /// </summary>
    public int Vault => HasVault ? RoomCount + 1 : -1;

    /// <summary>
    /// With zero rooms there is no vault, AreaCount is 1, the entrance is area 0, ExitRoom is -1
    /// and Vault is -1.
    /// </summary>
    public bool HasVault => RoomCount > 0;

    public bool IsEntrance(int area) => area == Entrance;
    public bool IsRoom(int area) => area >= 0 && area < RoomCount;
    /// <summary>
    /// The area &gt;= 0 test stops -1 from matching Vault when there is no vault.
    /// </summary>
    public bool IsVault(int area) => area >= 0 && area == Vault;

    /// <summary>
    /// True when a room already stands on the cell the vault would take; the vault then owns no world cells.
    /// </summary>
    public bool VaultCellTaken { get; }

    /// <summary>The rooms the entrance opens into directly.</summary>
    public IEnumerable<int> FirstRooms => Doors(Entrance).Select(s => Neighbor(Entrance, s)).Where(IsRoom).Distinct();

    /// <summary>
    /// These accessors do no range check; the area must lie in 0..AreaCount-1.
    /// </summary>
    public Hex Position(int area) => _position[area];
    public int Rotation(int area) => _rotation[area];
    public RoomType Type(int area) => _type[area];

    /// <summary>The centre of the room's disc, in world cells.</summary>
    public Hex Center(int area) => _center[area];

    /// <summary>
    /// Which area owns a world cell, -1 outside every area. Where discs overlap, the lower area index wins.
    /// </summary>
    public int AreaAt(Hex world) => InBounds(world) ? _areaAt[Index(world)] : -1;

    /// <summary>
    /// A row-major grid over the bounding box, addressed through Index and filled once by the
    /// constructor.
    /// </summary>
    private readonly int[] _areaAt;

    public int AreaAt(FixVec2 p) => AreaAt(HexGeometry.CellAt(p));

    /// <summary>The area placed on a castle cell, or -1 when none is.</summary>
    public int AreaAtCell(Hex roomCell) => _byCell.TryGetValue(roomCell, out int a) ? a : -1;

    // ---------------------------------------------------------------- transforms

    public Hex ToWorld(int area, Hex local) => _center[area] + local.Rotate(_rotation[area]);
    /// <summary>
    /// Undoes ToWorld in reverse order: it subtracts the centre first, then turns by the negated
    /// rotation.
    /// </summary>
    public Hex ToLocal(int area, Hex world) => (world - _center[area]).Rotate(-_rotation[area]);
    public HexDir ToWorld(int area, HexDir local) => HexDirs.Rotate(local, _rotation[area]);

    public Side ToWorld(int area, Side local) => Sides.Rotate(local, _rotation[area]);
    public Side ToLocal(int area, Side world) => Sides.Rotate(world, -_rotation[area]);

    public FixVec2 CellCenter(int area, Hex local) => HexGeometry.Center(ToWorld(area, local));

    /// <summary>A position that was measured around the centre of a room's own cell.</summary>
    public FixVec2 ToWorld(int area, FixVec2 local) =>
        HexGeometry.Center(_center[area]) + local.Rotated(FixVec2.FromAngle(HexGeometry.RotationAngle(_rotation[area])));

    /// <summary>
    /// Tenths of a degree, wrapped into 0..3599 even when the sum is negative. For example, -200
    /// with no turn gives (-200 % 3600 + 3600) % 3600 = 3400, and 3500 plus 900 gives 800.
    /// </summary>
    public int ToWorldAngle(int area, int localTenths) =>
        ((localTenths + HexGeometry.RotationAngle(_rotation[area])) % 3600 + 3600) % 3600;

    public FixVec2 PositionOf(int room, PlacedElement e) => ToWorld(room, e.Pos);
    public FixVec2 FacingOf(int room, PlacedElement e) => FixVec2.FromAngle(ToWorldAngle(room, e.AngleTenths));

    public bool IsInterior(Hex world)
    {
        int area = AreaAt(world);
        // Cells outside every area are neither interior nor ring. Otherwise the owning area's
        // offset from its centre is handed to RoomShape.
        return area >= 0 && RoomShape.IsInterior(world - _center[area]);
    }

    public bool IsRing(Hex world)
    {
        int area = AreaAt(world);
        return area >= 0 && RoomShape.IsRing(world - _center[area]);
    }

    /// <summary>
    /// The world cells a room owns: the part of its disc no other area took.
    /// </summary>
    public IEnumerable<Hex> Cells(int area) =>
        HexGeometry.Disc(_center[area], RoomShape.Radius).Where(h => AreaAt(h) == area);

    /// <summary>
    /// -1 when no other area stands on the adjacent castle cell.
    /// </summary>
    public int Neighbor(int area, Side side) => _neighbor[area, (int)side];

    /// <summary>
    /// Whether the area has a hole in its wall on a side, in world terms. The exit room also opens on
    /// its exit side, toward the vault.
    /// </summary>
    public bool HasPassage(int area, Side side) =>
        _type[area].HasPassage(ToLocal(area, side)) || HasVault && area == ExitRoom && side == ExitSide;

    /// <summary>A door is a hole in each room's wall.</summary>
    public bool HasDoor(int area, Side side)
    {
        int other = Neighbor(area, side);
        // Both walls need a hole. A side with no neighbouring area is never a door, even when this
        // area has a passage there.
        return other >= 0 && HasPassage(area, side) && HasPassage(other, Sides.Opposite(side));
    }

    /// <summary>A passage with no matching passage behind it.</summary>
    public bool IsDeadEnd(int area, Side side) => HasPassage(area, side) && !HasDoor(area, side);

    public IEnumerable<Side> Doors(int area) => Sides.All.Where(s => HasDoor(area, s));

    public IEnumerable<Side> Passages(int area) => Sides.All.Where(s => HasPassage(area, s));

    /// <summary>Where a door bites into the crossed room.</summary>
    public IEnumerable<Hex> DoorCells(int area, Side side) =>
        RoomShape.DoorCells(side).Select(c => _center[area] + c);

    /// <summary>
    /// The exit room's exit side in world terms; North when there is no room at all.
    /// </summary>
    public Side ExitSide => RoomCount == 0 ? Side.North : ToWorld(ExitRoom, _type[ExitRoom].ExitSide);

    /// <summary>
    /// Where the vault's own exit sits in world terms.
    /// </summary>
    public Side VaultExitSide => HasVault ? ToWorld(Vault, _type[Vault].ExitSide) : Side.North;

    /// <summary>
    /// These lists stay empty when there is no vault.
    /// </summary>
    public IReadOnlyList<Hex> ExitCells => HasVault ? DoorCells(Vault, VaultExitSide).ToList() : Array.Empty<Hex>();
    public IReadOnlyList<Hex> DungeonDoorCells => HasVault ? DoorCells(ExitRoom, ExitSide).ToList() : Array.Empty<Hex>();
    public IEnumerable<Hex> ChestCells => HasVault ? _type[Vault].Chests.Select(c => ToWorld(Vault, c)) : Enumerable.Empty<Hex>();

    public FixVec2 ExitPosition => Middle(ExitCells);
    public FixVec2 DungeonDoorPosition => Middle(DungeonDoorCells);

    private static FixVec2 Middle(IReadOnlyList<Hex> cells)
    {
        // An empty list gives the zero vector, so ExitPosition and DungeonDoorPosition fall back
        // to the origin when there is no vault.
        if (cells.Count == 0)
            return FixVec2.Zero;

        FixVec2 sum = FixVec2.Zero;
        foreach (Hex c in cells)
            sum += HexGeometry.Center(c);
        return sum / (Fix)cells.Count;
    }

    public Hex HeroSpawnCell => ToWorld(Entrance, _type[Entrance].Spawn);
    public FixVec2 HeroSpawn => HexGeometry.Center(HeroSpawnCell);
    /// <summary>
    /// A guardian post stored on the exit room takes priority over the type's default guardian
    /// cell.
    /// </summary>
    public FixVec2 GuardianPos => ToWorld(ExitRoom,
        Castle.Rooms[ExitRoom].GuardianPost?.Pos ?? HexGeometry.Center(_type[ExitRoom].GuardianCell));

    // ---------------------------------------------------------------- geometry

    public int MinQ { get; }
    public int MinR { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>
    /// The optional types map is handed to every RoomType.Get lookup.
    /// </summary>
    public CastleMap(CastleData castle, IReadOnlyDictionary<string, RoomType>? types = null)
    {
        Castle = castle;
        RoomCount = castle.RoomCount;
        _position = new Hex[AreaCount];
        _center = new Hex[AreaCount];
        _rotation = new int[AreaCount];
        _type = new RoomType[AreaCount];
        _neighbor = new int[AreaCount, 6];

        // The loop runs through RoomCount so that the entrance, which has no row in the room list,
        // is filled alongside the rooms.
        for (int i = 0; i <= Entrance; i++)
        {
            bool isEntrance = i == Entrance;
            EntranceData entry = castle.EntranceOrDefault;
            _position[i] = isEntrance ? entry.Position : castle.Rooms[i].Position;
            // A double modulo keeps any stored turn in 0..5. For example, -1 gives ((-1 % 6) + 6)
            // % 6 = 5, and 7 gives 1.
            _rotation[i] = (((isEntrance ? entry.Rotation : castle.Rooms[i].Rotation) % 6) + 6) % 6;
            _type[i] = RoomType.Get(isEntrance ? "entree" : castle.Rooms[i].Type, types);
            _center[i] = RoomShape.CenterOf(_position[i]);
            // If two areas share a cell, the lower index keeps it in the lookup.
            _byCell.TryAdd(_position[i], i);
        }

        // The vault sits one cell past the exit room's exit side, turned so its own entry faces back
        // through that door.
        if (HasVault)
        {
            // ExitSide reads the exit room's rotation and type, so this step must run after the
            // loop above.
            Side door = ExitSide;
            RoomType vault = RoomType.Get("salle-des-coffres", types);
            // The vault's first passage is taken as its entry; South is used when the type lists
            // none.
            Side entry = vault.Passages.Count > 0 ? vault.Passages[0] : Side.South;

            _type[Vault] = vault;
            _position[Vault] = _position[ExitRoom].Neighbor(door);
            // Picks the turn k that makes the entry face back through the door. For example, entry
            // South and door North need South, so k = 0. When no k matches, FirstOrDefault gives
            // 0.
            _rotation[Vault] = Enumerable.Range(0, 6).FirstOrDefault(k => Sides.Rotate(entry, k) == Sides.Opposite(door));
            _center[Vault] = RoomShape.CenterOf(_position[Vault]);
            // The vault still gets an index and neighbours when its cell is taken, but it is not
            // entered in the cell lookup.
            VaultCellTaken = !_byCell.TryAdd(_position[Vault], Vault);
        }

        for (int i = 0; i < AreaCount; i++)
            foreach (Side s in Sides.All)
            {
                // Needs the full cell lookup, so it runs only after every area, vault included, is
                // registered. An area is never its own neighbour.
                _neighbor[i, (int)s] = _byCell.TryGetValue(_position[i].Neighbor(s), out int ni) && ni != i ? ni : -1;
            }

        int minQ = int.MaxValue, minR = int.MaxValue, maxQ = int.MinValue, maxR = int.MinValue;
        foreach (Hex c in _center)
        {
            // Every disc, plus one spare cell round the whole map.
            minQ = Math.Min(minQ, c.Q - RoomShape.Radius); maxQ = Math.Max(maxQ, c.Q + RoomShape.Radius);
            minR = Math.Min(minR, c.R - RoomShape.Radius); maxR = Math.Max(maxR, c.R + RoomShape.Radius);
        }
        // A single centre at (0,0) gives MinQ = -10 and Width = 9 - (-9) + 3 = 21, covering
        // -10..10: every disc plus one spare ring.
        MinQ = minQ - 1; MinR = minR - 1; Width = maxQ - minQ + 3; Height = maxR - minR + 3;

        // Which area a cell belongs to, done once per cell. Areas are written in reverse, so where
        // discs overlap the area with the lower index is the one that owns the cell.
        _areaAt = new int[Width * Height];
        Array.Fill(_areaAt, -1);
        // Writing high indices first lets lower ones overwrite them, so the lowest index owns a
        // shared cell.
        for (int i = AreaCount - 1; i >= 0; i--)
        {
            // A vault whose cell a room already took owns no cells.
            if (i == Vault && VaultCellTaken)
                continue;

            foreach (Hex h in HexGeometry.Disc(_center[i], RoomShape.Radius))
                _areaAt[Index(h)] = i;
        }
    }

    /// <summary>
    /// The caller must check InBounds first; AreaAt does this before indexing.
    /// </summary>
    private int Index(Hex h) => (h.R - MinR) * Width + (h.Q - MinQ);
    private bool InBounds(Hex h) => h.Q >= MinQ && h.R >= MinR && h.Q < MinQ + Width && h.R < MinR + Height;

    /// <summary>
    /// Passing false leaves breakable elements out of the grid; unbreakable blockers are added
    /// either way.
    /// </summary>
    public TileGrid BuildGrid(bool breakables = true)
    {
        var grid = new TileGrid(MinQ, MinR, Width, Height);

        // Start solid, then carve each area's floor into it.
        for (int r = MinR; r < MinR + Height; r++)
            for (int q = MinQ; q < MinQ + Width; q++)
                grid.SetWall(new Hex(q, r), true);

        for (int i = 0; i < AreaCount; i++)
        {
            RoomType t = _type[i];
            foreach (Hex c in RoomShape.InteriorCells)
            {
                Hex h = ToWorld(i, c);
                // Only cells this area owns are touched. Interior cells its type does not mark as
                // floor stay wall.
                if (AreaAt(h) == i) grid.SetWall(h, !t.IsFloor(c));
            }

            // Doors punch through every wall at a passage, including walls between two rooms.
            foreach (Side s in Passages(i))
                foreach (Hex c in DoorCells(i, s))
                    if (AreaAt(c) == i) grid.SetWall(c, false);
        }

        // Blocking elements become obstacles in the grid.
        for (int r = 0; r < RoomCount; r++)
            foreach (PlacedElement e in Castle.Rooms[r].Elements)
                if (breakables || !ElementIds.IsBreakable(e.Kind))
                    AddObstacle(grid, r, e);

        // Only rooms are scanned for elements; the entrance and the vault add no obstacles.
        return grid;
    }

    /// <summary>
    /// Stamps a blocking element into the grid. -1 when it does not block movement or does not lie
    /// on the room's own cells.
    /// </summary>
    public int AddObstacle(TileGrid grid, int room, PlacedElement e)
    {
        Content.ElementDef d = Content.ContentDb.Get(e.Kind);
        // Blockers outside the room shape, or on a cell another area owns, are skipped.
        if (!d.BlocksMovement || !RoomShape.Contains(e.Cell) || AreaAt(ToWorld(room, e.Cell)) != room)
            return -1;

        // Turrets, mortars, frost towers and lightning towers pass false as the last argument;
        // every other blocker passes true.
        bool tower = e.Kind is Content.ElementKind.CrossbowTurret or Content.ElementKind.Mortar
            or Content.ElementKind.FrostTower or Content.ElementKind.LightningTower;
        // Returns whatever the grid's own AddObstacle returns.
        return grid.AddObstacle(PositionOf(room, e), CastleRules.FootprintRadius, !tower);
    }

    /// <summary>Every room with a way through from the entrance.</summary>
    public bool[] ReachableFromEntrance()
    {
        // Breadth-first search through doors only. The result is indexed by area, so the entrance
        // is always true and the vault shows up when it is reached.
        bool[] seen = new bool[AreaCount];
        var queue = new Queue<int>();
        queue.Enqueue(Entrance);
        seen[Entrance] = true;

        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            foreach (Side s in Doors(i))
            {
                // Doors only exist where a neighbour exists, so n is never -1 here.
                int n = Neighbor(i, s);
                if (seen[n]) continue;
                seen[n] = true;
                queue.Enqueue(n);
            }
        }

        return seen;
    }
}
