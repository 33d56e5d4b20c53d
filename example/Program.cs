// The host's part, as the game and BepInEx play it: start Mod Core, load the plugin (Awake), run frames,
// start a world as server, raise WorldStopping, unload the plugin (OnDestroy).
// Usage: dotnet run --project example [config folder]
using System;
using System.IO;
using BepInEx;
using MELNOTO.BetterCombat;
using MELNOTO.ModCore.API;
using UnityEngine;

if (args.Length > 0) Paths.ConfigPath = Path.GetFullPath(args[0]);
var core = ModCoreApi.Start();
var host = new GameObject("BepInEx_Manager");
host.AddComponent<Plugin>();
System.Console.WriteLine("Mod Core module state: " + core.Modules.GetState(Plugin.ModuleId));

void Frames(int count)
{
    for (var frame = 0; frame < count; frame++)
    {
        Time.frameCount++;
        Time.time += Time.deltaTime;
        Time.unscaledTimeAsDouble += Time.unscaledDeltaTime;
        host.SendMessage("Update");
    }
}

Frames(3);
var world = new GameObject("ZNet").AddComponent<ZNet>();
world.m_isServer = true;
core.Network.LocalZNet = world;
Frames(3);
System.Console.WriteLine("Server policy revision applied: "
    + (core.Policies.TryGetSnapshot(Plugin.ModuleId, out var snapshot) ? snapshot.Revision.ToString() : "none"));
core.Lifecycle.Raise(LifecycleEventKind.WorldStopping);
UnityEngine.Object.Destroy(world.gameObject);
UnityEngine.Object.Destroy(host);
System.Console.WriteLine("Mod Core module state after unload: " + core.Modules.GetState(Plugin.ModuleId));
