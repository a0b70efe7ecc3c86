/*
 * Plays a distress scream for a wounded coil monster and spawns one hidden backup monster to chase
 * its attacker. Vitality queues an alarm on the host. Update fires the alarm when it comes due,
 * broadcasts the scream to every client over a named message, then retries a hidden spawn spot
 * every 0.22 seconds for up to six seconds. A found spot spawns a random indoor backup type, and a
 * coroutine points it at the attacker. Alarms and recent spawn spots live on the round's single
 * Calls instance and are cleared when the ship phase starts or the map seed changes.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace KillInvincibleMobs;

/// <summary>Attaches the Spring distress call handler to the round.</summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
static class Connect
{
	/// <summary>
	/// Adds the handler at most once per round object, and its Awake then publishes it through
	/// Active.
	/// </summary>
	static void Postfix(StartOfRound __instance)
	{
		if (!__instance.TryGetComponent(out Calls _)) __instance.gameObject.AddComponent<Calls>();
	}
}

public sealed class Calls : MonoBehaviour
{
	const string Channel = "fennotec.killinvinciblemobs.scream1";
	/// <summary>
	/// Set in Awake and cleared in OnDestroy; Vitality queues alarms only while it is non-null.
	/// </summary>
	internal static Calls Active;
	readonly List<Alarm> alarms = new();
	readonly NavMeshPath path = new();
	/// <summary>
	/// Reused buffer for path corners; a path that fills all 64 slots is rejected because it may
	/// have been cut short.
	/// </summary>
	readonly Vector3[] corners = new Vector3[64];
	/// <summary>
	/// Holds the last two summon points, which Hidden keeps new spots away from.
	/// </summary>
	readonly Queue<Vector3> recent = new();
	readonly System.Random random = new();
	readonly List<EnemyType> candidates = new(4);
	CustomMessagingManager bus;
	NetworkManager net;
	StartOfRound round;
	AudioClip scream;
	/// <summary>
	/// The map seed the queued alarms belong to; a different seed drops them.
	/// </summary>
	int seed;

	void Awake()
	{
		Active = this; round = GetComponent<StartOfRound>();
		using var stream = typeof(Calls).Assembly.GetManifestResourceStream("KIM.Scream");
		using var reader = new BinaryReader(stream);
		// Skips the first 44 bytes and decodes the rest as 16-bit signed samples scaled into the
		// range -1 to 1, played as one mono channel at 24000 Hz.
		stream.Position = 44; var samples = new float[(stream.Length - 44) / 2];
		for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
		scream = AudioClip.Create("Coil distress call", samples.Length, 1, 24000, false);
		scream.SetData(samples, 0);
	}

	void OnDestroy()
	{
		if (Active == this) Active = null;
		bus?.UnregisterNamedMessageHandler(Channel);
		if (scream) Destroy(scream);
	}

	void Update()
	{
		// Registers the handler lazily, and again if the network manager is replaced, because it
		// may not be listening yet when the round starts.
		if (!net || net != NetworkManager.Singleton || bus == null)
		{
			net = NetworkManager.Singleton;
			if (!net || !net.IsListening || net.CustomMessagingManager == null) return;
			bus = net.CustomMessagingManager;
			bus.RegisterNamedMessageHandler(Channel, Receive);
		}
		if (!net.IsHost || !net.IsListening) return;

		if (round.inShipPhase || round.shipIsLeaving || seed != round.randomMapSeed)
		{
			alarms.Clear(); recent.Clear(); seed = round.randomMapSeed; return;
		}
		if (alarms.Count == 0 || !RoundManager.Instance) return;
		// An alarm waits for its due time and plays its scream, which does not end the loop. A
		// later pass runs one spot search and then breaks, so at most one search runs per frame.
		for (int i = 0; i < alarms.Count; i++)
		{
			Alarm alarm = alarms[i];
			if (alarm.Due > Time.time) continue;
			if (!alarm.Played)
			{
				alarm.Played = true; Broadcast(alarm.Origin);
				// Searching starts 1.25 seconds after the scream and stops 6 seconds after that.
				// For example, a scream played at t=10 leads to searches from 11.25 until 17.25.
				alarm.Due = Time.time + 1.25f; alarm.Until = alarm.Due + 6f;
			}
			else
			{
				// Drops the alarm when the attacker has died or left the building, or when the
				// search window has run out.
				if (!Alive(alarm.Target) || !alarm.Target.isInsideFactory || Time.time > alarm.Until)
				{
					alarms.RemoveAt(i); break;
				}
				alarm.Due = Time.time + 0.22f;
				if (FindSpot(alarm, out Vector3 point)) { alarms.RemoveAt(i); Summon(alarm, point); }
				break;
			}
		}
	}

	internal void Queue(EnemyAI coil, PlayerControllerB attacker, float when)
	{
		if (!round.shipHasLanded || round.shipIsLeaving || round.inShipPhase) return;
		// Checks the seed here too, because Update may not have run since a new map started.
		if (seed != round.randomMapSeed) { alarms.Clear(); recent.Clear(); seed = round.randomMapSeed; }
		// The attacker's position is captured at the time of the hit so that later path checks
		// start from there. Cursor starts at a random index below 997, so different alarms try
		// candidates in different orders.
		alarms.Add(new Alarm
		{
			Target = attacker, Origin = coil.transform.position + Vector3.up * 1.85f,
			AttackerAt = attacker.transform.position, Due = when,
			Nodes = coil.allAINodes, Cursor = random.Next(997)
		});
	}

	static bool Alive(PlayerControllerB player) =>
		player && player.isPlayerControlled && !player.isPlayerDead;

	void Broadcast(Vector3 point)
	{
		Play(point);
		// The 12 bytes hold the three floats of the position. The host plays the scream itself and
		// sends it to every other client.
		using var writer = new FastBufferWriter(12, Allocator.Temp);
		writer.WriteValueSafe(ref point);
		foreach (ulong id in net.ConnectedClientsIds)
			if (id != net.LocalClientId) bus.SendNamedMessage(Channel, id, writer);
	}

	void Receive(ulong sender, FastBufferReader reader)
	{
		// Accepts only the server's message, ignores it on the server, which already played it,
		// and requires exactly one position's worth of data.
		if (sender != NetworkManager.ServerClientId || net.IsServer || reader.Length - reader.Position != 12) return;
		reader.ReadValueSafe(out Vector3 point); Play(point);
	}

	void Play(Vector3 point)
	{
		var voice = new GameObject("Coil distress call") { transform = { position = point } };
		var audio = voice.AddComponent<AudioSource>();
		audio.playOnAwake = false; audio.spatialBlend = 1; audio.dopplerLevel = 0;
		audio.minDistance = 5; audio.maxDistance = 32; audio.rolloffMode = AudioRolloffMode.Linear;
		audio.volume = 0.78f; audio.clip = scream; audio.Play();
		Destroy(voice, 2.4f);
	}

	bool FindSpot(Alarm alarm, out Vector3 point)
	{
		point = default;
		Vector3 target = alarm.Target.transform.position;
		// The attacker's current position and their position at the hit must both snap to the
		// navmesh within 2.2 units and be joined by a complete path; otherwise the search waits
		// for the next try.
		if (!NavMesh.SamplePosition(target, out NavMeshHit mesh, 2.2f, NavMesh.AllAreas)) return false;
		if (!NavMesh.SamplePosition(alarm.AttackerAt, out NavMeshHit source, 2.2f, NavMesh.AllAreas)
			|| !NavMesh.CalculatePath(source.position, mesh.position, NavMesh.AllAreas, path)
			|| path.status != NavMeshPathStatus.PathComplete) return false;
		// Tries up to 24 candidates but fully checks at most four that pass the distance and
		// hiding tests. Even cursor values step through the AI nodes. Odd ones take a ring point
		// at a new angle with a radius of 10 plus n mod 13, so 10 to 22 units.
		for (int tested = 0, attempt = 0; attempt < 24 && tested < 4; attempt++)
		{
			int n = alarm.Cursor++;
			Vector3 raw;
			if ((n & 1) == 0 && alarm.Nodes != null && alarm.Nodes.Length != 0)
			{
				GameObject node = alarm.Nodes[n / 2 % alarm.Nodes.Length];
				if (!node) continue; raw = node.transform.position;
			}
			else
			{
				float angle = n * 2.399963f;
				raw = target + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (10 + n % 13);
			}
			// Raw points more than 28 units from the target (784 squared) are skipped, and the
			// snapped spot must lie 9 to 24 units away (81 and 576 squared).
			if ((raw - target).sqrMagnitude > 784) continue;
			if (!NavMesh.SamplePosition(raw, out NavMeshHit spot, 3.5f, NavMesh.AllAreas)) continue;
			float separation = (spot.position - target).sqrMagnitude;
			if (separation < 81 || separation > 576 || !Hidden(spot.position)) continue;
			tested++;
			if (!NavMesh.CalculatePath(spot.position, mesh.position, NavMesh.AllAreas, path)
				|| path.status != NavMeshPathStatus.PathComplete) continue;
			// The walked path from the spot to the target must have at least two corners, must not
			// fill the buffer, and must be no longer than 36 units.
			int count = path.GetCornersNonAlloc(corners); if (count < 2 || count == corners.Length) continue;
			float distance = 0; for (int i = 1; i < count; i++) distance += Vector3.Distance(corners[i - 1], corners[i]);
			if (distance > 36) continue;
			point = spot.position; return true;
		}
		return false;
	}

	bool Hidden(Vector3 pos)
	{
		// A spot within 4 units of either of the last two summons is refused.
		foreach (Vector3 used in recent) if ((pos - used).sqrMagnitude < 16) return false;
		foreach (PlayerControllerB player in round.allPlayerScripts)
		{
			if (!Alive(player)) continue;
			Vector3 eye = player.gameplayCamera ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.6f;
			bool Blocked(Vector3 offset) => Physics.Linecast(eye, pos + offset, round.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
			// Rejects the spot if any living player is within 7 units of it, or can see it along
			// any of four lines from the eye: low, high, and left and right at mid height.
			if ((player.transform.position - pos).sqrMagnitude < 49) return false;
			Vector3 side = Vector3.Cross(Vector3.up, eye - pos).normalized * 0.65f;
			if (!Blocked(Vector3.up * 0.3f) || !Blocked(Vector3.up * 1.55f)
				|| !Blocked(Vector3.up * 0.85f + side) || !Blocked(Vector3.up * 0.85f - side)) return false;
		}
		return true;
	}

	EnemyType ChooseBackup()
	{
		// Keeps one enemy type per AI class among the four chaser classes, taken from every
		// level's indoor spawn list. Only exact class matches count, so subclasses are left out.
		candidates.Clear(); var used = new HashSet<Type>();
		foreach (var level in round.levels)
		{
			if (!level || level.Enemies == null) continue;
			foreach (var option in level.Enemies)
			{
				var type = option?.enemyType;
				if (!type || !type.enemyPrefab || type.spawningDisabled || type.isOutsideEnemy) continue;
				var ai = type.enemyPrefab.GetComponent<EnemyAI>();
				if (!ai) continue; var aiClass = ai.GetType();
				if (aiClass != typeof(CrawlerAI) && aiClass != typeof(SandSpiderAI)
					&& aiClass != typeof(FlowermanAI) && aiClass != typeof(MaskedPlayerEnemy)) continue;
				if (used.Add(aiClass)) candidates.Add(type);
			}
			if (candidates.Count == 4) break;
		}
		return candidates.Count == 0 ? null : candidates[random.Next(candidates.Count)];
	}

	void Summon(Alarm alarm, Vector3 point)
	{
		EnemyType type = ChooseBackup();
		if (!type) return;
		RoundManager rounds = RoundManager.Instance;
		NetworkObjectReference reference = rounds.SpawnEnemyGameObject(point, 0, -1, type);
		if (!reference.TryGet(out NetworkObject obj, null) || !obj.TryGetComponent(out EnemyAI enemy)) return;
		// Adds the spawned type's power level to the round's current enemy power.
		rounds.currentEnemyPower += type.PowerLevel;
		recent.Enqueue(point); if (recent.Count > 2) recent.Dequeue();
		StartCoroutine(Engage(enemy, alarm.Target));
	}

	IEnumerator Engage(EnemyAI enemy, PlayerControllerB target)
	{
		// Waits one frame so the new enemy has run its start-up before its chase is set, then
		// quits if the enemy or the target is no longer valid.
		yield return null;
		if (!enemy || !enemy.IsSpawned || enemy.isEnemyDead || !Alive(target) || !target.isInsideFactory
			|| !enemy.PlayerIsTargetable(target, false, false, true)) yield break;
		switch (enemy)
		{
			case CrawlerAI crawler: crawler.BeginChasingPlayerServerRpc((int)target.playerClientId); break;
			case FlowermanAI bracken: bracken.EnterAngerModeServerRpc(8); break;
			case MaskedPlayerEnemy masked:
				masked.SetMovingTowardsTargetPlayer(target); masked.SwitchToBehaviourState(1); masked.SetRunningServerRpc(true);
				break;
			case SandSpiderAI spider:
				spider.TriggerChaseWithPlayer(target);
				// If the chase call did not take the target, the spider's target, private chase
				// timer and behaviour state are set directly.
				if (spider.targetPlayer != target)
				{
					spider.targetPlayer = target;
					AccessTools.Field(typeof(SandSpiderAI), "chaseTimer").SetValue(spider, 12.5f);
					spider.SwitchToBehaviourState(2);
				}
				break;
		}
		// Every backup is then pointed at the target's current position, and its agent is steered
		// only when it is active and on the navmesh.
		enemy.SetMovingTowardsTargetPlayer(target);
		enemy.destination = target.transform.position;
		if (enemy.agent && enemy.agent.isActiveAndEnabled && enemy.agent.isOnNavMesh) enemy.agent.SetDestination(enemy.destination);
	}

	/// <summary>
	/// Per-alarm state. Played separates the scream phase from the search phase, and Cursor
	/// persists so each retry tries new candidates.
	/// </summary>
	sealed class Alarm { public PlayerControllerB Target; public Vector3 Origin, AttackerAt; public GameObject[] Nodes; public int Cursor; public float Due, Until; public bool Played; }
}
