using System.Collections.Generic;

namespace CalvoTix
{
    /// <summary>
    /// Which transformations each character actually does, separate from which ones exist.
    /// One static list per survivor.
    /// </summary>
    public static class FormLineup
    {
        // survivor id -> chosen form indices. "Base Form", 0, is not a transformation and never carried.
        static readonly Dictionary<string, List<int>> lineups = new Dictionary<string, List<int>>();

        /// <summary>The transformations this survivor does, in the order the power-up key cycles them. Base form is never in it.</summary>
        public static IReadOnlyList<int> Get(FighterSurvivor survivor)
        {
            // A null survivor gets a shared empty array, so callers never see null and lookups
            // below never dereference it.
            if (survivor == null)
                return System.Array.Empty<int>();
            if (!lineups.TryGetValue(survivor.SurvivorId, out var lineup))
            {
                // The default lineup is built lazily on first ask and cached, so later Add and
                // Remove calls edit this same list.
                lineup = DefaultLineup(survivor);
                lineups[survivor.SurvivorId] = lineup;
            }
            return lineup;
        }

        /// <summary>Whether a transformation is in this survivor's lineup.</summary>
        public static bool Contains(FighterSurvivor survivor, int formIndex)
        {
            foreach (int owned in Get(survivor))
                if (owned == formIndex)
                    return true;
            return false;
        }

        /// <summary>The transformations left over, excluded from this character, in cycle order.</summary>
        public static List<int> GetLeftovers(FighterSurvivor survivor)
        {
            List<int> leftovers = new List<int>();
            if (survivor == null)
                return leftovers;
            for (int index = 1; index < survivor.Forms.Count; index++)
                if (!Contains(survivor, index))
                    leftovers.Add(index);
            Sort(survivor, leftovers);
            return leftovers;
        }

        /// <summary>Whether a transformation can be taken out. The last one always stays.</summary>
        public static bool CanRemove(FighterSurvivor survivor)
        {
            return Get(survivor).Count > 1;
        }

        /// <summary>Put a leftover back into this character's lineup.</summary>
        public static void Add(FighterSurvivor survivor, int formIndex)
        {
            // Index 0 is the base form and never joins the lineup; duplicates and indices past
            // Forms are ignored without error.
            if (survivor == null || formIndex < 1 || formIndex >= survivor.Forms.Count || Contains(survivor, formIndex))
                return;
            // The cast holds because every lineup stored here is a List; a null survivor returns
            // an empty array, but Add already returned for null.
            List<int> lineup = (List<int>)Get(survivor);
            lineup.Add(formIndex);
            Sort(survivor, lineup);
        }

        /// <summary>Take a transformation out of this character's lineup.</summary>
        public static void Remove(FighterSurvivor survivor, int formIndex)
        {
            // Removal is refused while only one transformation is left, even if formIndex is not
            // in the lineup.
            if (!CanRemove(survivor))
                return;
            ((List<int>)Get(survivor)).Remove(formIndex);
        }

        /// <summary>All back to each character's own defaults.</summary>
        public static void ResetAll()
        {
            // Clearing drops every cached lineup, so the next Get rebuilds each survivor's
            // defaults from inDefaultLineup.
            lineups.Clear();
        }

        /// <summary>
        /// The next thing the power-up key steps to, going up the lineup, or -1 off the end. 0 is always the base form.
        /// From base form it is just the first transformation.
        /// </summary>
        public static int GetNextForm(FighterSurvivor survivor, int currentFormIndex)
        {
            IReadOnlyList<int> lineup = Get(survivor);
            if (lineup.Count == 0)
                return -1;
            // Zero or below counts as base form, so the first step up is the lowest form in cycle
            // order.
            if (currentFormIndex <= 0)
                return lineup[0];
            for (int position = 0; position < lineup.Count; position++)
                if (lineup[position] == currentFormIndex)
                    return position + 1 < lineup.Count ? lineup[position + 1] : -1;
            // A current form outside the lineup steps to the first lineup form that sorts after
            // it, e.g. lineup {1,4} from form 2 gives 4 if form 2 needs less mastery than 4.
            foreach (int owned in lineup)
                if (Compare(survivor, owned, currentFormIndex) > 0)
                    return owned;
            return -1;
        }

        /// <summary>What the power-down key steps to, going back towards base form, which is 0.</summary>
        public static int GetPreviousForm(FighterSurvivor survivor, int currentFormIndex)
        {
            // Base form and below have nowhere lower to go and stay at 0.
            if (currentFormIndex <= 0)
                return 0;
            int previous = 0;
            foreach (int index in Get(survivor))
            {
                if (index == currentFormIndex)
                    return previous;
                // For a form outside the lineup, this keeps the last lineup form sorting before
                // it, or 0 if none does.
                if (Compare(survivor, index, currentFormIndex) < 0)
                    previous = index;
            }
            return previous;
        }

        /// <summary>Where a transformation sits in the power steps. Base form is 0. A form off this lineup gives its own index.</summary>
        public static int GetStep(FighterSurvivor survivor, int formIndex)
        {
            if (formIndex <= 0)
                return 0;
            IReadOnlyList<int> lineup = Get(survivor);
            for (int position = 0; position < lineup.Count; position++)
                if (lineup[position] == formIndex)
                    return position + 1;
            // An off-lineup form falls back to its raw index, so its step can clash with a lineup
            // position.
            return formIndex;
        }

        // Every transformation that carries inDefaultLineup.
        static List<int> DefaultLineup(FighterSurvivor survivor)
        {
            List<int> lineup = new List<int>();
            for (int index = 1; index < survivor.Forms.Count; index++)
                if (survivor.Forms[index].inDefaultLineup)
                    lineup.Add(index);
            // A character with no default transformations would otherwise have no power-up key at all.
            if (lineup.Count == 0 && survivor.Forms.Count > 1)
                lineup.Add(1);
            // Sorting keeps the cycle order by mastery even though indices were added in index
            // order.
            Sort(survivor, lineup);
            return lineup;
        }

        // Ordered by the mastery needed to unlock, then by form index.
        static void Sort(FighterSurvivor survivor, List<int> list)
        {
            list.Sort((a, b) => Compare(survivor, a, b));
        }

        static int Compare(FighterSurvivor survivor, int a, int b)
        {
            int result = survivor.Forms[a].masteryToUnlock.CompareTo(survivor.Forms[b].masteryToUnlock);
            // Ties in mastery fall back to form index, so the order is total and stable across
            // sorts.
            return result != 0 ? result : a.CompareTo(b);
        }
    }
}
