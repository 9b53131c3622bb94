/*
 * Sorts enemy names into categories using one dictionary built once, on first use of the class,
 * from two fixed name lists. Lookup runs each incoming name through the same Normalize step that
 * produced the keys, so both sides compare in one form. Null, empty and unlisted names all come
 * back as Standard.
 */
using System;
using System.Collections.Generic;

namespace IncreasedEnemyCount
{
    internal static class EnemyCategories
    {
        // Hardcoded enemy-name → category table. Matching is case-insensitive and ignores
        // leading/trailing whitespace.
        //
        // A name listed in BOTH s_bosses and s_uniques classifies as Boss — the dictionary
        // indexer overwrites, and bosses are assigned after uniques.
        private static readonly string[] s_bosses =
        {
            "Ash Giant Highmonk",
            "Brand Squire",
            "Breath of Darkness",
            "Calixa",
            "Concealed Knight: ???",
            "Crimson Avatar",
            "Djinn",
            "Elite Alpha Tuanosaur",
            "Elite Ash Giant",
            "Elite Beast Golem",
            "Elite Boozu",
            "Elite Burning Man",
            "Elite Crescent Shark",
            "Elite Crimson Avatar",
            "Elite Gargoyle Alchemist",
            "Elite Gargoyle Mage",
            "Elite Gargoyle Warrior",
            "Elite Krypteia Warrior",
            "Elite Krypteia Witch",
            "Elite Mantis Shrimp",
            "Elite Obsidian Elemental",
            "Elite Sublime Shell",
            "Elite Torcrab",
            "Forge Master",
            "Grandmother",
            "Immaculate Dreamer",
            "Immaculate's Bird",
            "Light Mender",
            "Plague Doctor",
            "Troglodyte Queen",
        };

        private static readonly string[] s_uniques =
        {
            "Accursed Wendigo",
            "Altered Gargoyle",
            "Ancestral General",
            "Ancestral Soldier",
            "Bloody Alexis",
            "Calygrey Hero",
            "Chromatic Arcane Elemental",
            "Cracked Gargoyle",
            "Elemental Parasite",
            "Executioner Bug",
            "Ghost of Vanasse",
            "Giant Horror",
            "Glacial Tuanosaur",
            "Golden Matriarch",
            "Grandmother Medyse",
            "Greater Grotesque",
            "Guardian of the Compass",
            "Kazite Admiral",
            "Lightning Dancer",
            "Liquid-Cooled Golem",
            "Luke the Pearlescent",
            "Mad Captain's Bones",
            "Matriarch Myrmitaur",
            "Quartz Elemental",
            "Razorhorn Stekosaur",
            "Royal Manticore",
            "Rusted Enforcer",
            "Sandrose Horror",
            "She Who Speaks",
            "That Annoying Troglodyte",
            "The Crusher",
            "The First Cannibal",
            "The Last Acolyte",
            "Thunderbolt Golem",
            "Titanic Guardian Mk-7",
            "Troglodyte Archmage",
            "Tyrant of the Hive",
            "Vile Illuminator",
            "Virulent Hiveman",
            "Volcanic Gastrocin",
        };

        /// <summary>
        /// This initializer must stay below both arrays, because static initializers run in textual
        /// order. Moved above them, Build would loop over null arrays and the type would fail to
        /// initialize.
        /// </summary>
        private static readonly Dictionary<string, EnemyCategory> s_byName = Build();

        private static Dictionary<string, EnemyCategory> Build()
        {
            // An ordinal comparer is enough because Normalize has already lowercased and trimmed
            // every key. For example, "  Calixa " is stored and looked up as "calixa".
            Dictionary<string, EnemyCategory> dict = new Dictionary<string, EnemyCategory>(StringComparer.Ordinal);
            foreach (string name in s_uniques)
            {
                // Assigning through the indexer instead of calling Add means a repeated name
                // replaces the earlier entry rather than throwing.
                dict[Normalize(name)] = EnemyCategory.Unique;
            }
            foreach (string name in s_bosses)
            {
                dict[Normalize(name)] = EnemyCategory.Boss;
            }

            return dict;
        }

        public static EnemyCategory Lookup(string name)
        {
            // Null has to be caught here, since Normalize would throw on it. A whitespace-only
            // name passes this check, normalizes to "", matches no key and ends as Standard below.
            if (string.IsNullOrEmpty(name))
            {
                return EnemyCategory.Standard;
            }
            if (!s_byName.TryGetValue(Normalize(name), out EnemyCategory cat))
            {
                return EnemyCategory.Standard;
            }
            return cat;
        }

        private static string Normalize(string s)
        {
            // Trim whitespace AND fold curly apostrophes (’ and ‘) to ASCII ' before lowercasing.
            return s.Trim().Replace('’', '\'').Replace('‘', '\'').ToLowerInvariant();
        }
    }
}
