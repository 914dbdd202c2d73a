/*
 * Manages the class talent tree kept on the profile, per class id. Learning goes through the
 * tree's CanLearn with the points the raider's level grants, and is refused for a class marked
 * unavailable. Picks stay saved even when they stop validating. ValidIds then returns them all or
 * none, so a raid never uses a partly valid set.
 */
using System.Collections.Generic;
using System.Linq;
using Forteresse.Simulation.Content;

namespace Forteresse.Simulation.Economy;

/// <summary>
/// The hero CLASS talent tree, read live off the PROFILE with the same
/// carried-invalid rule as the ARMORY: picks stay in the save, and they count only
/// while they validate against the points the raider's level grants.
/// A class whose <see cref="HeroClassDef.Available"/> is false can not learn.
/// </summary>
public static class HeroTalents
{
    /// <summary>The hero's tree — null for a class without one.</summary>
    public static TalentTree? Tree(string classId) =>
        GameContent.Current.HeroTalents.TryGetValue(classId, out var t) ? t : null;

    /// <summary>The class's picks — created empty on first access.</summary>
    public static List<string> Learned(PlayerProfile p, string classId)
    {
        // Reading creates and stores an empty list for the class, and returns the live list that
        // Learn and Forget change.
        if (!p.HeroTalents.TryGetValue(classId, out var list))
        {
            list = new List<string>();
            p.HeroTalents[classId] = list;
        }
        return list;
    }

    /// <summary>
    /// The point budget comes from the raider's current level, so it can change after a level-up or
    /// a balance change while the picks stay the same.
    /// </summary>
    public static int Available(PlayerProfile p, string classId) => Tree(classId)?.PointsFor(p.Raider.Level) ?? 0;
    public static int Spent(PlayerProfile p, string classId) => Tree(classId)?.Spent(Learned(p, classId)) ?? 0;

    /// <summary>Why a talent can not be learned, or null if it can.</summary>
    public static string? CanLearn(PlayerProfile p, string classId, string talentId)
    {
        var tree = Tree(classId);
        if (tree == null) return "classe sans arbre de talents";
        // A class missing from the class list passes this check; only a class marked unavailable
        // is refused.
        var cls = GameContent.Current.Classes.FirstOrDefault(c => c.Id == classId);
        if (cls is { Available: false }) return "classe pas encore jouable";
        return tree.CanLearn(Learned(p, classId), Available(p, classId), talentId);
    }

    public static string? Learn(PlayerProfile p, string classId, string talentId)
    {
        var why = CanLearn(p, classId, talentId);
        // The talent is added only when allowed, and the reason is returned either way.
        if (why == null) Learned(p, classId).Add(talentId);
        return why;
    }

    /// <summary>Forget one pick through the tree's own rule.</summary>
    public static void Forget(PlayerProfile p, string classId, string talentId) =>
        Tree(classId)?.Forget(Learned(p, classId), talentId);

    /// <summary>The picks that actually COUNT at the model — carried-invalid, so an invalid set never skews a shared number.</summary>
    public static List<string> ValidIds(PlayerProfile p)
    {
        var tree = Tree(p.HeroClass);
        if (tree == null || !p.HeroTalents.TryGetValue(p.HeroClass, out var taken)) return new List<string>();
        // Validated against the points the level grants. If any pick fails, nothing counts, and
        // the result is a copy of the list.
        return tree.Validate(taken, Available(p, p.HeroClass), "").Count == 0 ? new List<string>(taken) : new List<string>();
    }
}
