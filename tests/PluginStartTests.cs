/*
 * Checks plug-in startup against a config file that already exists. MaxMultiplier 20 must cap the
 * multiplier ranges, so a stored 50 reads back as 20. Startup must also write the other sections,
 * raise the audio voices to 128 and log a summary. If the audio limits are already higher, they
 * stay as they are.
 */
using System.IO;
using IncreasedEnemyCount;
using UnityEngine;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void StartBindsKeepsStoredValuesRaisesAudioAndLogs()
    {
        Plugin plugin = Run.Start("[Advanced]\nMaxMultiplier = 20\n[Multipliers]\nStandardEnemies = 50\nBosses = 3\n");

        var range = (BepInEx.Configuration.AcceptableValueRange<int>)Plugin.StandardMultiplier.Description.AcceptableValues;
        Assert.Equal(20, range.MaxValue);
        Assert.Equal(20, Plugin.StandardMultiplier.Value);
        Assert.Equal(3, Plugin.BossMultiplier.Value);
        string cfg = File.ReadAllText(Path.Combine(Run.Root, "config", Plugin.GUID + ".cfg"));
        Assert.Contains("[Audio]", cfg);
        Assert.Contains("DesyncSnapshotKey = F8", cfg);
        // Number entries carry ConfigurationManagerAttributes as their first tag.
        Assert.IsType<ConfigurationManagerAttributes>(Plugin.SpawnSpacing.Description.Tags[0]);

        Assert.Equal(128, AudioSettings.GetConfiguration().numRealVoices);
        Assert.NotNull(plugin.GetComponent<EnemyDoubler>());
        Assert.NotNull(plugin.GetComponent<ReportGuide>());
        Assert.Contains("More Enemies 1.3.0 loaded. standard x20, unique x2, bosses x3.", Run.Log);
    }

    [Fact]
    public void AudioLimitsAlreadyHigherAreLeftAlone()
    {
        Run.Start();
        // 200 real voices is above the 128 the mod asks for, so Apply must only log and change
        // nothing.
        AudioSettings.Reset(new AudioConfiguration { numRealVoices = 200, numVirtualVoices = 2000 });
        AudioVoiceLimit.Apply(Plugin.MaxAudibleSounds.Value);
        Assert.Contains("Audio limits already at or above", Run.Log);
        Assert.Equal(200, AudioSettings.GetConfiguration().numRealVoices);
    }
}
