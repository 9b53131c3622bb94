/*
 * Harmony postfixes on three game methods: after AI characters are restored from a save and after
 * a faction change, the enemy doubler is told about it; after a music track starts, its audio
 * source's priority is raised.
 */
using HarmonyLib;
using UnityEngine;

namespace IncreasedEnemyCount
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(CharacterManager), "LoadAiCharactersFromSave")]
        [HarmonyPostfix]
        static void LoadAiCharactersFromSave_Postfix(CharacterSaveData[] _saves)
        {
            // Runs after the game has restored its AI characters, so the saves can be applied to
            // the copies; does nothing while no doubler exists.
            EnemyDoubler.Instance?.ApplySavesToClones(_saves);
        }

        // Passes every faction change on to the doubler, so the copies of that enemy can follow it.
        [HarmonyPatch(typeof(Character), "SendChangeFaction")]
        [HarmonyPostfix]
        static void SendChangeFaction_Postfix(Character __instance)
        {
            EnemyDoubler.Instance?.OnFactionChanged(__instance);
        }

        // Gives each new music track the highest priority (0), so music isn't cut out
        // when many enemies are making noise.
        [HarmonyPatch(typeof(GlobalAudioManager), "PlayMusic")]
        [HarmonyPostfix]
        static void PlayMusic_Postfix(AudioSource __result)
        {
            // Unity's null check skips a missing or destroyed source, and the setting is read at
            // each track start.
            if (__result && Plugin.PrioritizeMusic.Value) __result.priority = 0;
        }
    }
}
