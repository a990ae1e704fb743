// The short host example: loads the plug-in the way BepInEx's chainloader does, before the game
// builds its world, then boots the stand-in game, steps frames through a few of its features, shuts
// it down and prints what it logged.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using StandIn;
using UnityEngine;

string config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
Directory.CreateDirectory(config);
PluginHost.ConfigPath = config;

Assembly assembly = Assembly.Load("Hearthkeeper");
BaseUnityPlugin plugin = null;
foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    plugin = PluginHost.Load(type);
World.Boot();

// Ground storage: a drop beside a chest that already holds the same item.
Container chest = World.SpawnChest(new Vector3(2f, 0f, 0f));
chest.GetInventory().AddItem(World.NewItem("Wood", 10));
World.SpawnDrop("Wood", 20, new Vector3(1f, 0f, 0f));
Engine.Step(300);
System.Console.WriteLine($"Chest holds {chest.GetInventory().CountItems("$item_wood")} Wood after ground storage.");

Gui.OpenInventory(chest);
Engine.Step(10);
Gui.CloseInventory();
Engine.Step(10);

UnityEngine.Object.Destroy(plugin.gameObject);
Engine.Step();
System.Console.WriteLine($"Config file: {Path.Combine(config, "ZaldeDor365.Hearthkeeper.cfg")}");
System.Console.WriteLine($"{PluginHost.Log.Count} log lines; errors: {PluginHost.Log.Count(l => l.StartsWith("[Error"))}");
return PluginHost.Log.Any(l => l.StartsWith("[Error")) ? 1 : 0;
