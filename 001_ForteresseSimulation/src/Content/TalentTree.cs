/*
 * Holds one side's talent tree and answers the rules questions about it: points available at a
 * level, whether a talent can be learned, which talents fall when one is forgotten, whether a
 * learned set is valid, and the summed bonuses. Every lookup goes through Get by id. Unknown ids
 * count as zero in spending and in bonus totals, but CanLearn and Validate report them. The caller
 * always passes the learned set in, and the tree holds no per-hero state.
 */
namespace Forteresse.Simulation.Content;

/// <summary>
/// Une direction de talent, partagée par les attaquants et les défenseurs : son identifiant, son
/// nom et sa description. Données de contenu : `talents.json`.
/// </summary>
public sealed record TalentBranch(string Id, string Name, string Description);

/// <summary>Un talent : son coût en points, les talents qu'il faut déjà avoir, ses bonus.</summary>
public sealed record TalentDef(string Id, string Name, string Description, string Branch,
    int Rank, int Cost, IReadOnlyList<string> Requires, IReadOnlyList<TargetedEffect> Effects);

/// <summary>
/// Un arbre de talents : les branches d'un camp et les talents qui s'y rapportent. Les
/// attaquants et les défenseurs ont chacun le leur (`talents.json`, section `attackers` /
/// `defenders`), lus par le même code : chaque camp y trouve ses branches, ses talents, ses
/// points.
/// </summary>
public sealed class TalentTree
{
    public string Owner = "";                 // « attaquants » / « défenseurs »
    public int BasePoints;                    // points d'un· héros de niveau 1
    public int PointsPerLevel;                // un point de plus tous les N niveaux
    /// <summary>
    /// PointsFor divides the levels past the first by this value, treating zero or less as 1, and
    /// grants PointsPerLevel for each whole group. With BasePoints 3, PointsPerLevel 1 and
    /// LevelsPerPoint 2, level 5 gives 3 + 1 × (4 / 2) = 5. Any level at or below 1 gives just
    /// BasePoints.
    /// </summary>
    public int LevelsPerPoint = 1;            // N : niveaux nécessaires par point de talent
    public int MinPercent = -50, MaxPercent = 60; // bornes de chaque bonus, en %
    public IReadOnlyList<TalentBranch> Branches = Array.Empty<TalentBranch>();
    public IReadOnlyList<TalentDef> Talents = Array.Empty<TalentDef>();

    /// <summary>Points de talent du héros au niveau donné.</summary>
    public int PointsFor(int level) =>
        BasePoints + PointsPerLevel * (Math.Max(0, level - 1) / Math.Max(1, LevelsPerPoint));

    /// <summary>
    /// Linear search by id; returns null for an unknown id, and the first match if ids repeat.
    /// </summary>
    public TalentDef? Get(string id) => Talents.FirstOrDefault(t => t.Id == id);

    /// <summary>Points de talent dépensés par les talents appris.</summary>
    public int Spent(IEnumerable<string> learned) => learned.Sum(id => Get(id)?.Cost ?? 0);

    /// <summary>
    /// Pourquoi le talent ne peut pas être appris (inconnu, déjà appris, prérequis absents,
    /// points insuffisants), ou <c>null</c> s'il peut l'être.
    /// </summary>
    public string? CanLearn(IReadOnlyCollection<string> learned, int available, string talentId)
    {
        var t = Get(talentId);
        if (t is null) return "talent inconnu";
        if (learned.Contains(talentId)) return "déjà appris";
        // Missing prerequisites are named by their display name, falling back to the raw id when
        // the prerequisite itself is unknown.
        var missing = t.Requires.Where(r => !learned.Contains(r)).Select(r => Get(r)?.Name ?? r).ToList();
        if (missing.Count > 0) return "requiert " + string.Join(" et ", missing);
        // Remaining points are the level's total minus what the learned set already costs. The
        // talent is refused only when its cost exceeds this, so an exact fit is allowed.
        var remaining = available - Spent(learned);
        return t.Cost > remaining ? $"{t.Cost} point(s) requis, {remaining} disponible(s)" : null;
    }

    /// <summary>Oublie un talent et, dans la même opération, tout ce qui en dépendait.</summary>
    public void Forget(List<string> learned, string talentId)
    {
        var toRemove = new Queue<string>();
        toRemove.Enqueue(talentId);
        while (toRemove.Count > 0)
        {
            var id = toRemove.Dequeue();
            // Remove returning false means the id was not learned, so its dependants are not
            // followed from here. This also ends the loop on cyclic prerequisites, since an id
            // already removed is skipped.
            if (!learned.Remove(id)) continue;
            foreach (var dependant in Talents.Where(t => t.Requires.Contains(id))) toRemove.Enqueue(dependant.Id);
        }
    }

    /// <summary>
    /// Erreurs de la configuration des talents d'un héros : ce qu'il ne peut pas avoir
    /// aujourd'hui (prérequis absent, points manquants, talent inconnu, doublon).
    /// </summary>
    public List<string> Validate(IReadOnlyCollection<string> learned, int available, string levelLabel)
    {
        var errors = new List<string>();
        foreach (var id in learned)
        {
            var t = Get(id);
            if (t is null) { errors.Add($"Talent « {id} » inconnu."); continue; }
            foreach (var r in t.Requires.Where(r => !learned.Contains(r)))
                errors.Add($"Le talent {t.Name} requiert {Get(r)?.Name ?? r}.");
        }
        // A duplicate is reported once however many there are, while Spent counts every copy, so
        // duplicates also raise the points total.
        if (learned.Distinct().Count() != learned.Count) errors.Add("Un talent est appris deux fois.");
        var spent = Spent(learned);
        if (spent > available)
            errors.Add($"Talents : {spent} points dépensés pour {available} disponibles {levelLabel}.");
        return errors;
    }

    /// <summary>
    /// Les bonus totaux des talents appris — ou seulement ceux des effets que retient
    /// <paramref name="filter"/>.
    /// </summary>
    public Modifiers Sum(IEnumerable<string> learned, Func<TargetedEffect, bool>? filter = null)
    {
        var total = new Modifiers();
        // Unknown ids give null from Get and are dropped by OfType before their effects are read.
        foreach (var e in learned.Select(Get).OfType<TalentDef>().SelectMany(t => t.Effects))
            if (filter == null || filter(e)) total.Add(e.Mods);
        return total;
    }
}
