/*
 * Describes one kind of room: its ids and texts, the faces that open onto neighbours, the hero and
 * guardian cells, and the interior plan read from text rows. Floor and chest queries read the plan
 * dictionary directly. The entry zone and the set of passage door cells are built on first use and
 * then cached. The entry zone holds the interior cells near a passage or exit door.
 */
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Le plan d'une salle : ses passages vers les voisines, et son plan.
/// </summary>
public sealed class RoomType
{
    public string Id = "", Name = "", Description = "";

    public int UnlockLevel = 1;

    public RoomKind Kind;

    /// <summary>La face de sortie, pour une salle de sortie ou un trésor.</summary>
    public Side ExitSide;

    public Hex Spawn;

    public Hex GuardianCell;

    /// <summary>Les directions par lesquelles on peut passer d'une salle à l'autre.</summary>
    public IReadOnlyList<Side> Passages = [];

    /// <summary>
    /// Plan de la salle, en coordonnées locales (origine au centre).
    /// <c>#</c> mur — <c>.</c> sol — <c>D</c> sol où le héros se tient
    /// — <c>G</c> sol où le Gardien se tient — <c>C</c> coffre
    /// (pas un sol). Rien d'autre n'est admis.
    /// </summary>
    public IReadOnlyDictionary<Hex, char> Plan = new Dictionary<Hex, char>();

    public bool HasPassage(Side side) => Passages.Contains(side);

    /// <summary>
    /// Cells missing from the plan, such as the wall ring, are not floor. 'D' and 'G' count as
    /// floor.
    /// </summary>
    public bool IsFloor(Hex local) => Plan.TryGetValue(local, out var kind) && kind is not ('#' or 'C');

    public bool IsChest(Hex local) => Plan.TryGetValue(local, out var kind) && kind == 'C';

    public IEnumerable<Hex> Chests => Plan.Where(kv => kv.Value == 'C').Select(kv => kv.Key);

    /// <summary>
    /// Both caches are filled once and never reset. Passages, Kind and ExitSide must therefore be
    /// set before the first entry-zone or passage query.
    /// </summary>
    private HashSet<Hex>? _entryZone;
    private HashSet<Hex>? _passageCells;

    public bool IsEntryZone(Hex local) => EntryZone.Contains(local);

    public bool IsPassageCell(Hex local) => (_passageCells ??= Passages.SelectMany(RoomShape.DoorCells).ToHashSet()).Contains(local);

    public IReadOnlySet<Hex> EntryZone => _entryZone ??= BuildEntryZone();

    private HashSet<Hex> BuildEntryZone()
    {
        var doors = Passages.SelectMany(RoomShape.DoorCells).ToList();
        // Exit and vault rooms also open on ExitSide, even when that face is not listed in
        // Passages.
        if (Kind is RoomKind.Exit or RoomKind.Vault) doors.AddRange(RoomShape.DoorCells(ExitSide));
        // An interior cell belongs to the entry zone when some door cell lies within 2 cells of
        // it.
        return RoomShape.InteriorCells
            .Where(c => doors.Any(d => d.DistanceTo(c) <= RoomShape.EntryDepth)).ToHashSet();
    }

    /// <summary>
    /// Lit un plan : 17 rangées, une par ligne de l'intérieur de la salle.
    /// Les espaces sont ignorés ; chaque rangée doit avoir exactement la
    /// longueur de sa ligne.
    /// </summary>
    public static Dictionary<Hex, char>? ParsePlan(IReadOnlyList<string> rows, out string? error)
    {
        error = null;
        if (rows.Count != RoomShape.PlanRows)
        {
            error = $"le plan compte {RoomShape.PlanRows} rangées (il en a {rows.Count}).";
            return null;
        }

        var plan = new Dictionary<Hex, char>();
        for (int y = 0; y < rows.Count; y++)
        {
            var r = y - RoomShape.InteriorRadius;
            // Spaces are stripped before counting, so rows can be laid out to look like a hexagon.
            // The first text row, y = 0, is plan row r = −8.
            var line = rows[y].Replace(" ", "");
            if (line.Length != RoomShape.RowLength(r))
            {
                error = $"la rangée {y + 1} du plan compte {RoomShape.RowLength(r)} cases (elle en a {line.Length}).";
                return null;
            }
            for (int x = 0; x < line.Length; x++)
            {
                var kind = line[x];
                // Any other character aborts the whole parse with null, so a partial plan is never
                // returned.
                if (kind is not ('#' or '.' or 'C' or 'D' or 'G'))
                { error = $"rangée {y + 1} : caractère « {kind} » inconnu (« . » sol, « # » mur, « D » départ du héros, « G » Gardien, « C » coffre)."; return null; }
                plan[new Hex(RoomShape.RowStart(r) + x, r)] = kind;
            }
        }
        return plan;
    }

    public static RoomType Get(string id, IReadOnlyDictionary<string, RoomType>? types = null)
    {
        // Without an explicit table, the room types of the current game content are used.
        types ??= GameContent.Current.Build.RoomTypes;
        // An unknown id falls back to "salle", which is read without a check and so must exist in
        // the table.
        return types.TryGetValue(id, out var type) ? type : types["salle"];
    }
}
