// The start: plays one round as the mod loader and the game would. It loads the plug-in, starts the game, types
// the given words at the terminal, lands, plays a short day with one player, lets the ship leave, goes back to the
// main menu and prints the log with a short summary.
//   dotnet run --project example -- [--config DIR] [--seed N] [--seconds S] [words...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

var configDir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
int seed = 1234; float seconds = 60f;
var words = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--config") configDir = args[++i];
    else if (args[i] == "--seed") seed = int.Parse(args[++i]);
    else if (args[i] == "--seconds") seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
    else words.Add(args[i]);
}
if (words.Count == 0) words.AddRange(new[] { "lake", "confirm" });

BepInEx.Logging.Logger.LineLogged += Console.WriteLine;
GameHost.LoadPlugin(typeof(LakeNoodle.Plugin), configDir);
var sor = GameHost.StartGame();
foreach (var w in words) { Console.WriteLine($"> {w}"); Console.WriteLine(GameHost.Type(w)); }
Console.WriteLine($"--- landing on {sor.currentLevel.PlanetName} (seed {seed})");
GameHost.Land(seed);
var player = sor.localPlayerController;
var moose = GameObject.Find("Moose"); float mooseYaw = moose ? moose.transform.eulerAngles.y : 0f;
GameHost.PlayDay(seconds, sor.elevatorTransform.position + new Vector3(18f, 0f, 18f));
var rm = RoundManager.Instance;
var enemies = rm.SpawnedEnemies.Where(e => e).GroupBy(e => e.enemyType.enemyName).Select(g => g.Count() + " " + g.Key).ToList();
var scrap = rm.spawnedScrap.Where(g => g).Select(g => g.itemProperties.itemName).ToList();
var fog = UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.Volume>().Where(v => v.sharedProfile).SelectMany(v => v.sharedProfile.components).OfType<UnityEngine.Rendering.HighDefinition.Fog>().FirstOrDefault();
var lakeSounds = AudioSource.Played.Where(p => p.source.transform.parent?.name == "LakeNoodleAtmosphere").Select(p => p.clip.name).ToList();
Console.WriteLine($"--- camp: moose statue {(moose ? $"[{string.Join(", ", moose.GetComponents<Component>().Select(c => c.GetType().Name))}] yaw {mooseYaw:F0} -> {moose.transform.eulerAngles.y:F0}" : "missing")}; "
    + $"fog mean free path {(fog != null ? fog.meanFreePath.value.ToString("F0") + " m" : "none")} at day {TimeOfDay.Instance.normalizedTimeOfDay:F2}; "
    + $"lake sounds: {(lakeSounds.Count == 0 ? "none" : string.Join(", ", lakeSounds.GroupBy(n => n).Select(g => g.Count() + " " + g.Key)))}.");
Console.WriteLine("--- the ship leaves");
GameHost.Leave();
GameHost.QuitToMenu();
Console.WriteLine($"--- summary: level {sor.currentLevel.PlanetName}; enemies spawned: {(enemies.Count == 0 ? "none" : string.Join(", ", enemies))}; "
    + $"scrap spawned: {scrap.Count} ({string.Join(", ", scrap.GroupBy(n => n).Select(g => g.Count() + " " + g.Key))}); player health {player.health}{(player.isPlayerDead ? " (dead)" : "")}.");
Console.WriteLine($"--- sounds played: {string.Join(", ", AudioSource.Played.GroupBy(s => s.clip.name).Select(g => g.Count() + " " + g.Key))}.");
