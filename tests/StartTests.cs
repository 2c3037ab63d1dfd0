/*
 * Checks the plugin's start-up and its settings file: with no activation the hooks stay off,
 * `Activate` turns them on, and destroying the loader removes them again. The settings test writes
 * an ini text, then checks that values reach the boss spawner and that out-of-range numbers are
 * clamped both in memory and in the saved file.
 */
using BepInEx.Configuration;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using System.IO;
using Xunit;

namespace OneMoreDawn.Tests;

public sealed class StartTests : PluginTest
{
    [Fact]
    public void AwakeOnTheStandInLeavesTheHooksOffUntilActivateAndOnDestroyUnpatches()
    {
        Lay(35);
        Plugin plugin = Loader.AddComponent<Plugin>();
        Assert.Contains("[Warning:One More Dawn] One More Dawn supports the verified 0.8.070 game assembly. Hooks are inactive for stand-in (", Log);
        // Day 35 is not reported as a boss day while the hooks are off.
        Assert.False(DaytimeManager.Instance.IsBossDay());

        plugin.Activate();
        Assert.Contains("[Info   :One More Dawn] One More Dawn active on 0.8.070.", Log);
        Assert.True(DaytimeManager.Instance.IsBossDay());

        // Destroying the loader destroys the plugin, whose teardown removes the hooks.
        UnityEngine.Object.Destroy(Loader);
        Assert.False(DaytimeManager.Instance.IsBossDay());
    }

    [Fact]
    public void TheSettingsFileReachesItsJobsAndOutOfRangeValuesAreClamped()
    {
        Start(84, "[Weekly bosses]\nMaximum bosses = 1\n\n[Endless combat]\nWave growth increase interval = 500\n");
        BossSpawner.Instance.OnDayStart(84);
        Assert.Contains("Day 84: boss 1/1 is ", Log);
        Assert.Equal(100, Settings.WaveGrowthIncreaseInterval.Value);
        // The clamped value is written back to the file, replacing 500.
        Assert.Contains("Wave growth increase interval = 100\n", File.ReadAllText(ConfigPath));
    }
}
