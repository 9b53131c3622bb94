/*
 * Holds one set of multiplication settings and decides how many copies each enemy gets. FromConfig
 * snapshots the local config together with the current static roll seed, and Serialize and
 * Deserialize turn a snapshot into a single delimited string and back for room properties.
 * CopiesFor and ChanceFor clamp the raw values. RollCopies combines them with a hash of the seed
 * and candidate index, so equal settings and equal indices give equal counts on every machine.
 */
using System;
using System.Globalization;

namespace IncreasedEnemyCount
{
    /// <summary>
    /// The host's settings for one area, frozen and shared by everybody in
    /// the room. The chance roll uses the room's seed, so the result is a
    /// pure function of that seed and the roster: it is computed once here,
    /// publishes the total per unit, and every client spawns exactly that
    /// many and not one more. Nothing time-based, nothing local may feed a
    /// decision on a networked host.
    /// </summary>
    internal sealed class EnemySettings
    {
        /// <summary>
        /// Cap on the total count including the original; Deserialize clamps it to 2..100, while
        /// FromConfig copies it as is.
        /// </summary>
        public int MaxMultiplier;
        public bool Enabled;
        public int StandardMultiplier, UniqueMultiplier, BossMultiplier;
        /// <summary>
        /// Percent chance that each would-be copy is kept; at 100, all copies are kept without
        /// rolling.
        /// </summary>
        public int StandardChance = 100, UniqueChance = 100, BossChance = 100;
        /// <summary>Per room, per attempt at entry. Not per area and not in the enemy name.</summary>
        public int RollSeed;
        public float Spacing;
        public string ExcludedNames;
        public string IncludedNames;

        /// <summary>
        /// Process-wide seed copied into each FromConfig snapshot; only NewRollSeed replaces it.
        /// </summary>
        private static int s_rollSeed = NewSeed();

        public int MaxCopies
        {
            // Copies allowed besides the original: MaxMultiplier 5 allows 4, and 0 or 1 allow
            // none.
            get { return Math.Max(1, MaxMultiplier) - 1; }
        }

        public bool AnyCopies
        {
            get
            {
                // True when at least one category would ask for a copy with a nonzero chance; a
                // multiplier of 1 means the original alone.
                return Enabled && ((StandardMultiplier > 1 && StandardChance > 0)
                    || (UniqueMultiplier > 1 && UniqueChance > 0)
                    || (BossMultiplier > 1 && BossChance > 0));
            }
        }

        /// <summary>
        /// Copies requested for a category, capped by MaxCopies and never negative. Example:
        /// BossMultiplier 3 with MaxMultiplier 5 gives min(4, 2) = 2; a multiplier of 0 gives 0.
        /// </summary>
        public int CopiesFor(EnemyCategory category)
        {
            if (!Enabled) return 0;
            int m = category == EnemyCategory.Boss ? BossMultiplier
                  : category == EnemyCategory.Unique ? UniqueMultiplier
                  : StandardMultiplier;
            return Math.Max(0, Math.Min(MaxCopies, m - 1));
        }

        public int ChanceFor(EnemyCategory category)
        {
            int c = category == EnemyCategory.Boss ? BossChance
                  : category == EnemyCategory.Unique ? UniqueChance
                  : StandardChance;
            // Clamped to 0..100 because Deserialize does not range-check the chances.
            return Math.Max(0, Math.Min(100, c));
        }

        /// <summary>
        /// Each would-be copy of one enemy gets one stable, well-mixed chance
        /// roll, derived from the room seed and its candidate index. The
        /// index is the position in the roster, which is fixed by the host
        /// before this is ever called, so every client would agree anyway.
        /// </summary>
        public int RollCopies(EnemyCategory category, int candidateIndex)
        {
            int max = CopiesFor(category);
            int chance = ChanceFor(category);
            if (max <= 0 || chance <= 0) return 0;
            // A full chance skips hashing, so the result is exactly the cap.
            if (chance >= 100) return max;

            int kept = 0;
            // Each copy slot rolls on its own, and only the count of kept slots is returned, from
            // 0 to max. Example: max 2 at 50% can return 0, 1 or 2.
            for (int copy = 1; copy <= max; copy++)
            {
                // The multiply is unchecked so it wraps instead of throwing for large indices.
                // Mixing the index value, XORing in the seed and mixing again spreads neighbouring
                // indices and copies across the whole range.
                uint roll = Mix((uint)RollSeed ^ Mix((uint)(candidateIndex * unchecked((int)0x9E3779B9) + copy)));
                // roll % 100 gives 0..99, so a chance of 30 keeps the values 0..29.
                if (roll % 100u < (uint)chance) kept++;
            }
            return kept;
        }

        /// <summary>Thorough avalanche integer hash.</summary>
        private static uint Mix(uint x)
        {
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }

        private static int NewSeed()
        {
            // The value only needs to differ between calls; the GUID's hash supplies a fresh int.
            return Guid.NewGuid().GetHashCode();
        }

        public static void NewRollSeed()
        {
            s_rollSeed = NewSeed();
        }

        public static EnemySettings FromConfig()
        {
            return new EnemySettings
            {
                Enabled = Plugin.Enabled.Value,
                StandardMultiplier = Plugin.StandardMultiplier.Value,
                UniqueMultiplier = Plugin.UniqueMultiplier.Value,
                BossMultiplier = Plugin.BossMultiplier.Value,
                StandardChance = Plugin.StandardChance.Value,
                UniqueChance = Plugin.UniqueChance.Value,
                BossChance = Plugin.BossChance.Value,
                RollSeed = s_rollSeed,
                MaxMultiplier = Plugin.MaxMultiplier.Value,
                Spacing = Plugin.SpawnSpacing.Value,
                ExcludedNames = Plugin.ExcludedNames.Value ?? "",
                IncludedNames = Plugin.IncludedNames.Value ?? "",
            };
        }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public EnemySettings WithEnabled(bool enabled)
        {
            var c = (EnemySettings)MemberwiseClone();
            c.Enabled = enabled;
            return c;
        }

        /// <summary>Room override format (protocol 4):
        /// 4|en|std|uniq|boss|max|spacing|excl|incl|stdChance|uniqChance|bossChance|seed</summary>
        private const char SEP = '\u001F';
        private const string FORMAT = "4";

        public string Serialize()
        {
            var c = CultureInfo.InvariantCulture;
            // Field order is the wire format and must match the indices Deserialize reads. Fields
            // are joined with a control character, which Clean strips from the free-text name
            // lists. Culture-invariant numbers and the round-trip "R" float format parse back to
            // the same values under any locale.
            return string.Join(SEP.ToString(), new string[]
            {
                FORMAT,
                Enabled ? "1" : "0",
                StandardMultiplier.ToString(c),
                UniqueMultiplier.ToString(c),
                BossMultiplier.ToString(c),
                MaxMultiplier.ToString(c),
                Spacing.ToString("R", c),
                Clean(ExcludedNames),
                Clean(IncludedNames),
                StandardChance.ToString(c),
                UniqueChance.ToString(c),
                BossChance.ToString(c),
                RollSeed.ToString(c),
            });
        }

        public static EnemySettings Deserialize(string data)
        {
            if (string.IsNullOrEmpty(data)) return null;
            // Any parse failure makes the whole string count as absent, returning null rather than
            // partial settings.
            try
            {
                string[] f = data.Split(SEP);
                // Extra trailing fields are ignored; fewer than 13 fields, or a different leading
                // tag, rejects the whole string.
                if (f.Length < 13 || f[0] != FORMAT) return null;  // different build: settings are not trusted
                var c = CultureInfo.InvariantCulture;
                // Multipliers and chances are taken as sent and clamped later by CopiesFor and
                // ChanceFor; only MaxMultiplier is clamped here, to 2..100.
                return new EnemySettings
                {
                    Enabled = f[1] == "1",
                    StandardMultiplier = int.Parse(f[2], c),
                    UniqueMultiplier = int.Parse(f[3], c),
                    BossMultiplier = int.Parse(f[4], c),
                    MaxMultiplier = Math.Min(Plugin.MAX_MULTIPLIER_CEILING, Math.Max(2, int.Parse(f[5], c))),
                    Spacing = float.Parse(f[6], c),
                    ExcludedNames = f[7],
                    IncludedNames = f[8],
                    StandardChance = int.Parse(f[9], c),
                    UniqueChance = int.Parse(f[10], c),
                    BossChance = int.Parse(f[11], c),
                    RollSeed = int.Parse(f[12], c),
                };
            }
            catch { return null; }
        }

        public override string ToString()
        {
            if (!Enabled) return "off";
            // Example output: "standard x3 (50% per copy), unique x2, bosses x1".
            return $"standard x{StandardMultiplier}{Pct(StandardChance)}, "
                 + $"unique x{UniqueMultiplier}{Pct(UniqueChance)}, "
                 + $"bosses x{BossMultiplier}{Pct(BossChance)}";
        }

        private static string Pct(int chance)
        {
            return chance < 100 ? $" ({chance}% per copy)" : "";
        }

        private static string Clean(string s)
        {
            // Replacing the separator with commas keeps the field count intact; null becomes
            // empty.
            return (s ?? "").Replace(SEP, ',');
        }
    }
}
