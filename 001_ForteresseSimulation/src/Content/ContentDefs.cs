/*
 * Holds the game's content definitions: item, class and delegation-option records, plus a mutable
 * InventoryRules holder. Lookups on InventoryRules never return null, because an unknown id yields
 * a freshly built default entry.
 */
namespace Forteresse.Simulation.Content;

// Content definitions.

/// An equippable item; fills a slot, grants modifiers while worn.
public sealed record ItemDef(string Id, string Name, string Description, string Slot,
                             string Rarity, int RequiredLevel, string ClassId,
                             Modifiers Mods, string Set = "");

/// Board shape + the inventory-specific content (slots, rarities, drops).
public sealed class InventoryRules
{
    /// <summary>
    /// The list fields start empty rather than null, so the lookups below work before any content
    /// is assigned.
    /// </summary>
    public IReadOnlyList<ItemSlot> Slots = Array.Empty<ItemSlot>();       // board shape
    public IReadOnlyList<Rarity> Rarities = Array.Empty<Rarity>();       // tiers
    public int Capacity = 30;
    public DropRules Drops = new();
    public IReadOnlyList<string> StarterItems = Array.Empty<string>();   // item ids
    public int MinPercent = -50, MaxPercent = 60;                          // dice bounds
    /// <summary>
    /// Duplicate ids resolve to the first match. An unknown id builds a new Rarity that reuses the
    /// id as both leading strings, with a grey colour and zero numeric fields.
    /// </summary>
    public Rarity RarityOf(string id) => Rarities.FirstOrDefault(r => r.Id == id) ?? new Rarity(id, id, "#cccccc", 0, 0, 0, new[] { 1, 0, 0, 0, 0 });
    /// <summary>
    /// An unknown slot id yields a new ItemSlot(id, id) on every call.
    /// </summary>
    public ItemSlot SlotOf(string id) => Slots.FirstOrDefault(s => s.Id == id) ?? new ItemSlot(id, id);
}

/// A playable class: party role, resource, description, and the combat styles it teaches.
public sealed record HeroClassDef(string Id, string Name, string Role, string Resource,
                                  string Description, IReadOnlyList<string> Styles, bool Available);

/// One delegation option: a concrete battle effect (`Effects`).
public sealed record CustomOption(string Id, string Name, string Description, int RequiredLevel,
                                  IReadOnlyList<TargetedEffect> Effects);

/// A thematic grouping of options under a delegation target.
public sealed record CustomBranch(string Id, string Name, IReadOnlyList<CustomOption> Options);

/// A settlement cup (delegation target) and its branching option tree.
public sealed record CustomTarget(string Target, string Name, IReadOnlyList<CustomBranch> Branches)
{
    /// <summary>
    /// Flattens options in branch order, so with duplicate ids the earliest branch wins; returns
    /// null if nothing matches.
    /// </summary>
    public CustomOption? Option(string id) =>
        Branches.SelectMany(b => b.Options).FirstOrDefault(o => o.Id == id);
    /// <summary>
    /// This matches Option's precedence: for a duplicated id, it returns the same first branch.
    /// </summary>
    public CustomBranch? BranchOf(string optionId) =>
        Branches.FirstOrDefault(b => b.Options.Any(o => o.Id == optionId));
}
