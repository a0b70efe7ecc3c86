// One short test per job of the plug-in, then the rules the jobs rest on; the example's Host plays the host game's part.
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using KillInvincibleMobs.Example; using System; using System.IO; using System.Linq; using System.Reflection; using Unity.Collections; using Unity.Netcode; using UnityEngine; using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KillInvincibleMobs.Tests;

/// <summary>
/// Each test builds its own Host where it needs one and disposes it. The settings and the loaded
/// plug-in are static, so the assembly-wide switch that disables parallel tests keeps tests from
/// sharing that state at the same time.
/// </summary>
public sealed class Jobs
{
	/// <summary>
	/// Spawn point shared by every test. The Old Bird and Coil-Head tests derive their expected
	/// positions from it, such as the scream height of At plus 1.85 up.
	/// </summary>
	static readonly Vector3 At = new(4, 0, 2);
	/// <summary>
	/// One temporary folder serves the whole run. The static constructor fills log once, so J1
	/// checks the output of the single load.
	/// </summary>
	static readonly string folder = Directory.CreateTempSubdirectory("kim-").FullName, log;

	/// <summary>The mod loader's part, once per run: the settings folder, then the plug-in added to a GameObject.</summary>
	static Jobs()
	{
		// ConfigPath has to point at the temporary folder before LoadPlugin runs, so the plug-in's
		// own settings file lands there for J1 to read back.
		Paths.ConfigPath = folder; var console = Console.Out; var output = new StringWriter();
		// Console output is redirected only for the duration of the load and then restored, so log
		// holds just the lines printed while loading.
		Console.SetOut(output); Host.LoadPlugin(); Console.SetOut(console); log = output.ToString();
	}

	/// <summary>
	/// xUnit builds a new instance for every test, so each test starts from default health values,
	/// whatever an earlier test bound.
	/// </summary>
	public Jobs() => Settings();

	/// <summary>Binds the health settings afresh from a file holding the given lines.</summary>
	static void Settings(params string[] lines)
	{
		// Deleting the file first means an empty call binds every entry at its default rather than
		// at values left from an earlier test.
		string path = Path.Combine(folder, "test.cfg"); File.Delete(path);
		if (lines.Length > 0) File.WriteAllLines(path, lines);
		// The plug-in's own BepInPlugin metadata is passed in, the same owner the J1 header line
		// names.
		Balance.Bind(new ConfigFile(path, typeof(Plugin).GetCustomAttribute<BepInPlugin>()));
	}

	[Fact]
	public void J1_LoadWritesTheSettingsAppliesThePatchesAndLogs()
	{
		var file = File.ReadAllLines(Path.Combine(folder, Plugin.Id + ".cfg"));
		Assert.Equal("## Settings file was created by plugin Kill Invincible Mobs v1.0.2", file[0]);
		// The defaults appear in declaration order, one line per kind.
		Assert.Equal(new[] { "Ghost Girl = 3", "Jester = 10", "Hygrodere = 5", "Old Bird = 25", "Barber = 5", "Spore Lizard = 4", "Coil-Head = 15" }, file.Where(l => l.Contains(" = ")));
		// Counts every method Harmony has patched in the process, so any patch added elsewhere
		// would change this number.
		Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
		Assert.Contains("Kill Invincible Mobs loaded. Health is controlled by the host.", log);
	}

	[Fact]
	public void SettingsAreReadBackAndClampedToTheirRange()
	{
		Settings("[Health]", "Jester = 7", "Barber = 9", "Coil-Head = -2");
		// Jester 7 is kept, Barber 9 reads back as 5, Coil-Head -2 as 0, and Ghost Girl, absent
		// from the file, keeps its default of 3.
		Assert.Equal((7, 5, 0, 3), (Balance.Health(Kind.Jester), Balance.Health(Kind.Barber), Balance.Health(Kind.Spring), Balance.Health(Kind.Ghost)));
	}

	[Theory, InlineData("v1.0.0", 6, 5), InlineData("v1.0.1", 6, 5), InlineData("v1.0.1", 7, 7), InlineData("v1.0.2", 6, 6)]
	public void J2_OnlyAnUnchangedHygrodereOfAnOlderReleaseIsMigrated(string version, int stored, int expected)
	{
		// Only a stored Hygrodere of 6 from v1.0.0 or v1.0.1 becomes 5. A value of 7, or any value
		// written by v1.0.2, is left alone, and Jester in the same file is never touched.
		Settings("## Settings file was created by plugin Kill Invincible Mobs " + version, "[Health]", $"Hygrodere = {stored}", "Jester = 6");
		Assert.Equal((expected, 6), (Balance.Health(Kind.Slime), Balance.Health(Kind.Jester)));
	}

	[Fact]
	public void J3_ASpawnedKindGetsTheHostPool()
	{
		using var host = new Host();
		var enemy = host.Spawn("Jester", At);
		// The pool starts at the Jester setting of 10, and enemyHP is raised to match it.
		Assert.Equal((10, 10), (enemy.GetComponent<Vitality>().Remaining, enemy.enemyHP));
	}

	[Fact]
	public void APoolNeedsTheNameOnItsExactClassAndComesOnce()
	{
		using var host = new Host();
		// A type called Jester but built on BlobAI must get no pool, because the match needs both
		// the name and the exact class.
		host.Manager.SpawnEnemyGameObject(At, 0, -1, host.NewType("Jester", typeof(BlobAI))).TryGet(out NetworkObject wrong);
		// The Jester is hit for 4 and Start runs again. A single Vitality holding 6 shows the
		// second Start neither adds a pool nor refills one.
		var enemy = host.Spawn("Jester", At); enemy.HitEnemy(4, host.Players[0]); enemy.Start();
		Assert.Null(wrong.GetComponent<Vitality>());
		Assert.Equal(6, Assert.Single(enemy.GetComponentsInChildren<Vitality>()).Remaining);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void AZeroSettingOrAClientLeavesEnemyHPAlone(bool client)
	{
		if (!client) Settings("[Health]", "Jester = 0");
		using var host = new Host(client);
		var enemy = host.Spawn("Jester", At);
		// Without a pool, Remaining reads 0 and enemyHP keeps the game's 3.
		Assert.Equal((0, 3), (enemy.GetComponent<Vitality>().Remaining, enemy.enemyHP));
	}

	[Fact]
	public void J4_HitsDrainThePoolOncePerPlayerEachTenthOfASecond()
	{
		using var host = new Host();
		var enemy = host.Spawn("Jester", At); var vitality = enemy.GetComponent<Vitality>();
		// 10 − 4 = 6. The 1 from the same player inside a tenth of a second is dropped, and the 1
		// from the second player gives 5.
		enemy.HitEnemy(4, host.Players[0]); enemy.HitEnemy(1, host.Players[0]); enemy.HitEnemy(1, host.Players[1]);
		Assert.Equal((5, 5), (vitality.Remaining, enemy.enemyHP));
		// After 0.12 s the first player may hit again. A hit of 9 on a pool of 5 ends at 0, not
		// below.
		host.Run(0.12f); enemy.HitEnemy(9, host.Players[0]);
		Assert.Equal((0, 0), (vitality.Remaining, enemy.enemyHP));
	}

	[Theory, InlineData("force 0"), InlineData("no player"), InlineData("dead player"), InlineData("uncontrolled player"), InlineData("dead enemy"), InlineData("unspawned enemy"), InlineData("client")]
	public void IgnoredHitsChangeNothing(string hit)
	{
		using var host = new Host(hit == "client");
		var enemy = host.Spawn("Jester", At); var player = host.Players[0]; var vitality = enemy.GetComponent<Vitality>();
		player.isPlayerDead = hit == "dead player"; player.isPlayerControlled = hit != "uncontrolled player"; enemy.isEnemyDead = hit == "dead enemy";
		// Removing the NetworkObject leaves the enemy unspawned in network terms.
		if (hit == "unspawned enemy") UnityEngine.Object.Destroy(enemy.GetComponent<NetworkObject>());
		var before = (vitality.Remaining, enemy.enemyHP);
		enemy.HitEnemy(hit == "force 0" ? 0 : 4, hit == "no player" ? null : player);
		Assert.Equal(before, (vitality.Remaining, enemy.enemyHP));
	}

	[Fact]
	public void J5_AnEmptyPoolKillsThroughTheGameAndSwitchesOffOwnedParts()
	{
		using var host = new Host();
		var enemy = host.Spawn("Jester", At); var type = enemy.enemyType;
		enemy.creatureAnimator = enemy.gameObject.AddComponent<Animator>();
		var (collider, renderer, light, audio) = Host.Body(enemy.transform);
		var carried = Host.Body(host.Players[1].transform).Collider; host.Players[1].transform.SetParent(enemy.transform, true);
		// The hit empties the pool, but the kill only happens on the next frame.
		enemy.HitEnemy(10, host.Players[0]);
		Assert.False(enemy.isEnemyDead);
		host.Run(Host.Frame);
		Assert.True(enemy && enemy.isEnemyDead && !enemy.enabled && !enemy.creatureAnimator.enabled);
		// The kill goes through without the shared EnemyType being swapped out or its canDie being
		// changed.
		Assert.Same(type, enemy.enemyType); Assert.False(type.canDie);
		// The enemy's own collider, renderer, light and audio are switched off. A player parented
		// to it keeps an enabled collider, because it isn't owned by the enemy.
		Assert.True(!collider.enabled && renderer.forceRenderingOff && !light.enabled && !audio.isPlaying && carried.enabled);
	}

	[Fact]
	public void AHostKillThePlugInDidNotAskForPassesThrough()
	{
		using var host = new Host();
		var enemy = host.Spawn("Jester", At);
		// A host kill the plug-in did not request leaves the enemy alive and enabled.
		enemy.KillEnemyClientRpc(false);
		Assert.True(!enemy.isEnemyDead && enemy.enabled);
	}

	[Theory, InlineData(false), InlineData(true)]
	public void AnOldBirdDiesWithItsLRADStoppedAndItsPlatformReleased(bool client)
	{
		using var host = new Host(client);
		var bird = (RadMechAI)host.Spawn("RadMech", At);
		var region = host.Platform(bird); var rider = host.Players[1];
		// The item starts 3 units above At, parented to the platform's physics transform, so that
		// releasing the platform has something to move.
		var item = new GameObject("Item") { transform = { position = At + Vector3.up * 3 } }.AddComponent<GrabbableObject>(); item.transform.SetParent(region.physicsTransform, true);
		bird.inTorchPlayerAnimation = true;
		// The client case dies through the RPC and the host case through a hit of 25, the whole
		// Old Bird pool. Both must end in the same cleanup.
		if (client) bird.KillEnemyClientRpc(false); else bird.HitEnemy(25, host.Players[0]);
		host.Run(Host.Frame);
		Assert.True(bird.isEnemyDead && !bird.LocalLRADAudio.isPlaying && !bird.inTorchPlayerAnimation);
		Assert.True(region.disablePhysicsRegion && !region.enabled && !region.physicsCollider.enabled);
		Assert.Empty(host.Round.CurrentPlayerPhysicsRegions);
		// The rider goes back under playersContainer with no physicsParent.
		Assert.Equal((host.Round.playersContainer, null, new Vector3(3, 0, -2)), (rider.transform.parent, rider.physicsParent, rider.transform.position));
		Assert.Equal((host.Manager.mapPropsContainer.transform, At), (item.transform.parent, item.transform.position));
	}

	[Fact]
	public void J6_AWoundedCoilHeadScreamsTwiceAndTellsTheOtherClient()
	{
		using var host = new Host();
		// Damage of 15 empties the Coil-Head pool and so crosses both half and zero. Three seconds
		// covers both screams.
		host.Spawn("Spring", At).HitEnemy(15, host.Players[0]); host.Run(3);
		var at = At + Vector3.up * 1.85f; var clip = host.Screams.Keys.First().clip;
		Assert.Equal((1, 24000), (clip.channels, clip.frequency));
		Assert.All(host.Screams.Keys, scream => Assert.Equal(at, scream.transform.position));
		// The two screams are queued about 2.4 s apart.
		Assert.InRange(host.Screams.Values.Max() - host.Screams.Values.Min(), 2.35f, 2.45f);
		// Each scream also sends its position to the other client once.
		Assert.Equal(new[] { at, at }, host.Messages);
	}

	/// <summary>
	/// With a pool of 15, half is 7.5. Damage 7 leaves 8 and crosses nothing, while damage 8 leaves
	/// 7 and crosses half once.
	/// </summary>
	[Theory, InlineData(7, 0), InlineData(8, 1)]
	public void EachCrossingOfHalfOrZeroQueuesOneScream(int damage, int screams)
	{
		using var host = new Host();
		host.Spawn("Spring", At).HitEnemy(damage, host.Players[0]); host.Run(3);
		Assert.Equal(screams, host.Screams.Count);
	}

	[Theory, InlineData(12, true, 1), InlineData(24, true, 0), InlineData(12, false, 0)]
	public void AClientPlaysOnlyTheServersTwelveByteScream(int bytes, bool fromServer, int heard)
	{
		using var host = new Host(client: true);
		var other = new NetworkManager(); other.StartClient();
		using (var writer = new FastBufferWriter(bytes, Allocator.Temp))
		{
			// Each Vector3 adds 12 bytes, so the loop writes one value for 12 bytes and two for
			// 24.
			for (var at = At; writer.Length < bytes;) writer.WriteValueSafe(ref at);
			(fromServer ? host.Server : other).CustomMessagingManager.SendNamedMessage(Host.Channel, 1, writer);
		}
		host.Run(Host.Frame); UnityEngine.Object.Destroy(other);
		Assert.Equal(heard, host.Screams.Count);
	}

	[Fact]
	public void J7_BackupsSpawnHiddenFromThePlayersAndChaseTheAttacker()
	{
		using var host = new Host();
		var coil = host.Spawn("Spring", At); coil.HitEnemy(15, host.Players[0]); host.Run(12);
		var backups = host.Others(coil);
		// Two backups are spawned, and each adds to currentEnemyPower.
		Assert.Equal((2, 2f), (backups.Length, host.Manager.currentEnemyPower));
		foreach (var backup in backups)
		{
			float distance = Vector3.Distance(backup.transform.position, host.Players[0].transform.position);
			// Each backup must be placed past x = 8, between 9 and 24 units from the attacker, and
			// targeting that attacker.
			Assert.True(backup.transform.position.x > 8 && distance >= 9 && distance <= 24 && backup.targetPlayer == host.Players[0]);
		}
		Assert.True(Vector3.Distance(backups[0].transform.position, backups[1].transform.position) >= 4);
	}

	[Theory, InlineData("wall down"), InlineData("attacker dead"), InlineData("attacker outside")]
	public void NoBackupWithoutAHiddenSpotOrAnAttackerInside(string state)
	{
		using var host = new Host();
		var coil = host.Spawn("Spring", At); coil.HitEnemy(8, host.Players[0]);
		// Damage 8 crosses only half, so one scream is queued. Each state then removes a condition
		// that backups depend on.
		host.Wall.enabled = state != "wall down"; host.Players[0].isPlayerDead = state == "attacker dead"; host.Players[0].isInsideFactory = state != "attacker outside";
		host.Run(9);
		Assert.Single(host.Screams); Assert.Empty(host.Others(coil));
	}

	/// <summary>
	/// Derives from CrawlerAI only to show that a subclass is not accepted as a Crawler.
	/// </summary>
	class Subclass : CrawlerAI { }

	[Theory, InlineData("Crawler", 1), InlineData("Bunker Spider", 2), InlineData("Flowerman", 2), InlineData("Masked", 1)]
	public void TheBackupIsOfAnExactChaserClassAndChasesItsOwnWay(string chaser, int state)
	{
		using var host = new Host();
		int other = 0;
		foreach (var type in host.Level.Enemies.Select(e => e.enemyType).Where(t => t.enemyName != chaser))
			if (other++ % 2 == 0) type.spawningDisabled = true; else type.isOutsideEnemy = true;
		host.Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = host.NewType("Subclass", typeof(Subclass)) });
		var coil = host.Spawn("Spring", At); coil.HitEnemy(15, host.Players[0]); host.Run(12);
		var backups = host.Others(coil);
		Assert.NotEmpty(backups);
		// The chase state index is 1 for Crawler and Masked and 2 for the others. Flowerman and
		// Masked must also carry their own chase fields.
		Assert.All(backups, backup => Assert.Equal((chaser, host.Players[0], state, true),
			(backup.enemyType.enemyName, backup.targetPlayer, backup.currentBehaviourStateIndex, backup is FlowermanAI { angerMeter: 8 } or MaskedPlayerEnemy { running: true } or CrawlerAI or SandSpiderAI)));
	}

	[Theory, InlineData("not landed", true), InlineData("ship leaving", true), InlineData("in ship phase", true), InlineData("ship leaving", false), InlineData("in ship phase", false), InlineData("new map seed", false)]
	public void J8_NoAlarmOutsideALandedRoundAndNoneKeptAcrossAReset(string state, bool beforeHit)
	{
		using var host = new Host();
		var coil = host.Spawn("Spring", At);
		// Changing randomMapSeed from 1 to 2 stands for a new round.
		void Change() { host.Round.shipHasLanded = state != "not landed"; host.Round.shipIsLeaving = state == "ship leaving"; host.Round.inShipPhase = state == "in ship phase"; host.Round.randomMapSeed = state == "new map seed" ? 2 : 1; }
		if (beforeHit) Change();
		coil.HitEnemy(15, host.Players[0]); host.Run(1);
		if (!beforeHit) Change();
		host.Run(8);
		// If the change comes before the hit, nothing happens. If it comes after, the first scream
		// has already played within one second, but the second scream and the backups are dropped.
		Assert.Equal((beforeHit ? 0 : 1, 0), (host.Screams.Count, host.Others(coil).Length));
	}
}
