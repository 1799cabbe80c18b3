// The start: plays the host's part for DAYR.dll on the stand-ins and no more. It loads the plugin
// as BepInEx does, starts the game, makes a level with one player, types the spawn command, lets
// DAYR hit the player, then hurts DAYR until it dies.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var repolib = Path.Combine(Paths.ConfigPath, "REPOLib.cfg");
if (!File.Exists(repolib))
{
    Directory.CreateDirectory(Paths.ConfigPath);
    File.WriteAllText(repolib, "[General]\nDeveloperMode = true\n");
}

UnityEngine.Random.InitState(1);
Chainloader.Load(typeof(REPOLib.REPOLibPlugin).Assembly, Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DAYR.dll")));
Game.Start();
Game.MakeLevel(60f, new Vector3(12f, 0f, 0f), new Vector3(-12f, 0f, 0f), new Vector3(0f, 0f, 12f));
var player = Game.AddPlayer(Vector3.zero);
player.ChatMessageSend("/spawn enemy dayr", "");

var enemies = UnityEngine.Object.FindObjectsOfType<EnemyParent>();
if (enemies.Length == 0)
{
    Console.WriteLine("DAYR did not spawn (DeveloperMode in " + repolib + "?).");
    return;
}

var dayr = enemies[0];
var agent = dayr.GetComponentInChildren<EnemyNavMeshAgent>();
Console.WriteLine("DAYR spawned by the chat command at " + agent.transform.position + "; the chat got " + PlayerAvatar.chat.Count + " messages.");
for (int frame = 1; frame <= 60 * 30 && player.playerHealth.health == 100; frame++)
{
    Engine.Step();
    if (frame % 30 == 0) Console.WriteLine($"{Time.time:0.0}s: DAYR {Vector3.Distance(agent.transform.position, player.transform.position):0.0} m away, moving at {agent.AgentVelocity.magnitude:0.0} m/s");
}

Console.WriteLine("Player health: " + player.playerHealth.health);

var health = dayr.GetComponentInChildren<EnemyHealth>();
while (!health.dead)
{
    health.Hurt(50, Vector3.forward);
    Engine.Run(0.5f);
}

Engine.Run(1f);
Console.WriteLine("DAYR despawned: " + !dayr.EnableObject.activeSelf);
Console.WriteLine("Orb value: $" + ValuableObject.spawned[ValuableObject.spawned.Count - 1].dollarValueCurrent);
