// Stand-in for the host game's enemies, round and items: plain classes with the fields and calls the plug-in uses, doing the small work named in their comments.
using GameNetcodeStuff; using System.Collections.Generic; using System.Runtime.CompilerServices; using Unity.Netcode; using UnityEngine; using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
	public EnemyType enemyType;
	public int enemyHP = 3, currentBehaviourStateIndex;
	public bool isEnemyDead;
	public Animator creatureAnimator;
	public AudioSource creatureVoice;
	public AudioClip dieSFX;
	public GameObject[] allAINodes;
	public NavMeshAgent agent;
	public Vector3 destination;
	public PlayerControllerB targetPlayer;
	[MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() => agent = GetComponent<NavMeshAgent>();
	/// <summary>The invincible kinds take no damage of their own.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)] public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
	/// <summary>Only a type that can die dies: it plays its death sound and is destroyed when asked or when its type says so.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)] public virtual void KillEnemy(bool destroy = false)
	{
		if (!enemyType.canDie) return;
		isEnemyDead = true;
		if (creatureVoice && dieSFX) creatureVoice.PlayOneShot(dieSFX);
		if (destroy || enemyType.destroyOnDeath) Destroy(gameObject);
	}
	public void KillEnemyServerRpc(bool destroy) => KillEnemyClientRpc(destroy);
	[MethodImpl(MethodImplOptions.NoInlining)] public virtual void KillEnemyClientRpc(bool destroy) { if (!isEnemyDead) KillEnemy(destroy); }
	/// <summary>
	/// The three flags are ignored here, so only control and death count; the game's version uses
	/// them to narrow the check further.
	/// </summary>
	public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkIfPlayerCanBeSeen = false) =>
		playerScript && playerScript.isPlayerControlled && !playerScript.isPlayerDead;
	public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript) => targetPlayer = playerScript;
	public void SwitchToBehaviourState(int stateIndex) => currentBehaviourStateIndex = stateIndex;
}

public class DressGirlAI : EnemyAI { }
public class JesterAI : EnemyAI { }
public class BlobAI : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class SpringManAI : EnemyAI { }

public class RadMechAI : EnemyAI
{
	public bool inTorchPlayerAnimation;
	public AudioSource LocalLRADAudio, LocalLRADAudio2;
	public void CancelTorchPlayerAnimation() => inTorchPlayerAnimation = false;
}

public class CrawlerAI : EnemyAI
{
	public void BeginChasingPlayerServerRpc(int playerObjectId) { SetMovingTowardsTargetPlayer(StartOfRound.Instance.allPlayerScripts[playerObjectId]); SwitchToBehaviourState(1); }
}

public class FlowermanAI : EnemyAI
{
	public float angerMeter;
	/// <summary>Gets angry at its current target for angerTime seconds.</summary>
	public void EnterAngerModeServerRpc(float angerTime) { angerMeter = angerTime; SwitchToBehaviourState(2); }
}

public class MaskedPlayerEnemy : EnemyAI
{
	public bool running;
	public void SetRunningServerRpc(bool running) => this.running = running;
}

public class SandSpiderAI : EnemyAI
{
	float chaseTimer;
	public void TriggerChaseWithPlayer(PlayerControllerB playerScript) { targetPlayer = playerScript; chaseTimer = 12.5f; SwitchToBehaviourState(2); }
}

public class EnemyType : ScriptableObject
{
	public string enemyName;
	public bool canDie, destroyOnDeath, spawningDisabled, isOutsideEnemy;
	public GameObject enemyPrefab;
	public float PowerLevel = 1;
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; }

public class SelectableLevel : ScriptableObject { public List<SpawnableEnemyWithRarity> Enemies = new(); }

public class StartOfRound : NetworkBehaviour
{
	public static StartOfRound Instance { get; private set; }
	public SelectableLevel[] levels;
	public PlayerControllerB[] allPlayerScripts;
	public bool inShipPhase, shipIsLeaving, shipHasLanded;
	public int randomMapSeed, collidersAndRoomMask;
	public List<PlayerPhysicsRegion> CurrentPlayerPhysicsRegions = new();
	public Transform elevatorTransform, playersContainer;
	void Awake() => Instance = this;
	[MethodImpl(MethodImplOptions.NoInlining)] public virtual void Start() { }
}

public class RoundManager : NetworkBehaviour
{
	public static RoundManager Instance { get; private set; }
	public float currentEnemyPower;
	public GameObject mapPropsContainer;
	void Awake() => Instance = this;
	/// <summary>Makes the enemy at the position with the AI class and AI nodes of its type's prefab, and spawns it.</summary>
	public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
	{
		// Only the prefab's AI class and AI nodes are copied onto a fresh object, and yRot and
		// enemyNumber are ignored; the game instead instantiates the whole prefab, rotated by
		// yRot.
		var body = new GameObject(enemyType.enemyName) { transform = { position = spawnPosition } };
		var network = body.AddComponent<NetworkObject>(); body.AddComponent<NavMeshAgent>();
		var prefab = enemyType.enemyPrefab.GetComponent<EnemyAI>();
		var ai = (EnemyAI)body.AddComponent(prefab.GetType());
		ai.enemyType = enemyType; ai.allAINodes = prefab.allAINodes;
		network.Spawn();
		return network;
	}
}

public class PlayerPhysicsRegion : MonoBehaviour
{
	public bool disablePhysicsRegion;
	public Collider physicsCollider, itemDropCollider;
	public Transform physicsTransform;
}

public class GrabbableObject : NetworkBehaviour
{
	public bool isHeld;
	/// <summary>Drops the item onto the nearest walkable floor.</summary>
	public void FallToGround() { if (NavMesh.SamplePosition(transform.position, out NavMeshHit floor, 100, NavMesh.AllAreas)) transform.position = floor.position; }
}
