/*
 * Builds one combined Modifiers value for an element kind, a mini-boss or a guardian. Talent
 * effects and chosen customization options are summed and clamped to the talent range. The
 * engraving ("encrage") bonuses are summed and clamped to their own range, and the two results are
 * then added together. The same class also gates learning and forgetting talents and engravings,
 * toggles customization options with one option per branch, and cleans or validates a castle's
 * choices against the current catalogue.
 */
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Castle;

/// <summary>
/// Bridge between what the castle chose and what the game gives to each
/// element. Rules state "pieges et monstres : -% ressources" and the like, so
/// every consumer (costs, wages, sale price) must read the same combination of
/// personalisations, talents and "encrage" engravings.
/// </summary>
public static class CastleModifiers
{
    /// <summary>Number of levels per talent tier.</summary>
    public const int TierEvery = 10;

    /// <summary>Talents to choose from on each tier.</summary>
    public const int TierChoices = 3;

    /// <summary>
    /// Every access reads GameContent.Current again, so all methods here follow whichever catalogue
    /// is current at call time.
    /// </summary>
    private static GameContent C => GameContent.Current;

    /// <summary>
    /// Lazily yields the catalogue options this castle chose for a target. It yields nothing when
    /// the castle chose nothing for the target or the catalogue lacks the target. Chosen ids the
    /// catalogue no longer knows are skipped silently.
    /// </summary>
    private static IEnumerable<CustomOption> ChosenOptions(CastleData castle, string target)
    {
        if (!castle.Customization.TryGetValue(target, out var chosen)) yield break;
        if (!C.Customizations.TryGetValue(target, out var def)) yield break;
        foreach (var id in chosen)
        {
            var option = def.Option(id);
            if (option is not null) yield return option;
        }
    }

    /// <summary>Effects of every learned talent that the catalogue knows.</summary>
    private static IEnumerable<TargetedEffect> TalentEffects(CastleData castle) =>
        castle.Talents.Select(id => C.CastleTalents.Get(id)).Where(t => t is not null).SelectMany(t => t!.Effects);

    /// <summary>
    /// The talent cap applies to the sum of all chosen modifiers, so that
    /// stacking several of them can never exceed the intended range.
    /// </summary>
    private static Modifiers Clamp(Modifiers m) => m.Clamped(C.CastleTalents.MinPercent, C.CastleTalents.MaxPercent);

    /// <summary>
    /// "Encrage" talents extend the castle's parchment with a second set of
    /// engravable bonuses, capped by their own range.
    /// </summary>
    private static Modifiers Encrage(CastleData castle, Func<TargetedEffect, bool> filter) =>
        C.CastleEncrage.Sum(castle.Encrage, filter).Clamped(C.CastleEncrage.MinPercent, C.CastleEncrage.MaxPercent);

    /// <summary>Stacks a chosen modifier with the "encrage" ones (same target), each independently capped.</summary>
    private static Modifiers WithEncrage(Modifiers capped, CastleData castle, Func<TargetedEffect, bool> filter)
    {
        // The two parts are clamped separately before being added, so the total can exceed either
        // range alone. For example, a talent cap of 30 and an engraving cap of 10 allow a total of
        // 40.
        var sum = new Modifiers();
        sum.Add(capped);
        sum.Add(Encrage(castle, filter));
        return sum;
    }

    /// <summary>Modifiers of an element kind placed in a room.</summary>
    public static Modifiers ForElement(CastleData castle, int roomIndex, ElementKind kind)
    {
        var mods = new Modifiers();

        // Learned talents count only when their effect's target matches this element kind.
        foreach (var effect in TalentEffects(castle).Where(e => EffectTargets.Matches(e.Target, kind)))
            mods.Add(effect.Mods);

        // Options chosen under the element kind's own id contribute all their effects, with no
        // target filter.
        foreach (var option in ChosenOptions(castle, ElementIds.Of(kind)))
            foreach (var effect in option.Effects) mods.Add(effect.Mods);

        // Options of the room the element stands in ("salle" / "salle-de-sortie")
        // that target this kind of element.
        var target = roomIndex == castle.ExitRoomIndex ? "salle-de-sortie" : "salle";
        // The exit room is recognised by ExitRoomIndex. Only effects of that room's options that
        // match this element kind are added.
        foreach (var option in ChosenOptions(castle, target))
            foreach (var effect in option.Effects.Where(e => EffectTargets.Matches(e.Target, kind)))
                mods.Add(effect.Mods);

        // The engravings use the same kind filter as the talents, so both sources agree on which
        // effects apply.
        return WithEncrage(Clamp(mods), castle,
            e => EffectTargets.Matches(e.Target, kind));
    }

    /// <summary>Modifiers applying to the guardian (global, or for this boss).</summary>
    public static Modifiers ForGuardian(CastleData castle) =>
        ForSpecial(castle, "gardien", ContentDb.GuardianFor(castle).Id);

    /// <summary>Modifiers for a mini-boss placed in a room (global, or for this exact mini-boss).</summary>
    public static Modifiers ForMiniBoss(CastleData castle, int roomIndex, string? id)
    {
        var mods = new Modifiers();

        foreach (var effect in TalentEffects(castle)
                     .Where(e => EffectTargets.Matches(e.Target, ElementKind.MiniBoss)))
            mods.Add(effect.Mods);

        // Options chosen under the specific mini-boss id contribute all their effects. A null id
        // is looked up under an empty key.
        foreach (var option in ChosenOptions(castle, id ?? ""))
            foreach (var effect in option.Effects) mods.Add(effect.Mods);

        var target = roomIndex == castle.ExitRoomIndex ? "salle-de-sortie" : "salle";
        foreach (var option in ChosenOptions(castle, target))
            foreach (var effect in option.Effects.Where(e => EffectTargets.Matches(e.Target, ElementKind.MiniBoss)))
                mods.Add(effect.Mods);

        return WithEncrage(Clamp(mods), castle,
            e => EffectTargets.Matches(e.Target, ElementKind.MiniBoss));
    }

    /// <summary>Modifiers for the guardian or summoner (a character, not a type of its own).</summary>
    public static Modifiers ForSpecial(CastleData castle, string target, string? boss = null)
    {
        // There are four sources. Options of the specific boss count in full. Talents and
        // exit-room option effects count when their target string equals the target exactly, with
        // no kind matching. Options chosen under the target name itself count in full.
        var mods = new Modifiers();
        if (boss is not null)
            foreach (var effect in ChosenOptions(castle, boss).SelectMany(o => o.Effects))
                mods.Add(effect.Mods);
        foreach (var effect in TalentEffects(castle).Where(e => e.Target == target))
            mods.Add(effect.Mods);
        foreach (var option in ChosenOptions(castle, target))
            foreach (var effect in option.Effects) mods.Add(effect.Mods);
        foreach (var effect in ChosenOptions(castle, "salle-de-sortie").SelectMany(o => o.Effects).Where(e => e.Target == target))
            mods.Add(effect.Mods);

        // The engravings are filtered by the same exact target equality.
        return WithEncrage(Clamp(mods), castle, e => e.Target == target);
    }

    // ============================================================
    // Castle talents (character advancement)
    // ============================================================

    /// <summary>
    /// Is this castle mature enough for the "encrage" path? It opens at the
    /// maximum castle level.
    /// </summary>
    public static bool EncrageOpen(CastleData castle) =>
        castle.Level >= Curves.MaxLevel;

    /// <summary>Talent points accumulated in the "encrage" parchment (info panel).</summary>
    public static int EncrageSpent(CastleData castle) => C.CastleEncrage.Spent(castle.Encrage);

    /// <summary>Why this "encrage" talent can be learned right now (null = yes).</summary>
    public static string? CanLearnEncrage(CastleData castle, int stones, string talentId)
    {
        // The level gate is checked first, so this message is returned before any stone or
        // prerequisite check runs.
        if (!EncrageOpen(castle)) return $"le chemin d'encrage s'ouvre au niveau {Curves.MaxLevel} du château";
        // A null result from the engraving catalogue means the talent can be learned.
        return C.CastleEncrage.CanLearn(castle.Encrage, stones, talentId);
    }

    /// <summary>Forgets an "encrage" talent.</summary>
    public static void ForgetEncrage(CastleData castle, string talentId) =>
        C.CastleEncrage.Forget(castle.Encrage, talentId);

    /// <summary>Talent points accumulated so far for this castle's level.</summary>
    public static int TalentPointsAvailable(CastleData castle) => C.CastleTalents.PointsFor(castle.Level);

    /// <summary>Points already spent on talents.</summary>
    public static int TalentPointsSpent(CastleData castle) => C.CastleTalents.Spent(castle.Talents);

    /// <summary>Why this talent can be learned right now (null = yes).</summary>
    public static string? CanLearn(CastleData castle, string talentId) =>
        C.CastleTalents.CanLearn(castle.Talents, TalentPointsAvailable(castle), talentId);

    /// <summary>
    /// Forgetting runs no check and leaves the result of removal to the talent catalogue.
    /// </summary>
    public static void Forget(CastleData castle, string talentId) => C.CastleTalents.Forget(castle.Talents, talentId);

    /// <summary>Chooses (or unchooses) an element for a given type; enforces branch exclusivity.</summary>
    public static string? ToggleOption(CastleData castle, string target, string optionId)
    {
        // An unknown target or option returns the message before the castle is changed.
        if (!C.Customizations.TryGetValue(target, out var def)
            || def.Option(optionId) is not { } option)
            return "variante inconnue";

        // The list is stored in the dictionary as soon as it is created, so later edits to chosen
        // change the castle directly.
        if (!castle.Customization.TryGetValue(target, out var chosen))
        {
            chosen = new List<string>();
            castle.Customization[target] = chosen;
        }

        // One variant can be chosen per branch. Toggling off never checks the
        // level gate; only adding one does.
        if (chosen.Remove(optionId))
        {
            // Emptied lists are removed, so an unchosen target disappears from the dictionary.
            if (chosen.Count == 0) castle.Customization.Remove(target);
            return null;
        }
        // The level gate applies only when adding an option, after the removal path has already
        // returned.
        if (option.RequiredLevel > castle.Level)
            return $"château de niveau {option.RequiredLevel} requis";
        var branch = def.BranchOf(optionId);
        // Any option of the same branch is dropped before the new one is added. For example, if a
        // branch holds A and B and A is chosen, toggling B leaves only B.
        chosen.RemoveAll(id => branch.Options.Any(o => o.Id == id));
        chosen.Add(optionId);
        return null;
    }

    /// <summary>
    /// Drops choices naming a customization, talent or engraving the catalogue
    /// no longer has, and clears the talents or engravings when they no longer
    /// validate. Run when a save written by another version is read. Reports
    /// whether anything was dropped.
    /// </summary>
    public static bool DropUnknown(CastleData castle, int encrageStones)
    {
        // The |= operator keeps every clean-up step running while recording whether any of them
        // removed something.
        var dropped = castle.Talents.RemoveAll(id => C.CastleTalents.Get(id) is null) > 0;
        dropped |= castle.Encrage.RemoveAll(id => C.CastleEncrage.Get(id) is null) > 0;
        // The entries are copied first because the loop removes keys from the dictionary it would
        // otherwise be enumerating.
        var options = castle.Customization.ToList();
        foreach (var (target, chosen) in options)
        {
            if (!C.Customizations.TryGetValue(target, out var def))
            {
                castle.Customization.Remove(target);
                dropped = true;
                continue;
            }
            // Unknown option ids are removed inside each known target, and targets left empty are
            // removed as well.
            dropped |= chosen.RemoveAll(id => def.Option(id) is null) > 0;
            if (chosen.Count == 0) castle.Customization.Remove(target);
        }
        // Talents that do not validate for the castle's level are all cleared,
        // which hands their points back.
        if (C.CastleTalents.Validate(castle.Talents, TalentPointsAvailable(castle), "").Count > 0)
        {
            // Only an empty context string is passed, since the messages are discarded and only
            // the count matters.
            castle.Talents.Clear();
            dropped = true;
        }
        // Same for "encrage" talents: a forbidden combination, too many stones
        // for the current balance, or a path that is not open yet.
        if (C.CastleEncrage.Validate(castle.Encrage, encrageStones, "").Count > 0
            || (castle.Encrage.Count > 0 && !EncrageOpen(castle)))
        {
            // The engravings are cleared against the stone balance the caller passes in, unlike in
            // Validate.
            castle.Encrage.Clear();
            dropped = true;
        }
        return dropped;
    }

    /// <summary>Reasons why this castle is invalid for saving (empty = valid).</summary>
    public static List<string> Validate(CastleData castle)
    {
        // The level is passed as context text for the talent catalogue's messages, and their list
        // becomes the one returned.
        var issues = C.CastleTalents.Validate(castle.Talents, TalentPointsAvailable(castle), $"au niveau {castle.Level}");
        // Engravings are rejected while the castle is below the maximum level, even when every
        // engraving is valid in itself.
        if (castle.Encrage.Count > 0 && !EncrageOpen(castle))
            issues.Add($"Le chemin d'encrage s'ouvre au niveau {Curves.MaxLevel} du château.");
        // The number of stones is not checked here.
        issues.AddRange(C.CastleEncrage.Validate(castle.Encrage, int.MaxValue, ""));
        // Each customization target is checked for an unknown target, unknown options, the
        // required level and one option per branch.
        foreach (var (target, chosen) in castle.Customization)
        {
            if (!C.Customizations.TryGetValue(target, out var def))
            {
                issues.Add($"Personnalisation de « {target} » inconnue.");
                continue;
            }
            foreach (var id in chosen)
            {
                var option = def.Option(id);
                if (option is null) { issues.Add($"{def.Name} : variante « {id} » inconnue."); continue; }
                if (option.RequiredLevel > castle.Level)
                    issues.Add($"{def.Name} : la variante {option.Name} requiert un château de niveau {option.RequiredLevel}.");
            }
            // Each branch holding more than one chosen option adds exactly one issue, however many
            // extra options it holds.
            foreach (var branch in def.Branches.Where(b => chosen.Count(id => b.Options.Any(o => o.Id == id)) > 1))
                issues.Add($"{def.Name} : une seule variante par branche ({branch.Name}).");
        }
        return issues;
    }
}
