/*
 * Picks up to max candidates around a rating. It starts from the band holding the rating and
 * widens by one band on each side per step until someone fits; for example, rating 1437 with width
 * 100 tries 1400–1499, then 1300–1599. Matches are ordered by distance to the rating, with higher
 * ratings first on ties.
 */
namespace Forteresse.Simulation.Online;

/// <summary>Ce que le ladder a proposé, et comment on l'a obtenu (visible dans l'UI).</summary>
public sealed record LadderPick<T>(int Low, int High, int Widenings, IReadOnlyList<T> Items)
{
    public bool OwnBand => Widenings == 0;
}

public static class RatingLadder
{
    public static LadderPick<T> Pick<T>(int rating, IReadOnlyCollection<T> candidates, Func<T, int> ratingOf,
                                        int bandWidth = Glicko2.BandWidth, int max = 20)
    {
        if (bandWidth <= 0) throw new ArgumentOutOfRangeException(nameof(bandWidth));
        int low0 = Glicko2.BandOf(rating, bandWidth), high0 = low0 + bandWidth - 1;
        if (candidates.Count == 0) return new LadderPick<T>(low0, high0, 0, []);

        int lowestRating = candidates.Min(ratingOf), highestRating = candidates.Max(ratingOf);
        for (int w = 0; ; w++)
        {
            int low = low0 - w * bandWidth, high = high0 + w * bandWidth;
            var found = candidates.Where(c => ratingOf(c) >= low && ratingOf(c) <= high)
                                  .OrderBy(c => Math.Abs(ratingOf(c) - rating))
                                  .ThenByDescending(ratingOf).Take(max).ToList();
            if (found.Count > 0) return new LadderPick<T>(low, high, w, found);
            // Stops with an empty pick once the window spans every candidate rating.
            if (low <= lowestRating && high >= highestRating) return new LadderPick<T>(low, high, w, found); // élargir n'aide plus
        }
    }
}
