namespace FenleDor.Services;

/// <summary>
/// Shuffled-deck rotation for banners. The queue holds the banners still to come
/// in this cycle; Shown holds those already shown in it.
/// </summary>
internal static class BannerRotation
{
    /// <summary>
    /// Syncs the state to the active keys: keys that are no longer active are
    /// dropped from both lists, and active keys not seen yet are added to the queue.
    /// </summary>
    public static void Sync(BannerRotationState s, IReadOnlyList<string> activeKeys, Random rng)
    {
        // Lookups go through a set so each filter below is O(1) per key; duplicates in activeKeys
        // collapse here.
        var active = activeKeys.ToHashSet();
        s.Queue = s.Queue.Where(active.Contains).Distinct().ToList();
        // A key present in both lists stays only in Queue, so it is still due this cycle rather
        // than counted as shown.
        s.Shown = s.Shown
            .Where(k => active.Contains(k) && !s.Queue.Contains(k))
            .Distinct().ToList();

        // Never-seen banners get a uniform random slot in the remaining queue,
        // so they come up within the current cycle.
        foreach (var key in activeKeys)
        {
            if (s.Queue.Contains(key) || s.Shown.Contains(key)) continue;
            s.Queue.Insert(rng.Next(s.Queue.Count + 1), key);
        }
    }

    /// <summary>
    /// First queued banner that passes <paramref name="available"/> and is not the
    /// last one shown; null when no active banner passes.
    /// </summary>
    public static string? Next(
        BannerRotationState s, IReadOnlyList<string> activeKeys,
        Func<string, bool> available, Random rng)
    {
        Sync(s, activeKeys, rng);
        // Bail out early so the loop below never clears and reshuffles a deck in which nothing can
        // pass.
        if (!activeKeys.Any(available)) return null;

        // Two passes are enough: the second starts from a fresh reshuffle of all active keys, and
        // at least one of them passes.
        for (int pass = 0; pass < 2; pass++)
        {
            if (s.Queue.Count == 0) Reshuffle(s, activeKeys, rng);
            int idx = s.Queue.FindIndex(k => k != s.Last && available(k));
            // The repeat fallback applies only when no active key other than Last passes, not
            // merely when none of the queued ones do.
            if (idx < 0 && !activeKeys.Any(k => k != s.Last && available(k)))
                idx = s.Queue.FindIndex(available.Invoke); // only one image passes: repeat it
            if (idx < 0) { s.Queue.Clear(); continue; } // nothing usable queued: reshuffle and retry
            string key = s.Queue[idx];
            s.Queue.RemoveAt(idx);
            s.Shown.Add(key);
            s.Last = key;
            return key;
        }
        return null;
    }

    /// <summary>
    /// Fisher-Yates shuffle of the active keys; the first entry is swapped away
    /// when it would repeat the last banner.
    /// </summary>
    private static void Reshuffle(BannerRotationState s, IReadOnlyList<string> activeKeys, Random rng)
    {
        s.Shown.Clear();
        var deck = activeKeys.Distinct().ToList();
        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        // Only the first slot is checked, because only it can directly follow Last; with one key a
        // repeat is unavoidable.
        if (deck.Count > 1 && deck[0] == s.Last)
        {
            // j is in 1..Count-1, so deck[0] is always swapped with a different position.
            int j = 1 + rng.Next(deck.Count - 1);
            (deck[0], deck[j]) = (deck[j], deck[0]);
        }
        s.Queue = deck;
    }
}
