/*
 * The host's part, used by the example and the tests: the mod loader starts the plug-in, and the
 * host game opens a network session, starts a round whose one level lists an indoor type for each
 * of eleven AI classes, puts two living players inside, a walkable floor, a wall that hides the
 * floor beyond it, and AI nodes, spawns enemies and runs frames.
 */
using GameNetcodeStuff; using System; using System.Collections.Generic; using System.Linq; using Unity.Netcode; using UnityEngine; using UnityEngine.AI;

namespace KillInvincibleMobs.Example;

public sealed class Host : IDisposable
{
	public const string Channel = "fennotec.killinvinciblemobs.scream1";
	public const float Frame = 0.02f;
	public const int WallLayer = 8;
	static readonly (string Name, Type Class)[] kinds = { ("Girl", typeof(DressGirlAI)), ("Jester", typeof(JesterAI)), ("Blob", typeof(BlobAI)),
		("RadMech", typeof(RadMechAI)), ("Clay Surgeon", typeof(ClaySurgeonAI)), ("Puffer", typeof(PufferAI)), ("Spring", typeof(SpringManAI)),
		("Crawler", typeof(CrawlerAI)), ("Bunker Spider", typeof(SandSpiderAI)), ("Flowerman", typeof(FlowermanAI)), ("Masked", typeof(MaskedPlayerEnemy)) };
	public readonly NetworkManager Server, Client;
	public readonly StartOfRound Round;
	public readonly RoundManager Manager;
	public readonly SelectableLevel Level = new();
	public readonly PlayerControllerB[] Players;
	public readonly Collider Wall;
	/// <summary>Each scream heard here, with the time it was first heard.</summary>
	public readonly Dictionary<AudioSource, float> Screams = new();
	/// <summary>Positions that client 1 received on the scream channel while this process is the host.</summary>
	public readonly List<Vector3> Messages = new();
	readonly List<GameObject> made = new();

	/// <summary>The mod loader's part: one GameObject with the plug-in added.</summary>
	public static Plugin LoadPlugin() => new GameObject("BepInEx").AddComponent<Plugin>();

	public Host(bool client = false)
	{
		if (client) { Client = new NetworkManager(); Server = new NetworkManager(); Server.StartServer(); Client.StartClient(); }
		else
		{
			Server = new NetworkManager(); Server.StartHost(); Client = new NetworkManager(); Client.StartClient();
			Client.CustomMessagingManager.RegisterNamedMessageHandler(Channel, (sender, reader) => { reader.ReadValueSafe(out Vector3 at); Messages.Add(at); });
		}
		var world = Make("Round"); Round = world.AddComponent<StartOfRound>(); Manager = world.AddComponent<RoundManager>();
		Manager.mapPropsContainer = Make("Map props container");
		Round.elevatorTransform = Make("Elevator").transform; Round.playersContainer = Make("Players container").transform;
		Round.levels = new[] { Level }; Round.shipHasLanded = true; Round.randomMapSeed = 1; Round.collidersAndRoomMask = 1 << WallLayer;
		NavMesh.AddWalkableBox(new Vector3(-30, 0, -30), new Vector3(30, 0, 30));
		Wall = Make("Wall", new Vector3(8.5f, 2.5f, 0)).AddComponent<Collider>(); Wall.gameObject.layer = WallLayer; Wall.size = new Vector3(1, 5, 24);
		var nodes = new[] { new Vector3(14, 0, 5), new Vector3(15, 0, -5), new Vector3(-12, 0, 0) }.Select(p => Make("AI node", p)).ToArray();
		foreach (var (name, type) in kinds) Level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = NewType(name, type, nodes) });
		Round.allPlayerScripts = Players = new[] { Player(0, new Vector3(0, 0, 0)), Player(1, new Vector3(3, 0, -2)) };
		MonoBehaviour.Step(Frame);
	}

	GameObject Make(string name, Vector3 at = default) { var made = new GameObject(name) { transform = { position = at } }; this.made.Add(made); return made; }

	/// <summary>An enemy type whose prefab holds a disabled AI of the class, as a prefab does.</summary>
	public EnemyType NewType(string name, Type aiClass, GameObject[] nodes = null)
	{
		var ai = (EnemyAI)Make(name).AddComponent(aiClass); ai.enabled = false; ai.allAINodes = nodes;
		return new EnemyType { enemyName = name, enemyPrefab = ai.gameObject };
	}

	PlayerControllerB Player(ulong id, Vector3 at)
	{
		var player = Make("Player " + id, at).AddComponent<PlayerControllerB>();
		player.transform.SetParent(Round.playersContainer, true);
		player.actualClientId = player.playerClientId = id; player.isPlayerControlled = player.isInsideFactory = true;
		return player;
	}

	/// <summary>Spawns the level's type of that name (a plain EnemyAI of that name if the level has none) and runs its first frame.</summary>
	public EnemyAI Spawn(string name, Vector3 at)
	{
		var type = Level.Enemies.Select(e => e.enemyType).FirstOrDefault(t => t.enemyName == name) ?? NewType(name, typeof(EnemyAI));
		Manager.SpawnEnemyGameObject(at, 0, -1, type).TryGet(out NetworkObject spawned);
		Run(Frame);
		return spawned.GetComponent<EnemyAI>();
	}

	/// <summary>A body part under the owner: a collider, a renderer, a light and a playing audio source.</summary>
	public static (Collider Collider, Renderer Renderer, Light Light, AudioSource Audio) Body(Transform owner)
	{
		var part = new GameObject("Body"); part.transform.SetParent(owner, false);
		var collider = part.AddComponent<Collider>(); collider.size = new Vector3(1, 2, 1);
		var audio = part.AddComponent<AudioSource>(); audio.clip = AudioClip.Create("Steps", 24000, 1, 24000, false); audio.Play();
		return (collider, part.AddComponent<Renderer>(), part.AddComponent<Light>(), audio);
	}

	/// <summary>An Old Bird's platform region in the round, with player 1 standing on it and its LRAD playing.</summary>
	public PlayerPhysicsRegion Platform(RadMechAI bird)
	{
		var platform = new GameObject("Platform"); platform.transform.SetParent(bird.transform, false);
		var region = platform.AddComponent<PlayerPhysicsRegion>(); region.physicsTransform = platform.transform; region.physicsCollider = platform.AddComponent<Collider>();
		Round.CurrentPlayerPhysicsRegions.Add(region);
		Players[1].transform.SetParent(platform.transform, true); Players[1].physicsParent = platform.transform;
		bird.LocalLRADAudio = Body(platform.transform).Audio;
		return region;
	}

	/// <summary>Backups: spawned enemies other than the given one.</summary>
	public EnemyAI[] Others(EnemyAI enemy) => UnityEngine.Object.FindObjectsOfType<EnemyAI>().Where(e => e.IsSpawned && e != enemy).ToArray();

	public void Run(float seconds)
	{
		for (float run = 0; run < seconds - Frame / 2; run += Frame)
		{
			MonoBehaviour.Step(Frame);
			foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
				if (source.isPlaying && source.clip && source.clip.name == "Coil distress call") Screams.TryAdd(source, Time.time);
		}
	}

	public void Dispose()
	{
		foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>()) UnityEngine.Object.Destroy(enemy.gameObject);
		foreach (var item in made) UnityEngine.Object.Destroy(item);
		UnityEngine.Object.Destroy(Client); UnityEngine.Object.Destroy(Server); NavMesh.RemoveAllNavMeshData();
	}
}
