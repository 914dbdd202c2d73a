/*
 * The castle's level comes from essence, banked on the profile's CastleTrack: the domain's
 * harvest, each attacker's attempt and each attacker's death pay it. At the level cap the essence
 * keeps banking and becomes encrage stones. The castles carry that level: Sync writes it on the
 * draft whenever it may have changed. Normalize moves an old profile's castle level onto the
 * track once, then settles the track under the current rules.
 */
using Forteresse.Simulation.Castle;
using Forteresse.Simulation.Content;
using Forteresse.Simulation.Maths;

namespace Forteresse.Simulation.Economy;

/// <summary>La progression du château : niveau, essence et pierres d'encrage.</summary>
public static class CastleProgress
{
    /// <summary>Le niveau du château, entre 1 et le niveau maximum.</summary>
    public static int Level(PlayerProfile p) => CastleRules.MaxCastleLevel(p.CastleTrack.Level);

    /// <summary>L'essence d'une visite : la tentative, plus la mort de l'attaquant s'il y est resté.</summary>
    public static int DefenseEssence(bool attackerDied)
    {
        var build = GameContent.Current.Build;
        return build.EssencePerAttempt + (attackerDied ? build.EssencePerDeath : 0);
    }

    /// <summary>Verse l'essence au palier ; au niveau maximum, elle devient des pierres d'encrage.</summary>
    public static void AddEssence(PlayerProfile p, int essence)
    {
        var (_, stones) = p.CastleTrack.AddCapped(essence, Curves.MaxLevel, GameContent.Current.Progression.StoneXp);
        p.EncrageStones += stones;
        Sync(p);
    }

    /// <summary>Le brouillon prend le niveau du château ; le château publié garde le sien jusqu'à
    /// la prochaine publication.</summary>
    public static void Sync(PlayerProfile p)
    {
        if (p.Draft is not null) p.Draft.Level = Level(p);
    }

    /// <summary>Vieux profils : le niveau tenu par les châteaux passe une fois au palier, puis le
    /// palier est réglé sur les règles actuelles (plafond, pierres) et recopié.</summary>
    public static void Normalize(PlayerProfile p)
    {
        if (!p.CastleTrackMigrated)
        {
            p.CastleTrack.Level = System.Math.Max(p.CastleTrack.Level,
                System.Math.Max(p.Draft?.Level ?? 1, p.Published?.Level ?? 1));
            p.CastleTrackMigrated = true;
        }
        AddEssence(p, 0);
    }
}
