// Plays the host game's side of a weekly boss day, day 35 of a campaign, on the host stand-in, with the
// plug-in loaded as the mod loader loads it. The plug-in's log lines show what it does.
using OneMoreDawn;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Spawner;
using System;
using UnityEngine;

Scene.Lay(35);
GameObject loader = new("BepInEx");
Plugin plugin = loader.AddComponent<Plugin>();
// The stand-in is never the verified game assembly, so Awake leaves the hooks off; begin behind its check.
plugin.Activate();

BossSpawner spawner = BossSpawner.Instance;
CombatManager combat = CombatManager.Instance;
Boss fought = null;
spawner.OnDayStart(DaytimeManager.Instance.CurrentDay());
while (spawner.m_Boss != fought)
{
    fought = spawner.m_Boss;
    spawner.End();
    Console.WriteLine($"Host: {fought.name} (level {fought.level}) ends its intro; {MonsterSpawner.Instance.GetMonstersToSpawn()} monsters come with it.");
    MonsterSpawner.Instance.Update();
    combat.monsters = 1;
    combat.BossDeath(fought);
    combat.BossDeathAfter(fought);
    spawner.End();
    spawner.dropped.AfterDialogue(true);
    Console.WriteLine($"Host: {fought.name} is defeated and its chest opened; relics: {string.Join(", ", WorldManager.Instance.relics)}.");
    DaytimeManager.Instance.Update();
}
Console.WriteLine($"Host: the day's bosses are done; boss rewards given: {combat.bossRewards}.");
UnityEngine.Object.Destroy(loader);
