/*
 * Holds one shared, swappable set of game content behind a lazily initialised static property: the
 * first read of Current loads the built-in content under a lock, unless Use has already installed
 * a set. Every property has an internal setter, so only code in this assembly fills a set. Many
 * properties default to empty collections or fresh rule objects, so sections absent from the data
 * read as empty. Others default to null! and must be assigned before they are read.
 * ContentLoadResult carries a loaded set together with its error list and overridden-file list.
 */
using Forteresse.Simulation.Ai;
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Content;

/// <summary>
/// Ensemble immuable du contenu data-driven d'une partie.
/// </summary>
public sealed class GameContent
{
    /// <summary>
    /// One lock guards both the lazy first load and Use, so a swap can never interleave with a load
    /// in progress.
    /// </summary>
    private static readonly object Lock = new object();
    private static GameContent? _current;
    /// <summary>Contenu courant, chargé depuis le contenu embarqué à la première lecture
    /// ou fixé par <c>Use</c>.</summary>
    public static GameContent Current
    {
        get
        {
            // Fast path without the lock: once a set is installed, reads never take the lock
            // again.
            if (_current != null) return _current;
            lock (Lock)
            {
                // Checked again inside the lock, so when two threads race on the first read, only
                // the first one loads and the second finds the set already there.
                if (_current == null)
                {
                    ContentLoadResult r = ContentLoader.Load(null);
                    // Only a null Content throws here, with every error on its own line; a result
                    // that has content and also has errors is still accepted. After a throw,
                    // _current stays null, so the next read tries the load again.
                    _current = r.Content ?? throw new InvalidDataException("Le contenu embarqué est invalide :\n" + string.Join("\n", r.Errors));
                }
                return _current;
            }
        }
    }
    /// <summary>
    /// All later reads of Current see the new set, while objects already taken from the old set
    /// keep pointing at it. Calling Use before the first read means the built-in content is never
    /// loaded.
    /// </summary>
    public static void Use(GameContent content) { lock (Lock) _current = content; }

    public string Version { get; internal set; } = "";
    public string Hash { get; internal set; } = "";
    public IReadOnlyDictionary<ElementKind, ElementDef> Elements { get; internal set; } = null!;
    public IReadOnlyDictionary<ElementKind, MonsterStats> Monsters { get; internal set; } = null!;
    public IReadOnlyDictionary<ElementKind, TrapStats> Traps { get; internal set; } = null!;
    /// <summary>
    /// Unlike the null! properties above, this one starts as an empty dictionary, so lookups still
    /// work when nothing assigns it.
    /// </summary>
    public IReadOnlyDictionary<ElementKind, BreakableStats> Breakables { get; internal set; } = new Dictionary<ElementKind, BreakableStats>();
    public KnightChargeStats KnightCharge { get; internal set; } = null!;
    public HeroStats Hero { get; internal set; } = null!;
    public IReadOnlyDictionary<string, HeroSoundDef> HeroSounds { get; internal set; } = new Dictionary<string, HeroSoundDef>();
    /// <summary>Sons de la classe du héros. Classe inconnue = silence.</summary>
    public HeroSoundDef SoundsOf(string classId) => HeroSounds.TryGetValue(classId, out HeroSoundDef d) ? d : HeroSoundDef.None;
    public MusicRules Music { get; internal set; } = new MusicRules();
    public GuardianDef Guardian { get; internal set; } = null!;
    public IReadOnlyDictionary<string, GuardianDef> Guardians { get; internal set; } = new Dictionary<string, GuardianDef>();
    public IReadOnlyDictionary<string, GuardianDef> MiniBosses { get; internal set; } = new Dictionary<string, GuardianDef>();
    public GlueEffect Glue { get; internal set; } = null!;
    public BurnEffect Burn { get; internal set; } = null!;
    public RaidRules Raid { get; internal set; } = null!;
    public BuildRules Build { get; internal set; } = null!;
    public LootRules Loot { get; internal set; } = null!;
    public Fix TurretProjectileSpeed { get; internal set; }
    public IReadOnlyList<BotProfile> BotProfiles { get; internal set; } = null!;
    public int BotRunsPerProfile { get; internal set; }
    public IReadOnlyList<LibraryCastle> Library { get; internal set; } = null!;
    /// <summary>Gabarit du Démarrage.</summary>
    public StarterTemplate Starter { get; internal set; } = null!;
    public BiomeDef Biome { get; internal set; } = null!;
    public IReadOnlyList<CosmeticDef> CosmeticList { get; internal set; } = [];
    public IReadOnlyDictionary<string, CosmeticDef> Cosmetics { get; internal set; } = new Dictionary<string, CosmeticDef>();
    public CosmeticRules CosmeticRules { get; internal set; } = new CosmeticRules();
    public IReadOnlyList<CampaignDef> Campaigns { get; internal set; } = [];
    /// <summary>
    /// A lazy filter: it walks Campaigns again on each enumeration and returns only entries whose
    /// Side equals the argument.
    /// </summary>
    public IEnumerable<CampaignDef> CampaignsFor(CampaignSide side) => Campaigns.Where(c => c.Side == side);
    public InventoryRules Inventory { get; internal set; } = new InventoryRules();
    public IReadOnlyList<ItemDef> ItemList { get; internal set; } = [];
    public IReadOnlyDictionary<string, ItemDef> Items { get; internal set; } = new Dictionary<string, ItemDef>();
    public IReadOnlyList<HeroClassDef> Classes { get; internal set; } = [];
    public IReadOnlyDictionary<string, CustomTarget> Customizations { get; internal set; } = new Dictionary<string, CustomTarget>();
    /// <summary>
    /// The two castle trees start as empty trees tagged with the owners "chateau" and "encrage".
    /// </summary>
    public TalentTree CastleTalents { get; internal set; } = new TalentTree { Owner = "chateau" };
    public IReadOnlyList<DomainBuildingDef> DomainBuildings { get; internal set; } = [];
    public DomainRules Domain { get; internal set; } = new DomainRules();
    public TalentTree CastleEncrage { get; internal set; } = new TalentTree { Owner = "encrage" };
    public IReadOnlyDictionary<string, TalentTree> HeroTalents { get; internal set; } = new Dictionary<string, TalentTree>();
    public ProgressionRules Progression { get; internal set; } = new ProgressionRules();
    public IReadOnlyList<RuneColorDef> RuneColors { get; internal set; } = [];
    public IReadOnlyDictionary<string, RuneDef> Runes { get; internal set; } = new Dictionary<string, RuneDef>();
    public IReadOnlyDictionary<string, ItemSetDef> Sets { get; internal set; } = new Dictionary<string, ItemSetDef>();
    public IReadOnlyDictionary<string, ClassKit> Kits { get; internal set; } = new Dictionary<string, ClassKit>();
    public IReadOnlyDictionary<string, TalentTree> PowerTrees { get; internal set; } = new Dictionary<string, TalentTree>();
    public IReadOnlyDictionary<string, string> Files { get; internal set; } = new Dictionary<string, string>();
}

public sealed class ContentLoadResult
{
    public GameContent? Content { get; init; }
    /// <summary>
    /// Both lists are get-only but mutable, so whoever builds the result adds to them after
    /// construction.
    /// </summary>
    public List<string> Errors { get; } = [];
    public List<string> OverriddenFiles { get; } = [];
    /// <summary>
    /// True only when there is content and the error list is empty; content returned with errors
    /// makes this false.
    /// </summary>
    public bool Success => Content != null && Errors.Count == 0;
}
