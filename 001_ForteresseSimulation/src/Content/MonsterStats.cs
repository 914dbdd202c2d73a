/*
 * Monster and trap combat profiles are plain mutable field bags. ContentDb is a static facade
 * whose every member reads through C, which returns GameContent.Current on each call, so values
 * follow whichever catalogue is current and nothing is cached here. Lookups on placed elements
 * pick their source by kind: mini-bosses and production buildings are resolved through their sheet
 * id, and every other kind goes through the kind catalogue. Catalogue listings sort on unlock
 * level, with an ordinal id or the numeric kind as tiebreak, which gives a stable order.
 * WithCooldown and WithIdle derive variant profiles by copying rather than by editing shared ones.
 */
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>Caractéristiques de combat d'un monstre.</summary>
public sealed class MonsterStats
{
    public int MaxHp;
    public Fix Radius, Speed;
    public int Damage;
    public Fix TriggerRange, HitOffset, HitRadius;
    /// <summary>
    /// All three durations are counts of simulation ticks, as are the other fields below whose
    /// names end in Ticks.
    /// </summary>
    public int WindupTicks, RecoverTicks, CooldownTicks;
    public bool Ranged;
    public Fix ProjectileSpeed;
    /// <summary>Distance que le monstre cherche à garder avec sa cible.</summary>
    public Fix PreferredDistance;
    /// <summary>Portée de vue du monstre.</summary>
    public Fix Sight;

    /// <summary>Soin de l'attaque, en pourcentage des PV max du monstre (0 = aucun).</summary>
    public int HealPercent;

    /// <summary>Phase de fureur : sous ce pourcentage de PV, le monstre accélère et frappe plus fort.</summary>
    public int RageThresholdPercent;
    public int RageSpeedPercent;
    public int RageDamagePercent;

    /// <summary>Invocation : type, lot, plafond vivant et total par raid.</summary>
    public ElementKind? SummonKind;
    public int SummonCount;
    public int SummonMaxAlive;
    public int SummonTotal;
    public int SummonTelegraphTicks;
    public int SummonCooldownTicks;

    /// <summary>Matière du monstre.</summary>
    public string Material = "chair";

    /// <summary>Capacité de sacrifice du monstre.</summary>
    public bool Sacrifice;

    /// <summary>Copie du profil avec un délai de recharge différent.
    /// Le profil d'origine n'est jamais modifié.</summary>
    public MonsterStats WithCooldown(int ticks)
    {
        // A shallow MemberwiseClone is enough because every field is a value type, a nullable enum
        // or an immutable string, so the copy shares no mutable state with its source.
        var copie = (MonsterStats)MemberwiseClone();
        copie.CooldownTicks = ticks;
        return copie;
    }
}

/// <summary>Caractéristiques d'un piège.</summary>
public sealed class TrapStats
{
    public int Damage, TelegraphTicks, ActiveTicks, IdleTicks;
    public Fix Range, Radius;
    /// <summary>Ralentissement des monstres touchés (%) et sa durée.</summary>
    public int SlowPercent, SlowTicks;
    public Fix ProjectileSpeed;

    /// <summary>Copie du profil avec un cycle au repos différent.
    /// Le profil d'origine n'est pas modifié.</summary>
    public TrapStats WithIdle(int ticks)
    {
        // Same shallow copy as WithCooldown; every TrapStats field is a value type, so changing
        // IdleTicks on the copy cannot reach the source.
        var copie = (TrapStats)MemberwiseClone();
        copie.IdleTicks = ticks;
        return copie;
    }
}

/// <summary>Point d'accès aux caractéristiques du jeu (durées en ticks de simulation).</summary>
public static class ContentDb
{
    /// <summary>
    /// Durations across the content are tick counts, so at this rate 45 ticks last 1.5 seconds.
    /// </summary>
    public const int TicksPerSecond = 30;

    /// <summary>Catalogue courant : la source unique.</summary>
    private static GameContent C => GameContent.Current;

    /// <summary>
    /// Arms are tested top to bottom on the numeric kind value: 0–9 Structure, 10–19 Monster, 20–39
    /// Trap, 40–49 Monster, 50 and up Trap, and a negative value lands in Structure. For example,
    /// kind 45 is a Monster and kind 60 a Trap.
    /// </summary>
    public static ElementCategory CategoryOf(ElementKind kind) => (int)kind switch
    {
        < 10 => ElementCategory.Structure,
        < 20 => ElementCategory.Monster,
        < 40 => ElementCategory.Trap,
        < 50 => ElementCategory.Monster,
        _ => ElementCategory.Trap
    };

    public static int MinTelegraphTicks => C.Raid.MinTelegraphTicks;

    /// <summary>Catalogue visible du moteur (lecture seule, dérivé du pack valide).</summary>
    public static IReadOnlyDictionary<ElementKind, ElementDef> Elements => C.Elements;

    /// <summary>
    /// Exposes the current catalogue's dictionary directly; StatsOf reads it with TryGetValue, so a
    /// kind with no monster profile yields null there instead of failing.
    /// </summary>
    public static IReadOnlyDictionary<ElementKind, MonsterStats> Monsters => C.Monsters;

    public static IReadOnlyDictionary<ElementKind, TrapStats> Traps => C.Traps;

    /// <summary>Solidité d'un élément cassable (murs). Absent = indestructible.</summary>
    public static BreakableStats? Breakable(ElementKind kind) => C.Breakables.GetValueOrDefault(kind);

    /// <summary>Profil de charge du chevalier : télégraphe, propulsion, recharge, dégâts et portées.</summary>
    public static int KnightChargeWindupTicks => C.KnightCharge.WindupTicks;
    public static int KnightChargeTicks => C.KnightCharge.Ticks;
    public static int KnightChargeCooldownTicks => C.KnightCharge.CooldownTicks;
    public static int KnightChargeDamage => C.KnightCharge.Damage;
    public static Maths.Fix KnightChargeSpeed => C.KnightCharge.Speed;
    public static Maths.Fix KnightChargeMinRange => C.KnightCharge.MinRange;

    /// <summary>Portée maximale de la charge du chevalier.</summary>
    public static Maths.Fix KnightChargeMaxRange => C.KnightCharge.MaxRange;

    /// <summary>Effet de la colle : durée et facteur de vitesse.</summary>
    public static int GlueDurationTicks => C.Glue.DurationTicks;
    public static Maths.Fix GlueSpeedFactor => C.Glue.SpeedFactor;

    /// <summary>Vitesse du projectile de la tourelle.</summary>
    public static Maths.Fix TurretProjectileSpeed => C.TurretProjectileSpeed;

    /// <summary>Profil du boss de fin de raid.</summary>
    public static GuardianDef GuardianDef => C.Guardian;

    /// <summary>Raccourci des caractéristiques du boss de fin de raid.</summary>
    public static MonsterStats Guardian => C.Guardian.Stats;

    /// <summary>Boss du château : celui qu'il désigne s'il est connu, sinon le boss du pack.</summary>
    public static GuardianDef GuardianFor(Castle.CastleData? castle)
    {
        // A null castle and a castle with a null Guardian id both leave id null here, which sends
        // the lookup straight to the pack's default boss.
        var id = castle?.Guardian;
        // An id that is set but absent from C.Guardians also falls back to C.Guardian rather than
        // failing.
        return id is not null && C.Guardians.TryGetValue(id, out var boss) ? boss : C.Guardian;
    }

    /// <summary>Catalogue des boss du château, par niveau de déverrouillage puis par id.</summary>
    public static IEnumerable<GuardianDef> Guardians
        => C.Guardians.Values.OrderBy(g => g.UnlockLevel).ThenBy(g => g.Id, StringComparer.Ordinal);

    /// <summary>Brûlure : délai de grâce, intervalle des pics, % des PV max par pic.</summary>
    public static int ForgeHeatGraceTicks => C.Burn.GraceTicks;
    public static int ForgeHeatIntervalTicks => C.Burn.IntervalTicks;
    public static int ForgeHeatPercent => C.Burn.PercentHp;

    /// <summary>Délai d'activation des pièges après l'entrée en salle.</summary>
    public static int RoomGraceTicks => C.Raid.TrapGraceTicks;

    /// <summary>Règles des attaques.</summary>
    public static RaidRules Raid => C.Raid;

    /// <summary>Éléments posables, dans l'ordre de <c>ElementIds.AllKinds</c>.</summary>
    public static IEnumerable<ElementDef> Placeable => ElementIds.AllKinds.Select(k => C.Elements[k]);

    /// <summary>
    /// No fallback here: unlike Breakable and StatsOf, which turn a missing entry into null, this
    /// indexes the catalogue directly, so callers must pass a kind that it contains.
    /// </summary>
    public static ElementDef Get(ElementKind kind) => C.Elements[kind];

    /// <summary>Un boss de mini-donjon par id.</summary>
    public static GuardianDef? MiniBoss(string? id)
        => id is not null && C.MiniBosses.TryGetValue(id, out var boss) ? boss : null;

    /// <summary>Catalogue des boss de mini-donjon, par palier puis ordre alphabétique stable.</summary>
    public static IEnumerable<GuardianDef> MiniBosses
        => C.MiniBosses.Values.OrderBy(g => g.UnlockLevel).ThenBy(g => g.Id, StringComparer.Ordinal);

    /// <summary>Profil de combat d'une instance posée : celui de sa fiche pour un boss de
    /// mini-donjon, celui de son kind sinon.</summary>
    public static MonsterStats? StatsOf(Castle.PlacedElement e)
        => e.Kind == ElementKind.MiniBoss ? MiniBoss(e.Id)?.Stats
         : Monsters.TryGetValue(e.Kind, out var s) ? s : null;

    /// <summary>Nom affichable d'une instance : celui de sa fiche s'il est porteur d'un id
    /// issu de fiche (boss, bâtiment de production), celui du kind sinon.</summary>
    public static string NameOf(Castle.PlacedElement e)
    {
        // For MiniBoss and ProductionBuilding the sheet name wins, and a null or unknown id falls
        // back to the kind's catalogue name. Buildings are found by a linear scan of
        // DomainBuildings that takes the first sheet whose Id matches.
        return e.Kind switch
        {
            ElementKind.MiniBoss => MiniBoss(e.Id)?.Name ?? Get(e.Kind).Name,
            ElementKind.ProductionBuilding => C.DomainBuildings.FirstOrDefault(b => b.Id == e.Id)?.Name ?? Get(e.Kind).Name,
            _ => Get(e.Kind).Name,
        };
    }

    /// <summary>Niveau du Boss requis pour débloquer un élément (1 = disponible dès le départ).</summary>
    public static int UnlockLevel(ElementKind kind) => C.Elements[kind].UnlockLevel;

    /// <summary>
    /// Monsters come first (key 0, every other category 1), then lower unlock level, then the
    /// numeric kind as tiebreak. A level-3 monster is therefore listed before a level-1 trap.
    /// </summary>
    public static IEnumerable<ElementDef> ByUnlock =>
        Placeable.OrderBy(d => d.Category == ElementCategory.Monster ? 0 : 1)
                 .ThenBy(d => d.UnlockLevel).ThenBy(d => (int)d.Kind);
}
