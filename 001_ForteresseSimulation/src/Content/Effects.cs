/*
 * Maps content to and from the text identifiers used in JSON files and logs: bonus targets,
 * element kinds and monster behaviours, plus the converters System.Text.Json uses for element
 * kinds, behaviours, hex directions and sides. EffectTargets decides whether a talent bonus
 * reaches an element, falling back on ElementIds to parse a specific id. ElementIds keeps one
 * table of kind/id pairs and a second for fixed-place elements, and both reading and writing scan
 * them. An id added to a table therefore becomes readable and writable at once. Each converter
 * throws JsonException on an unknown id and names the valid ones.
 */
using System.Text.Json.Serialization;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// À quoi un bonus s'applique. L'identifiant arrive du fichier de talents et peut aussi viser un
/// élément précis (`"caisses"`, `"ogre"`…) ; les cibles larges sont celles-ci.
/// </summary>
public static class EffectTargets
{
    public const string Monsters = "monstres";          // agressifs, traqueurs, gardes
    public const string Traps = "pieges";
    public const string All = "tous";                   // pièges et monstres
    public const string Guardian = "gardien";
    public const string Room = "salle";
    public const string ExitRoom = "salle-de-sortie";

    /// <summary>
    /// Accepts the four broad targets above or any element id, including the legacy pillar id and
    /// the fixed-place ids; the room targets are not among the accepted values.
    /// </summary>
    public static bool IsValid(string target)
        => target is Monsters or Traps or All or Guardian || ElementIds.TryParse(target, out _);

    public static bool Matches(string target, ElementKind kind)
    {
        // The category comes from ContentDb; a structure matches no broad target, not even All
        // (traps and monsters).
        var category = ContentDb.CategoryOf(kind);
        // A specific id matches only the one kind it parses to, so "pilier" matches rubble;
        // Guardian never matches an element here.
        return target switch
        {
            Monsters => category == ElementCategory.Monster,
            Traps => category == ElementCategory.Trap,
            All => category is ElementCategory.Monster or ElementCategory.Trap,
            Guardian => false,          // le gardien n'est pas un élément de salle
            _ => ElementIds.TryParse(target, out var k) && k == kind,
        };
    }
}

/// <summary>
/// Les identifiants textuels du contenu. Une seule table relie chaque <see cref="ElementKind"/>
/// à son identifiant, et chaque comportement de monstre au sien ; le JSON et les journaux
/// passent tous par elle, pour qu'ils ne puissent pas diverger.
/// </summary>
public static class ElementIds
{
    /// <summary>Ancien identifiant de l'éboulis, toujours reconnu à la lecture.</summary>
    public const string LegacyPillar = "pilier";

    /// <summary>
    /// Each id must be unique and each kind must appear once, because Of returns the first pair for
    /// a kind and TryParse the first for an id. This order is the order AllKinds yields, and so the
    /// order of the valid ids listed when JSON reading fails.
    /// </summary>
    private static readonly (ElementKind Kind, string Id)[] Table =
    {
        // Obstacles.
        (ElementKind.Crates, "caisses"),
        (ElementKind.Barricade, "barricade"),
        (ElementKind.Rubble, "eboulis"),
        // Monstres.
        (ElementKind.Goblin, "gobelin"),
        (ElementKind.GoblinArcher, "gobelin-arbaletrier"),
        (ElementKind.Ogre, "ogre"),
        (ElementKind.Shaman, "chaman-gobelin"),
        (ElementKind.DarkKnight, "chevalier-noir"),
        (ElementKind.Golem, "golem-de-forge"),
        (ElementKind.Pyromancer, "pyromancien"),
        (ElementKind.Priest, "pretre-gobelin"),
        (ElementKind.Berserker, "berserker"),
        (ElementKind.Necromancer, "necromancien"),
        // Pièges et autres monstres.
        (ElementKind.Spikes, "pics"),
        (ElementKind.Flamethrower, "lance-flammes"),
        (ElementKind.LavaFlow, "coulee-de-lave"),
        (ElementKind.CrossbowTurret, "tourelle-arbalete"),
        (ElementKind.ExplosiveRune, "rune-explosive"),
        (ElementKind.PendulumBlade, "lame-pendulaire"),
        (ElementKind.Mortar, "mortier"),
        (ElementKind.FrostTower, "tour-de-givre"),
        (ElementKind.AlarmPlate, "plaque-d-alarme"),
        (ElementKind.LightningTower, "tour-de-foudre"),
        (ElementKind.GiantRat, "rat-geant"),
        (ElementKind.Skeleton, "squelette"),
        (ElementKind.GoblinSlinger, "gobelin-frondeur"),
        (ElementKind.GoblinBomber, "gobelin-artificier"),
        (ElementKind.SteelJaw, "machoire"),
        (ElementKind.DartLauncher, "lance-dards"),
        (ElementKind.GasVent, "bouche-a-gaz"),
        (ElementKind.Brambles, "ronces"),
    };

    /// <summary>
    /// Les éléments d'emplacement fixe, en dehors de <see cref="Table"/> : le bâtiment de
    /// production (<see cref="ElementKind.ProductionBuilding"/>) et le mini-boss
    /// (<see cref="ElementKind.MiniBoss"/>). <see cref="Of(ElementKind)"/> et
    /// <see cref="TryParse"/> les couvrent aussi.
    /// </summary>
    private static readonly (ElementKind Kind, string Id)[] Special =
    {
        (ElementKind.ProductionBuilding, "batiment-de-production"),
        (ElementKind.MiniBoss, "mini-boss"),
    };

    /// <summary>Kinds d'éléments de contenu de la table principale — sans les
    /// <see cref="Special"/> d'emplacement fixe.</summary>
    public static IEnumerable<ElementKind> AllKinds =>
        Table.Select(t => t.Kind);

    /// <summary>
    /// Vrai des éléments d'emplacement fixe : le bâtiment de production et le mini-boss.
    /// </summary>
    public static bool IsSpecial(ElementKind kind) => kind == ElementKind.ProductionBuilding || kind == ElementKind.MiniBoss;

    /// <returns>
    /// L'identifiant d'un élément : `gobelin`, `ogre`…, y compris ceux d'emplacement fixe.
    /// </returns>
    public static string Of(ElementKind kind) => Table.Concat(Special).First(t => t.Kind == kind).Id;

    /// <summary>
    /// Vrai des obstacles cassables : les caisses, la barricade et l'éboulis.
    /// </summary>
    public static bool IsBreakable(ElementKind kind) => kind is ElementKind.Crates or ElementKind.Barricade or ElementKind.Rubble;

    /// <returns>
    /// Le kind d'un identifiant de contenu, pour lire une salle d'un fichier. `pilier` reste
    /// reconnu : c'est l'ancien nom de l'éboulis.
    /// </returns>
    public static bool TryParse(string id, out ElementKind kind)
    {
        // The legacy id is checked before the tables, and writing rubble always gives the current
        // id, so a file read with "pilier" is saved back with "eboulis".
        if (id == LegacyPillar) { kind = ElementKind.Rubble; return true; }
        // Linear scan of both tables with an exact, case-sensitive comparison.
        foreach (var (k, text) in Table.Concat(Special))
            if (text == id) { kind = k; return true; }
        // On failure the out value is just the enum's default; only the returned false tells the
        // caller the id was unknown.
        kind = 0;
        return false;
    }

    /// <returns>Son identifiant : `traqueur`, `garde` ou `agressif`.</returns>
    public static string Of(MonsterBehavior b) => b switch
    {
        MonsterBehavior.Guard => "garde",
        MonsterBehavior.Relentless => "traqueur",
        _ => "agressif",
    };

    /// <returns>Son nom affiché.</returns>
    public static string NameOf(MonsterBehavior b) => b switch
    {
        MonsterBehavior.Guard => "Garde",
        MonsterBehavior.Relentless => "Traqueur",
        _ => "Agressif",
    };

    /// <summary>Tous les comportements, dans l'ordre où l'on les rencontre à l'écran.</summary>
    public static readonly IReadOnlyList<MonsterBehavior> Behaviors =
        new[] { MonsterBehavior.Relentless, MonsterBehavior.Guard, MonsterBehavior.Aggressive };
}

/// <summary>Lit et écrit un <see cref="ElementKind"/> par son identifiant.</summary>
public sealed class ElementKindJsonConverter : JsonConverter<ElementKind>
{
    public override ElementKind Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // A JSON null becomes an empty string, which matches no id and fails with the same message
        // as an unknown id. A non-string token makes GetString throw before any parsing.
        var id = reader.GetString() ?? "";
        // The listed ids come from AllKinds, so the fixed-place ids, though they parse, are not
        // shown in the message.
        return ElementIds.TryParse(id, out var k) ? k
            : throw new System.Text.Json.JsonException($"Élément inconnu : « {id} ». Identifiants valides : {string.Join(", ", ElementIds.AllKinds.Select(ElementIds.Of))}.");
    }

    /// <summary>
    /// Of throws if the kind is in neither table, so only kinds listed there can be written.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, ElementKind value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(ElementIds.Of(value));
}

/// <summary>Lit et écrit un comportement par son identifiant.</summary>
public sealed class BehaviorJsonConverter : JsonConverter<MonsterBehavior>
{
    public override MonsterBehavior Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // A JSON null leaves id null; it falls to the last arm and appears empty in the message.
        var id = reader.GetString();
        // "territorial" is read as Guard, but Guard is always written as "garde", so that alias
        // disappears when a file is saved again.
        return id switch
        {
            "agressif" => MonsterBehavior.Aggressive,
            "garde" or "territorial" => MonsterBehavior.Guard,
            "traqueur" => MonsterBehavior.Relentless,
            _ => throw new System.Text.Json.JsonException(
                $"Comportement inconnu : « {id} » (traqueur, garde ou agressif).")
        };
    }

    /// <summary>
    /// Writes through ElementIds.Of, whose default arm turns any value other than Guard and
    /// Relentless into "agressif".
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, MonsterBehavior value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(ElementIds.Of(value));
}

/// <summary>Lit et écrit une direction de l'ensemble <see cref="HexDir"/> par son identifiant (`HexDirs.Id`).</summary>
public sealed class HexDirJsonConverter : JsonConverter<HexDir>
{
    public override HexDir Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Null becomes an empty string before HexDirs.TryParse; a failed parse throws with every
        // id from HexDirs.All listed.
        var id = reader.GetString() ?? "";
        return HexDirs.TryParse(id, out var d) ? d
            : throw new System.Text.Json.JsonException($"Direction inconnue : « {id} » ({string.Join(", ", HexDirs.All.Select(HexDirs.Id))}).");
    }

    /// <summary>
    /// Writes the same HexDirs.Id form that the error message lists.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, HexDir value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(HexDirs.Id(value));
}

/// <summary>Lit et écrit un <see cref="Side"/> par son identifiant (`Sides.Id`).</summary>
public sealed class SideJsonConverter : JsonConverter<Side>
{
    public override Side Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Null becomes an empty string before Sides.TryParse; a failed parse throws and lists
        // every id from Sides.All.
        var id = reader.GetString() ?? "";
        return Sides.TryParse(id, out var s) ? s
            : throw new System.Text.Json.JsonException($"Côté inconnu : « {id} » ({string.Join(", ", Sides.All.Select(Sides.Id))}).");
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, Side value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(Sides.Id(value));
}
