/*
 * Checks how copies react to game events on their original: a save load, a faction change and a
 * familiar child. The last test checks how music playback priority depends on
 * Plugin.PrioritizeMusic. Each copy test loads a fresh Forest area with default settings through
 * LoadWolf.
 */
using System.Linq;
using IncreasedEnemyCount;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class PatchTests
{
    /// <summary>
    /// Returns the root characters with "_x" in their name. With the default settings these include
    /// Wolf_x1 and Bear_x1.
    /// </summary>
    static Character[] LoadWolf(out Character wolf)
    {
        Run.Start();
        Scene area = Host.NewArea("Forest", 5);
        wolf = Host.AddEnemy("Wolf", Character.Factions.Bandits, 10f, 20f, 101);
        Host.AddEnemy("Bear", Character.Factions.Bandits, 40f, 20f, 102);
        SceneManager.Loaded(area);
        return area.GetRootGameObjects().Select(g => g.GetComponent<Character>()).Where(c => c && c.name.Contains("_x")).ToArray();
    }

    [Fact]
    public void SaveLoadGivesDeadOriginalsSaveToItsCopiesOnly()
    {
        Character[] copies = LoadWolf(out Character wolf);
        // The saved wolf is dead and moved to (50,0,50). Its copy must die too and land one
        // spacing from the new spot, while the living bear's copy stays alive.
        CharacterManager.Instance.LoadAiCharactersFromSave(new[]
        {
            new CharacterSaveData { UID = "Wolf_101", Health = 0f, Position = new Vector3(50f, 0f, 50f) },
            new CharacterSaveData { UID = "Bear_102", Health = 80f, Position = new Vector3(40f, 0f, 20f) },
        });
        Character wolfCopy = copies.Single(c => c.name == "Wolf_x1");
        Character bearCopy = copies.Single(c => c.name == "Bear_x1");
        Assert.False(wolf.Alive);
        Assert.False(wolfCopy.Alive);
        Assert.InRange(Vector3.Distance(wolfCopy.transform.position, new Vector3(50f, 0f, 50f)), 1.5f, 2.5f);
        Assert.True(bearCopy.Alive);
    }

    [Fact]
    public void FactionChangeHidesCopiesWhilePeacefulAndBringsThemBack()
    {
        Character[] copies = LoadWolf(out Character wolf);
        Character copy = copies.Single(c => c.name == "Wolf_x1");
        // A peaceful faction hides the copy but leaves its faction unchanged. It stays hidden past
        // the half-second check, and a hostile faction later shows it again with that faction.
        wolf.SendChangeFaction(Character.Factions.Villagers);
        Assert.False(copy.gameObject.activeSelf);
        Assert.Equal(Character.Factions.Bandits, copy.Faction);
        EngineLoop.Run(0.5f);
        Assert.False(copy.gameObject.activeSelf);
        wolf.SendChangeFaction(Character.Factions.Monsters);
        Assert.True(copy.gameObject.activeSelf);
        Assert.Equal(Character.Factions.Monsters, copy.Faction);
    }

    [Fact]
    public void FamiliarOriginalsAreLeftAlone()
    {
        Character[] copies = LoadWolf(out Character wolf);
        // A familiar under the original means a faction change must not hide the copy.
        new GameObject("Familiar").AddComponent<AIFamiliarRoot>().transform.SetParent(wolf.transform, false);
        wolf.SendChangeFaction(Character.Factions.Animal);
        Assert.True(copies.Single(c => c.name == "Wolf_x1").gameObject.activeSelf);
    }

    [Fact]
    public void MusicGetsTopPriorityOnlyWhileTheSettingIsOn()
    {
        Run.Start();
        var music = Object.FindObjectsOfType<GlobalAudioManager>().Single();
        // With the setting on, new music gets priority 0; with it off, a priority set on the
        // returned source is left as it is.
        Assert.Equal(0, music.PlayMusic(new AudioClip()).priority);
        Plugin.PrioritizeMusic.Value = false;
        AudioSource source = music.PlayMusic(new AudioClip());
        source.priority = 128;
        Assert.Equal(128, music.PlayMusic(new AudioClip()).priority);
    }
}
