/*
 * Checks what an area load does to its enemies under the config text each test hands to Run.Start.
 * Each scene test builds an area with Host helpers and fires SceneManager.Loaded to set the mod
 * working. It then checks the copies found in the scene and the summary lines in Run.Log. The last
 * two tests call EnemySettings and EnemyCategories directly, with no scene.
 */
using System.Linq;
using IncreasedEnemyCount;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AreaTests
{
    /// <summary>
    /// Searches every root object, inactive children included, and keeps characters whose object
    /// name starts with name + "_x". So "Wolf" matches Wolf_x1 and Wolf_x2 but not the original
    /// Wolf.
    /// </summary>
    static Character[] Copies(Scene s, string name)
    {
        return s.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<Character>(true))
            .Where(c => c.gameObject.name.StartsWith(name + "_x")).ToArray();
    }

    [Fact]
    public void AreaLoadMultipliesEnemiesAndCopiesFollowTheirOriginal()
    {
        // StandardEnemies = 3 counts the original, so each standard enemy should get two copies;
        // Ghoul is kept out by name.
        Run.Start("[Multipliers]\nStandardEnemies = 3\n[General]\nExcludedNames = Ghoul\n");
        Scene area = Host.NewArea("Forest", 5);
        Character wolf = Host.AddEnemy("Wolf", Character.Factions.Bandits, 10f, 20f, 101);
        wolf.gameObject.AddComponent<QuestEventOnDeath>();
        Host.AddEnemy("Deer", Character.Factions.Animal, 0f, 0f, 102);
        Host.AddEnemy("Trader", Character.Factions.Bandits, 0f, 5f, 103).gameObject.AddComponent<Merchant>();
        Host.AddEnemy("Ghoul", Character.Factions.Bandits, 5f, 5f, 104);
        Character calixa = Host.AddEnemy("Calixa", Character.Factions.Bandits, 30f, 5f, 105);
        SceneManager.Loaded(area);

        Character[] copies = Copies(area, "Wolf");
        Assert.Equal(2, copies.Length);
        Character c1 = copies.Single(c => c.gameObject.name == "Wolf_x1");
        Assert.Equal("Wolf_101_x1", c1.UID.Value);
        // The first copy's view ID is pinned to this expression on MAX_VIEW_IDS plus its copy
        // number 1.
        Assert.Equal(2005000 * PhotonNetwork.MAX_VIEW_IDS + 1, c1.photonView.viewID);
        Assert.Null(c1.GetComponent<QuestEventOnDeath>());
        Assert.True(c1.gameObject.activeInHierarchy);
        Assert.Same(c1, CharacterManager.Instance.GetCharacter("Wolf_101_x1"));
        // Copies are expected one spawn spacing from the original, give or take half a metre.
        Assert.InRange(Vector3.Distance(c1.transform.position, wolf.transform.position), 1.5f, 2.5f);
        Assert.Single(Copies(area, "Calixa"));
        Assert.Empty(Copies(area, "Deer").Concat(Copies(area, "Trader")).Concat(Copies(area, "Ghoul")));
        Assert.Contains("Calixa | HP 100 | faction Bandits | Boss (wiki list) | 1 copy", Run.Log);
        // The three copies are the wolf's two standard copies plus Calixa's one boss copy; Ghoul
        // is the one name exclusion.
        Assert.Contains("[Forest] Enemies found: 3, copies created: 3 (standard 2, unique 0, bosses 1), excluded by name: 1.", Run.Log);

        // Switching the original off must switch its copy off within half a second, and switching
        // it back on must bring the copy back.
        wolf.gameObject.SetActive(false);
        EngineLoop.Run(0.5f);
        Assert.False(c1.gameObject.activeSelf);
        wolf.gameObject.SetActive(true);
        EngineLoop.Run(0.5f);
        Assert.True(c1.gameObject.activeSelf);

        int seed = EnemySettings.FromConfig().RollSeed;
        // Unloading the area must give a new roll seed and an empty copy list, and must destroy
        // the original, which Unity's bool conversion then reports as false.
        SceneManager.UnloadSceneAsync(area);
        Assert.NotEqual(seed, EnemySettings.FromConfig().RollSeed);
        var copiesLeft = new System.Collections.Generic.List<EnemyDoubler.CopyInfo>();
        EnemyDoubler.Instance.GetCopies(copiesLeft);
        Assert.Empty(copiesLeft);
        Assert.False(calixa);
    }

    [Fact]
    public void IncludedNamesForceStandardAndExcludedWins()
    {
        // "calixa" matches Calixa regardless of case and forces her to standard, so Bosses = 1
        // does not stop her copy. Wolf is both included and excluded, and the exclusion wins.
        Run.Start("[Multipliers]\nBosses = 1\n[General]\nIncludedNames = calixa, wolf\nExcludedNames = wolf\n");
        Scene area = Host.NewArea("Arena", 9);
        Host.AddEnemy("Calixa", Character.Factions.Bandits, 0f, 0f, 101);
        Host.AddEnemy("Wolf", Character.Factions.Bandits, 9f, 0f, 102);
        SceneManager.Loaded(area);
        Assert.Single(Copies(area, "Calixa"));
        Assert.Empty(Copies(area, "Wolf"));
        Assert.Contains("Standard (always standard, wiki says Boss) | 1 copy", Run.Log);
    }

    [Fact]
    public void ChanceRollsAreStableAndBounded()
    {
        // StandardMultiplier 5 is capped by MaxMultiplier 3, and 3 minus the original leaves
        // CopiesFor = 2.
        var s = new EnemySettings { Enabled = true, StandardMultiplier = 5, MaxMultiplier = 3, StandardChance = 50, RollSeed = 42 };
        Assert.Equal(2, s.CopiesFor(EnemyCategory.Standard));
        // With a 50% chance, 200 rolls must stay between 0 and 2 and hit both ends. Repeating them
        // with the same seed and indices must give the same list.
        int[] rolls = Enumerable.Range(0, 200).Select(i => s.RollCopies(EnemyCategory.Standard, i)).ToArray();
        Assert.All(rolls, r => Assert.InRange(r, 0, 2));
        Assert.Contains(0, rolls);
        Assert.Contains(2, rolls);
        Assert.Equal(rolls, Enumerable.Range(0, 200).Select(i => s.RollCopies(EnemyCategory.Standard, i)));
        // A chance of 0 gives no copies, and AnyCopies becomes false.
        s.StandardChance = 0;
        Assert.Equal(0, s.RollCopies(EnemyCategory.Standard, 1));
        Assert.False(s.AnyCopies);
    }

    [Fact]
    public void CategoryListsMatchLooselyAndDefaultToStandard()
    {
        // Lookup trims the name and ignores case; null and unknown names fall back to Standard.
        Assert.Equal(EnemyCategory.Boss, EnemyCategories.Lookup("  calixa "));
        Assert.Equal(EnemyCategory.Unique, EnemyCategories.Lookup("Accursed Wendigo"));
        Assert.Equal(EnemyCategory.Standard, EnemyCategories.Lookup(null));
        Assert.Equal(EnemyCategory.Standard, EnemyCategories.Lookup("Wolf"));
    }
}
