/*
 * Rates players with Glicko-2 on an internal scale (value minus 1500, divided by Scale). Update
 * runs one rating period over a list of games. Age widens the deviation for each whole idle period
 * since LastPeriodUtc. Apply ages both sides, updates each against the other's pre-raid snapshot
 * and restarts both clocks. Stakes previews a win and a loss on clones, and every update caps the
 * deviation at InitialDeviation.
 */
namespace Forteresse.Simulation.Online;

/// <summary>
/// Glicko-2 (référence : le paper de Glickman, transcrit algorithme par algorithme).
/// </summary>
public static class Glicko2
{
    public const double InitialRating     = 1500;
    public const double InitialDeviation  = 350;
    public const double InitialVolatility = 0.06;
    public const double Tau   = 0.5;   // contrainte de variation de la volatilité
    public const double Scale = 173.7178;
    private const double Epsilon = 0.000001;
    public const int BandWidth = 100;
    public static readonly TimeSpan PeriodLength = TimeSpan.FromDays(1);

    /// <summary>Une partie, vue depuis ce joueur.</summary>
    public readonly record struct Game(double OpponentRating, double OpponentDeviation, double Score);

    /// <summary>
    /// Weight of an opponent given their uncertainty: 1 when phi is 0, falling toward 0 as phi
    /// grows.
    /// </summary>
    private static double G(double phi) => 1 / Math.Sqrt(1 + 3 * phi * phi / (Math.PI * Math.PI));

    private static double E(double mu, double muJ, double phiJ) =>
        1 / (1 + Math.Exp(-G(phiJ) * (mu - muJ)));

    /// <summary>Espérance de score de <paramref name="player"/> contre <paramref name="opponent"/> (0..1).</summary>
    public static double Expected(Rating player, Rating opponent) =>
        E((player.Value - InitialRating) / Scale, (opponent.Value - InitialRating) / Scale, opponent.Deviation / Scale);

    /// <summary>
    /// Mise à jour après une période comptant <paramref name="games"/>. Sans partie, la
    /// déviation monte simplement (le temps passe, on est moins sûr de soi).
    /// </summary>
    public static void Update(Rating r, IReadOnlyList<Game> games)
    {
        double mu    = (r.Value - InitialRating) / Scale;
        double phi   = r.Deviation / Scale;
        double sigma = r.Volatility;

        // With no games only uncertainty grows. For example, deviation 50 and volatility 0.06 give
        // phi 0.2878 and sqrt(0.0828 + 0.0036) = 0.2940, about 51.1; value, volatility and Games
        // stay as they are.
        if (games.Count == 0)
        {
            r.Deviation = Math.Min(InitialDeviation, Math.Sqrt(phi * phi + sigma * sigma) * Scale);
            return;
        }

        // v sums the information each game gives and is inverted below; deltaSum adds score minus
        // expectation, weighted by g.
        double v = 0, deltaSum = 0;
        foreach (var (rating, deviation, score) in games)
        {
            double muJ = (rating - InitialRating) / Scale;
            double phiJ = deviation / Scale;
            double g = G(phiJ);
            double e = E(mu, muJ, phiJ);
            v        += g * g * e * (1 - e);
            deltaSum += g * (score - e);
        }
        v = 1 / v;
        double delta = v * deltaSum;

        // Résolution de la nouvelle volatilité (l'étape itérative du paper).
        double a = Math.Log(sigma * sigma);
        double A = a;
        double B;
        // Brackets the root of F: if delta² exceeds phi² + v the upper end comes directly,
        // otherwise the lower end steps down by Tau until F is no longer negative.
        if (delta * delta > phi * phi + v)
            B = Math.Log(delta * delta - phi * phi - v);
        else
        {
            int k = 1;
            while (F(a - k * Tau, a, phi, v, delta) < 0) k++;
            B = a - k * Tau;
        }
        double fA = F(A, a, phi, v, delta), fB = F(B, a, phi, v, delta);
        // Regula falsi with Illinois halving: when the new point keeps fB's sign, fA is halved so
        // A does not stall, and the loop stops once the bracket is narrower than Epsilon.
        while (Math.Abs(B - A) > Epsilon)
        {
            double C  = A + (A - B) * fA / (fB - fA);
            double fC = F(C, a, phi, v, delta);
            if (fC * fB <= 0) { A = B; fA = fB; } else fA /= 2;
            B = C; fB = fC;
        }

        // A is the log of the new variance, so exp(A / 2) is the new volatility.
        double sigmaNew = Math.Exp(A / 2);
        double phiStar  = Math.Sqrt(phi * phi + sigmaNew * sigmaNew);
        double phiNew   = 1 / Math.Sqrt(1 / (phiStar * phiStar) + 1 / v);
        double muNew    = mu + phiNew * phiNew * deltaSum;

        r.Value       = muNew * Scale + InitialRating;
        r.Deviation   = Math.Min(InitialDeviation, phiNew * Scale);
        r.Volatility  = sigmaNew;
        r.Games      += games.Count;

        // Its zero is the log of the new variance; the last term pulls the result toward the old
        // one, with Tau bounding how far it drifts.
        static double F(double x, double a, double phi, double v, double delta)
        {
            double ex = Math.Exp(x);
            double d2 = phi * phi + v + ex;
            return ex * (delta * delta - phi * phi - v - ex) / (2 * d2 * d2) - (x - a) / (Tau * Tau);
        }
    }

    /// <summary>
    /// Le temps passe : la déviation remonte d'un cran par période écoulée — bornée à 10 000
    /// périodes.
    /// </summary>
    public static void Age(Rating r, DateTime nowUtc)
    {
        // A rating that was never aged only gets its clock set on this call.
        if (r.LastPeriodUtc == default) { r.LastPeriodUtc = nowUtc; return; }
        // Counts whole periods only: 2.5 days gives 2, the clock moves on 2 days and the half day
        // carries over. A clock ahead of nowUtc gives a negative count and nothing changes.
        long periods = (long)Math.Floor((nowUtc - r.LastPeriodUtc) / PeriodLength);
        if (periods <= 0) return;
        double phi = r.Deviation / Scale;
        double phiNew = Math.Sqrt(phi * phi + Math.Min(periods, 10_000) * r.Volatility * r.Volatility);
        r.Deviation = Math.Min(InitialDeviation, phiNew * Scale);
        r.LastPeriodUtc += TimeSpan.FromTicks(PeriodLength.Ticks * periods);
    }

    /// <summary>Applique le résultat d'un raid des deux côtés. Renvoie les notes d'avant et d'après.</summary>
    public static RatingChange Apply(Rating raider, Rating castle, bool raiderWon, DateTime nowUtc)
    {
        Age(raider, nowUtc);
        Age(castle, nowUtc);
        var preRaider = raider.Clone();
        var preCastle = castle.Clone();
        // Les deux mises à jour regardent les notes de l'AVANT.
        Update(raider, [new Game(preCastle.Value, preCastle.Deviation, raiderWon ? 1 : 0)]);
        Update(castle, [new Game(preRaider.Value, preRaider.Deviation, raiderWon ? 0 : 1)]);
        // Both clocks restart at the raid time, dropping any partial period that Age carried over.
        raider.LastPeriodUtc = nowUtc;
        castle.LastPeriodUtc = nowUtc;
        return new RatingChange(preRaider.Rounded, raider.Rounded, preCastle.Rounded, castle.Rounded);
    }

    /// <summary>
    /// Ce qu'une victoire / une défaite feraient gagner/perdre au raider, calculé sur des
    /// copies — avant le raid, aucune note ne bouge.
    /// </summary>
    public static (int Win, int Loss) Stakes(Rating raider, Rating castle, DateTime nowUtc)
    {
        // Ages and updates clones exactly as Apply does and returns the raider's rounded change,
        // first for a win, then for a loss.
        int RaiderChange(bool won)
        {
            var me = raider.Clone();
            var theirs = castle.Clone();
            Age(me, nowUtc);
            Age(theirs, nowUtc);
            int before = me.Rounded;
            Update(me, [new Game(theirs.Value, theirs.Deviation, won ? 1 : 0)]);
            return me.Rounded - before;
        }
        return (RaiderChange(true), RaiderChange(false));
    }

    /// <summary>Bande de ladder d'une note [n, n+99].</summary>
    public static int BandOf(double rating, int width = BandWidth) => (int)Math.Floor(rating / width) * width;
}
