using BepInEx.Bootstrap;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneMoreDawn.Tests;

/// <summary>
/// Loads the plug-in on the host stand-in as the mod loader does, begins behind its assembly check and
/// unloads it again, so each test starts with no patches, no settings file and no add-on.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "calsatro.onemoredawn.cfg");
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    protected readonly GameObject Loader = new("BepInEx");
    internal Scene Scene;

    protected PluginTest()
    {
        Console.SetOut(log);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.Delete(ConfigPath);
        Chainloader.PluginInfos.Clear();
        Traverse.Create(typeof(Calendar)).Property("CanBrowse").SetValue(true);
        Traverse.Create(typeof(Calendar)).Property("RebindPage").SetValue(null);
    }

    protected string Log => log.ToString();

    /// <summary>
    /// Lays out the host's side of the day, with the settings file's text where one is given.
    /// </summary>
    internal void Start(int day, string settings = null, Races race = Races.Stonemarch, bool challenge = false)
    {
        if (settings != null) File.WriteAllText(ConfigPath, settings);
        Lay(day, race, challenge);
        Loader.AddComponent<Plugin>().Activate();
    }

    internal void Lay(int day, Races race = Races.Stonemarch, bool challenge = false) => Scene = Scene.Lay(day, race, challenge);

    internal static Boss Boss => BossSpawner.Instance.m_Boss;

    /// <summary>
    /// The game's side of a boss's death: the death, its reward path and the fight's end with its chest.
    /// </summary>
    internal static void Defeat(Boss boss)
    {
        CombatManager.Instance.BossDeath(boss);
        CombatManager.Instance.BossDeathAfter(boss);
        BossSpawner.Instance.End();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Loader);
        Console.SetOut(console);
    }
}
