// Starts the plug-in as the mod loader does and plays the host game's part: dotnet run --project example -- [--client] NAME [DAMAGE ...]
using KillInvincibleMobs; using KillInvincibleMobs.Example; using System; using System.Linq; using Unity.Collections; using Unity.Netcode; using UnityEngine;

// The --client flag counts only as the first argument; everything after it is the enemy name
// followed by damage values.
bool client = args.FirstOrDefault() == "--client";
string[] rest = args.Skip(client ? 1 : 0).ToArray();
// Usage is printed when no name follows or any later argument is not a whole number: "Jester 2 x"
// fails on x and exits with code 1.
if (rest.Length == 0 || rest.Skip(1).Any(a => !int.TryParse(a, out _)))
{
	Console.WriteLine("usage: dotnet run --project example -- [--client] NAME [DAMAGE ...]   (DAMAGE: whole numbers)"); return 1;
}
// The plug-in is made before the host, so it already exists when the Host constructor runs the
// round's first frame.
Host.LoadPlugin();
using var host = new Host(client);
var enemy = host.Spawn(rest[0], new Vector3(4, 0, 2));
if (enemy.GetType() == typeof(EnemyAI)) Console.WriteLine($"{rest[0]} is not an enemy of the level: spawned as a plain EnemyAI.");
// The body parts go on after the spawn frame, so the final report shows what the later frames did
// to them.
var (collider, renderer, light, audio) = Host.Body(enemy.transform);
var rider = host.Players[1];
if (enemy is RadMechAI bird)
{
	host.Platform(bird);
	Console.WriteLine($"Player 1 stands on the Old Bird's platform, under {rider.transform.parent.gameObject.name}.");
}
var vitality = enemy.GetComponent<Vitality>();
string Pool() => $"pool {(vitality ? vitality.Remaining.ToString() : "none")}, enemyHP {enemy.enemyHP}";
Console.WriteLine($"Spawned {rest[0]} ({enemy.GetType().Name}) as the {(client ? "client" : "host")}: {Pool()}");
// Each hit is followed by half a second of frames, which is 25 steps of 0.02 seconds.
foreach (int damage in rest.Skip(1).Select(int.Parse))
{
	enemy.HitEnemy(damage, host.Players[0]);
	Console.WriteLine($"Hit {damage} by player 0: {Pool()}");
	host.Run(0.5f);
}
// As a client, the Server was started before the Client, so the Client holds id 1 and receives
// these messages, with sender id 0.
if (client)
{
	Vector3 at = enemy.transform.position + Vector3.up * 1.85f;
	// Three floats of four bytes each make the 12-byte scream; the malformed one writes the same
	// vector twice, so it is twice as long as one read takes.
	using (var scream = new FastBufferWriter(12, Allocator.Temp)) { scream.WriteValueSafe(ref at); host.Server.CustomMessagingManager.SendNamedMessage(Host.Channel, 1, scream); }
	using (var malformed = new FastBufferWriter(24, Allocator.Temp)) { malformed.WriteValueSafe(ref at); malformed.WriteValueSafe(ref at); host.Server.CustomMessagingManager.SendNamedMessage(Host.Channel, 1, malformed); }
	Console.WriteLine("The server sent the scream (12 bytes), a malformed message (24 bytes) and the kill broadcast.");
	enemy.KillEnemyClientRpc(false);
}
// Twelve seconds is 600 frames, and each frame also records any newly playing distress-call source
// in host.Screams.
host.Run(12);
Console.WriteLine($"Dead: {enemy.isEnemyDead}, destroyed: {!enemy}, AI enabled: {enemy.enabled}, type can die: {enemy.enemyType.canDie}");
Console.WriteLine($"Body parts: collider enabled {collider.enabled}, renderer hidden {renderer.forceRenderingOff}, light enabled {light.enabled}, audio playing {audio.isPlaying}");
Console.WriteLine($"Screams played: {host.Screams.Count}{string.Concat(host.Screams.Select(s => $" [t={s.Value:F2} at {s.Key.transform.position}]"))}");
// Only the host registered the channel handler on client 1, so only then can this list fill.
if (!client) Console.WriteLine($"Messages sent to client 1: {host.Messages.Count}{string.Concat(host.Messages.Select(m => $" [{m}]"))}");
foreach (var backup in host.Others(enemy))
	Console.WriteLine($"Backup {backup.enemyType.enemyName} at {backup.transform.position}, {Vector3.Distance(backup.transform.position, host.Players[0].transform.position):F1} from player 0, chasing player {backup.targetPlayer?.playerClientId}");
if (!client) Console.WriteLine($"Round enemy power: {host.Manager.currentEnemyPower}");
if (enemy is RadMechAI old)
	Console.WriteLine($"Old Bird: LRAD playing {old.LocalLRADAudio.isPlaying}, platforms in the round {host.Round.CurrentPlayerPhysicsRegions.Count}; player 1 stands under {rider.transform.parent.gameObject.name} at {rider.transform.position}");
return 0;
