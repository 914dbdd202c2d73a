/*
 * Holds the game's tunable rules as plain classes and records whose public fields carry defaults
 * that loading code can overwrite after construction. Collections start empty rather than null, so
 * lookups on an unfilled pack find nothing instead of failing. Only a few members compute
 * anything: the build budget and room cap per level, event prices by name, a clamped domain level
 * lookup, a clamped guard radius and a glue speed factor.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

public sealed class LootRules
{
    public int VaultPercent;
    /// <summary>Minimum vault unit PER LEVEL.</summary>
    public int VaultMinPerLevel;
    public Fix BaseRate;
    public Fix SystemBonusRate;
    public Fix FailMaxRate;
    public Fix MinLevelFactor;
    public Fix MaxLevelFactor;
    public TimeSpan ShieldDuration;
    public Fix ShieldRate;
    public int RaiderWinBase, RaiderWinPerRoom, RaiderLossBase, RaiderLossPerRoom;
    public int DefenseWinEclats, DefenseWinRenown, DefenseLossEclats, DefenseLossRenown;
    public int FirstPublishRenown;
    /// <summary>
    /// Starts as an empty array, so code that reads it sees no entries until data fills it.
    /// </summary>
    public int[] AttemptPercents = [];
}

/// <summary>Budget + room count per fortress level.</summary>
public sealed class BuildRules
{
    public int MinRooms;
    public int EssencePerAttempt, EssencePerDeath;
    public int BudgetBase = 100, BudgetPerLevel = 10;
    public int RoomsBase = 4, RoomsEvery = 5;
    public IReadOnlyDictionary<string, RoomType> RoomTypes = new Dictionary<string, RoomType>();
    public IReadOnlyList<RoomType> Buildable = [];
    public EventRules Events = new();
    /// <summary>
    /// Any level below 1 counts as level 1, so with the defaults levels 0 and 1 both give 110, and
    /// level 5 gives 150.
    /// </summary>
    public int Budget(int level) => BudgetBase + BudgetPerLevel * System.Math.Max(1, level);
    /// <summary>
    /// Integer division adds one room per full RoomsEvery levels, so with the defaults level 12
    /// gives 4 + 12/5 = 6 rooms. A RoomsEvery of zero or less keeps the cap at RoomsBase instead of
    /// dividing by zero.
    /// </summary>
    public int MaxRooms(int level) => RoomsBase + (RoomsEvery > 0 ? System.Math.Max(1, level) / RoomsEvery : 0);
}

/// <summary>The buildable events + their budget prices. Per-room cap is data.</summary>
public sealed class EventRules
{
    public int MaxPerCastle = 4;
    public int MaxPerRoom = 2;
    public IReadOnlyDictionary<string, int> Costs = new Dictionary<string, int>();
    /// <summary>
    /// An action missing from Costs is priced at 0 rather than rejected.
    /// </summary>
    public int Cost(string action) => Costs.TryGetValue(action, out var c) ? c : 0;
    /// <summary>Summon cap + telegraph.</summary>
    public int MaxSummons = 3, SummonTelegraphTicks = 30;
    /// <summary>Lock duration range (seconds).</summary>
    public int LockMinSeconds = 5, LockMaxSeconds = 30;
    /// <summary>Delay range (seconds).</summary>
    public int DelayMinSeconds = 1, DelayMaxSeconds = 120;
    public int HpMinPercent = 10, HpMaxPercent = 90;
    public int DeathsMin = 1, DeathsMax = 10;
}

public sealed class DomainRules
{
    public int ProtectedPercent = 50, BreakPercent = 33, PillagePercent = 30;
    public int BuildingHp = 400;
}

public sealed record DomainLevel(int Price, int PerHour, int Capacity);

public sealed record DomainBuildingDef(
    string Id, string Name, string Description, string Resource,
    int RequiredCastleLevel, int Order, IReadOnlyList<DomainLevel> Levels, string Material = "chair")
{
    public int MaxLevel => Levels.Count;
    /// <summary>
    /// Levels are 1-based and clamped to the list, so level 0 gives the first entry and a level
    /// above MaxLevel gives the last. An empty Levels list makes Clamp throw, because its maximum
    /// of 0 falls below its minimum of 1.
    /// </summary>
    public DomainLevel At(int level) => Levels[System.Math.Clamp(level, 1, Levels.Count) - 1];
}

public sealed class RaidRules
{
    public int TimeLimitTicks;
    public int TrapGraceTicks;
    public int FirstAttackMinTicks, FirstAttackMaxTicks;
    public int CadenceJitterPercent;
    public int AggroLossTicks;
    public int ProjectileLifetimeTicks;
    public int ZoneDamageIntervalTicks;
    public int MinTelegraphTicks;

    /// <summary>
    /// A null radius takes GuardRadiusDefault before clamping, so with the defaults null gives 6, 2
    /// gives 4 and 12 gives 10.
    /// </summary>
    public int ClampGuardRadius(int? radius) =>
        System.Math.Clamp(radius ?? GuardRadiusDefault, GuardRadiusMin, GuardRadiusMax);

    // Security
    public int GuardRadiusMin = 4, GuardRadiusMax = 10, GuardRadiusDefault = 6;
    public Fix DefaultSight = Fix.FromInt(5);
    public Fix ConeCos = Fix.Ratio(1, 2);
    public int NearSightPercent = 50;
    public Fix PullRadius = Fix.FromInt(2);
}

/// <summary>Effect definitions are data.</summary>
public sealed class GlueEffect
{
    public int SlowPercent, DurationTicks;
    /// <summary>
    /// Turns the slow into a speed multiplier, so a SlowPercent of 30 gives 70/100. A SlowPercent
    /// above 100 makes the factor negative.
    /// </summary>
    public Fix SpeedFactor => Fix.Ratio(100 - SlowPercent, 100);
    public string Name = "";
}
public sealed class EmberEffect
{
    public int Damage, TelegraphTicks, ActiveTicks;
    public Fix Radius;
    public string Name = "";
}
public sealed class BurnEffect
{
    public int PercentHp, GraceTicks, IntervalTicks;
    public string Name = "";
}

public sealed record StarterTemplate(
    string Name, int Level, EntranceData Entrance, IReadOnlyList<RoomData> Rooms);

public sealed class CosmeticRules
{
    public int StartingCrowns;
    public int CrownsPerVictory;
    public IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>();
}

public sealed class CosmeticDef
{
    public string Id = "", Name = "", Description = "", Category = "";
    public string Color = "#808080", Pattern = "";
    public int Price;
    public string? Color2;
}

public sealed class BiomeDef
{
    public string Id = "", Name = "", Description = "";
    public string FloorColor = "#453b36", FloorAltColor = "#4d423b", WallColor = "#7a695c";
    /// <summary>
    /// Empty by default, so a biome lists no element kinds unless data supplies them.
    /// </summary>
    public IReadOnlyList<ElementKind> Exclusive = [];
}

public sealed record BreakableStats(int Hp, string Material);
