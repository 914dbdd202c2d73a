/*
 * Holds the input and the running output of a raid. RaidSetup is an init-only description whose
 * defaults describe an empty loadout: level 1, seed 1 and the content time limit. RaidStats is a
 * mutable set of counters, with per-room arrays sized once when it is constructed.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Sim;

/// <summary>The hero's contribution to a raid, resolved by the server before the archive is built:
/// the effective derived stats and the timer.
/// Everything optional defaults to the empty loadout, so a Setup with only Castle/HeroLevel/Seed is
/// byte-identical to the pre-loadout engine.</summary>
public sealed class RaidSetup
{
    /// <summary>
    /// The only property without a real default; it has to be supplied in the object initializer.
    /// </summary>
    public CastleData Castle { get; init; } = null!;
    public int HeroLevel { get; init; } = 1;
    public ulong Seed { get; init; } = 1;
    /// <summary>
    /// The default is read from ContentDb.Raid each time a RaidSetup is created without an explicit
    /// limit.
    /// </summary>
    public int TimeLimitTicks { get; init; } = ContentDb.Raid.TimeLimitTicks;

    public IReadOnlyList<string> Equipment { get; init; } = Array.Empty<string>();  // equipped item ids → flat stat bonuses
    public IReadOnlyList<string> Talents { get; init; } = Array.Empty<string>();     // unlocked generic talent ids
    public string HeroClass { get; init; } = "rempart";    // class aptitude (content key; unknown → Rempart)
    public IReadOnlyList<string> Runes { get; init; } = Array.Empty<string>();       // equipped spell-talent ids (≤ 4 active)
    /// <summary>
    /// Each instance gets its own empty dictionary as the default, exposed only through the
    /// read-only interface.
    /// </summary>
    public IReadOnlyDictionary<string, int> Upgrades { get; init; } = new Dictionary<string, int>(); // id → taken rank
    public IReadOnlyList<string> PowerTalents { get; init; } = Array.Empty<string>();   // unlocked class-power talents
    public IReadOnlyList<string> Spells { get; init; } = Array.Empty<string>();      // selected raid spells (≤ 4, from contenu/sorts/)
    public string Passive { get; init; } = "";                                       // class passive id ("" = none)
    public IReadOnlyDictionary<int, int> Concealed { get; init; } = new Dictionary<int, int>(); // concealed room index → its monster count
}

/// <summary>Live raid counters, fed back into score and telemetry by the client bridge.</summary>
public sealed class RaidStats
{
    public int[] DamageTakenPerRoom;
    public int[] TicksPerRoom;
    public int MonstersKilled;
    public int SpellsCast;        // raid-spell channels begun (ChannelSpell). Field name kept
                                  // (appended schema — the bridge/telemetry read it positionally).
    public int RoomsVisited;      // first visits, counting room 0
    public int PotionsUsed;
    public int DodgedHits;        // roulade dodges that negated a hit (acrobatic flavor + score)
    public FixVec2 DeathPos;
    public string? DeathCause;    // "stuck" | "timeout" | null
    // Closest-attacker snapshot written on the Alive→Dying edge (the fatal hit); legacy
    // "timeout" deaths keep DeathRoom = -1 (room unknown).
    public int DeathRoom = -1;    // room index of the fatal hit (−1 = unknown)
    /// <summary>
    /// areas fixes the length of both per-room arrays, so valid room indices run 0..areas-1. Zero
    /// gives empty arrays, and a negative count throws when the array is allocated.
    /// </summary>
    public RaidStats(int areas)
    {
        DamageTakenPerRoom = new int[areas];
        TicksPerRoom = new int[areas];
    }

    /// <summary>Rooms conquered: the entry room doesn't count (HUD "Escouade hors du donjon N+1").</summary>
    public int RoomsCleared => Math.Max(0, RoomsVisited - 1);
}
