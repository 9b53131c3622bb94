/*
 * Raises Unity's limits on audible (real) and tracked (virtual) voices to a requested count
 * without lowering either. Apply reads the current configuration and works out clamped targets. It
 * returns early if neither limit would grow; otherwise it records which AudioSources are playing,
 * resets the audio system with the new values, and restarts those sources at their saved
 * positions. Exceptions are caught inside Apply rather than passed to the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IncreasedEnemyCount
{
    // Monster sounds come out of the same pool as the player's own sounds.
    // When the pool is full Unity silences some of them, so with more
    // enemies around the pool is grown here.
    internal static class AudioVoiceLimit
    {
        // Upper bounds for the requested audio limits.
        private const int MAX_REAL = 255;
        private const int MAX_VIRTUAL = 4095;

        /// <summary>
        /// Pass the desired number of audible voices; the virtual count is derived from it.
        /// </summary>
        public static void Apply(int wantedRealVoices)
        {
            try
            {
                AudioConfiguration config = AudioSettings.GetConfiguration();
                Plugin.Log.LogInfo(
                    string.Format("Game audio: {0} audible sounds at once, {1} tracked.",
                        config.numRealVoices, config.numVirtualVoices));

                // A request of 300 becomes 255 and 0 becomes 1. Virtual voices then get at least
                // eight per real voice, so 64 real gives max(current, 512), and never fewer than
                // the real count.
                int realVoices = Mathf.Clamp(wantedRealVoices, 1, MAX_REAL);
                int virtualVoices = Mathf.Clamp(Math.Max(config.numVirtualVoices, realVoices * 8), realVoices, MAX_VIRTUAL);

                // Never set this below what the game already asks for.
                if (realVoices <= config.numRealVoices && virtualVoices <= config.numVirtualVoices)
                {
                    Plugin.Log.LogInfo("Audio limits already at or above the requested values - leaving them alone.");
                    return;
                }
                // Only the virtual count may have grown, so the real count is lifted back to the
                // game's value when the request was lower.
                realVoices = Math.Max(realVoices, config.numRealVoices);

                config.numRealVoices = realVoices;
                config.numVirtualVoices = virtualVoices;

                // A sound that is mid-playback can be stopped by the change, so
                // remember what was playing and put it back afterwards.
                List<KeyValuePair<AudioSource, float>> playing = new List<KeyValuePair<AudioSource, float>>();
                // Positions are captured before Reset, the step that can interrupt playback.
                foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    if (source && source.isPlaying)
                    {
                        playing.Add(new KeyValuePair<AudioSource, float>(source, source.time));
                    }
                }

                // Reset applies the new configuration; on false the method leaves without
                // restarting the saved sources.
                if (!AudioSettings.Reset(config))
                {
                    Plugin.Log.LogWarning("Unity refused the new audio limits; keeping the game's defaults.");
                    return;
                }

                foreach (KeyValuePair<AudioSource, float> entry in playing)
                {
                    try
                    {
                        // Sources destroyed during the reset compare as false and are skipped.
                        if (!entry.Key) continue;
                        entry.Key.Play();
                        // The saved position is reapplied only while it lies before the clip's
                        // end. Otherwise the source keeps the position Play started it at.
                        if (entry.Key.clip && entry.Value < entry.Key.clip.length)
                        {
                            entry.Key.time = entry.Value;
                        }
                    }
                    catch { }
                }

                // Read back so the log shows the values Unity actually applied.
                config = AudioSettings.GetConfiguration();
                Plugin.Log.LogMessage(
                    string.Format("Raised audio limits: {0} audible sounds at once, {1} tracked.",
                        config.numRealVoices, config.numVirtualVoices));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not change audio limits: " + ex.Message);
            }
        }
    }
}
