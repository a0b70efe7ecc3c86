/*
 * Gives supported monsters a host-side health pool and runs the game's own kill when it empties.
 * Hooks attach a Vitality on spawn and pass positive server-side hits to it. At zero health it
 * marks the kill pending and requests a server kill in its next LateUpdate. Inside the resulting
 * kill broadcast, each machine swaps the enemy type for a temporary clone that can die and is not
 * destroyed, lets the normal kill run, restores the original type, and disables the body's AI,
 * colliders, renderers, lights and sounds. A coil monster's health crossings also queue distress
 * calls.
 */
using BepInEx; using GameNetcodeStuff; using HarmonyLib; using System.Collections.Generic; using Unity.Netcode; using UnityEngine;

namespace KillInvincibleMobs;

[BepInPlugin(Id, "Kill Invincible Mobs", "1.0.2")]
public sealed class Plugin : BaseUnityPlugin
{
	public const string Id = "fennotec.killinvinciblemobs";
	/// <summary>
	/// Binds the settings before patching, so Health has entries when the first enemy starts.
	/// </summary>
	void Awake() { Balance.Bind(Config); new Harmony(Id).PatchAll(typeof(Plugin).Assembly); Logger.LogInfo("Kill Invincible Mobs loaded. Health is controlled by the host."); }
}

[HarmonyPatch]
static class Hooks
{
	[HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), "Start")]
	static void Spawn(EnemyAI __instance)
	{
		var kind = Balance.Identify(__instance);
		// Unknown kinds and enemies that already have a Vitality are skipped, so a second Start
		// adds nothing.
		if (kind == Kind.None || __instance.TryGetComponent<Vitality>(out _)) return;
		__instance.gameObject.AddComponent<Vitality>().Setup(__instance, kind);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
	static void Hit(EnemyAI __instance, int __0, PlayerControllerB __1)
	{
		// Only positive damage on the server, against a living and spawned enemy, reaches Damage;
		// clients keep a zero pool.
		if (__0 <= 0 || !__instance.IsServer || __instance.isEnemyDead || !__instance.IsSpawned) return;
		if (__instance.TryGetComponent(out Vitality vitality)) vitality.Damage(__0, __1);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(EnemyAI), "KillEnemyClientRpc")]
	static void BeginDeath(EnemyAI __instance, bool __0, out Vitality __state)
	{
		__state = null;
		// A call whose first argument is true, an enemy that is already dead, or one without a
		// Vitality passes through untouched.
		if (__0 || __instance.isEnemyDead || !__instance.TryGetComponent(out Vitality vitality)) return;
		if (__instance.IsServer && !vitality.Pending) return; // Vanilla host kill is outside this mod's scope.
		// InDeathRpc marks that any KillEnemy call now runs inside this broadcast, and the
		// finalizer clears it even if the call throws.
		__state = vitality; vitality.InDeathRpc = true;
	}
	[HarmonyFinalizer, HarmonyPatch(typeof(EnemyAI), "KillEnemyClientRpc")]
	static void EndDeath(Vitality __state) { if (__state) __state.InDeathRpc = false; }

	[HarmonyPrefix, HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
	static void Dying(EnemyAI __instance, bool __0, out Vitality __state)
	{
		__state = null;
		// Only a kill inside the broadcast takes the swapped-type path, and the finalizer restores
		// the type even if the kill throws.
		if (__0 || __instance.isEnemyDead || !__instance.TryGetComponent(out Vitality vitality) || !vitality.InDeathRpc) return;
		__state = vitality; vitality.BeforeDeath();
	}
	[HarmonyFinalizer, HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
	static void Dead(Vitality __state) { if (__state) __state.AfterDeath(); }
}

public sealed class Vitality : MonoBehaviour
{
	EnemyAI enemy; Kind kind; int hp, maximum; float nextScream;
	internal bool Pending, InDeathRpc;
	readonly Dictionary<ulong, float> lastHit = new(); // Ignores repeated hits from one player within 0.1 seconds.
	EnemyType original, temporary; Animator animator; AudioSource voice;
	public int Remaining => hp;

	internal void Setup(EnemyAI ai, Kind which)
	{
		// Clients get zero, so only the host holds a pool, and a setting of zero leaves vanilla
		// health untouched. The component starts disabled, so LateUpdate runs only once a kill is
		// pending.
		enemy = ai; kind = which; maximum = hp = ai.IsServer ? Balance.Health(kind) : 0;
		if (hp > 0) enemy.enemyHP = hp;
		enabled = false;
	}

	// Only the host tracks health; each player's hits are rate limited.
	internal void Damage(int points, PlayerControllerB player)
	{
		// A Spring calls for help when its health drops to half and again when it reaches zero.
		int Past(int remaining) => remaining == 0 ? 2 : remaining <= maximum / 2 ? 1 : 0;
		// Ignores hits after the pool has emptied and hits with no player or from a dead or
		// uncontrolled player.
		if (hp <= 0 || Pending || !player || !player.isPlayerControlled || player.isPlayerDead) return;
		if (lastHit.TryGetValue(player.actualClientId, out float at) && Time.time - at < 0.1f) return;
		lastHit[player.actualClientId] = Time.time;
		// Health is clamped at zero and copied into the enemy's own health field.
		int before = hp; hp = Mathf.Max(0, hp - points); enemy.enemyHP = hp;
		// Each threshold crossed queues one call, spaced 2.4 seconds apart. For example, with a
		// maximum of 15 the half mark is 7: a hit from 15 to 0 crosses both thresholds and queues
		// calls now and 2.4 seconds later, while a hit from 15 to 5 queues one.
		if (kind == Kind.Spring && Calls.Active)
			for (int crossing = Past(before); crossing < Past(hp); crossing++)
			{
				nextScream = Mathf.Max(nextScream, Time.time);
				Calls.Active.Queue(enemy, player, nextScream); nextScream += 2.4f;
			}
		// Enabling the component defers the kill to LateUpdate, after the current hit has
		// finished.
		if (hp == 0) { Pending = true; enabled = true; }
	}

	void LateUpdate()
	{
		// Disables itself first, so each enable requests the kill at most once.
		enabled = false;
		if (!Pending || !enemy || !enemy.IsSpawned || !enemy.IsServer || enemy.isEnemyDead) return;
		// The host stops coroutines and releases the Old Bird's platforms, then requests a kill
		// with false as its argument.
		enemy.StopAllCoroutines();
		if (enemy is RadMechAI) ReleasePlatforms();
		enemy.KillEnemyServerRpc(false);
	}

	internal void BeforeDeath()
	{
		// Clients stop the enemy's coroutines so none can interrupt the death sequence.
		if (!enemy.IsServer) enemy.StopAllCoroutines();
		// Bird's catching animation restores the mixer and enables its player collider
		// when its normal long coroutine ends. Restore its transient state at death.
		if (enemy is RadMechAI bird && bird.inTorchPlayerAnimation) bird.CancelTorchPlayerAnimation();

		original = enemy.enemyType; animator = enemy.creatureAnimator; voice = enemy.creatureVoice;
		// Run the vanilla death on a clone of the enemy type that can die
		// but is not destroyed on death.
		temporary = Instantiate(original);
		temporary.canDie = true; temporary.destroyOnDeath = false;
		enemy.enemyType = temporary;
		// The animator is withheld during the kill and put back afterwards, when AfterDeath
		// switches it off.
		enemy.creatureAnimator = null;
		// Without a death sound, the creature voice is left out of the death sequence.
		if (!enemy.dieSFX) enemy.creatureVoice = null;
	}

	internal void AfterDeath()
	{
		// Restores the swapped fields even when the kill did not mark the enemy dead; the body is
		// disabled only if it did.
		if (original) enemy.enemyType = original;
		enemy.creatureAnimator = animator; enemy.creatureVoice = voice;
		if (temporary) Destroy(temporary);
		if (!enemy.isEnemyDead) return;
		enemy.enemyHP = hp = 0; enabled = false;
		enemy.enabled = false;
		if (animator) animator.enabled = false;
		// The Old Bird's LRAD sources can keep playing after death.
		if (enemy is RadMechAI bird)
		{
			if (bird.LocalLRADAudio) bird.LocalLRADAudio.Stop();
			if (bird.LocalLRADAudio2) bird.LocalLRADAudio2.Stop();
			// The host released its platforms before requesting the kill.
			if (!enemy.IsServer) ReleasePlatforms();
		}
		// Only parts owned by this enemy are switched off, and renderers are hidden rather than
		// disabled.
		foreach (Collider c in enemy.GetComponentsInChildren<Collider>(true)) if (Owned(c)) c.enabled = false;
		foreach (Renderer r in enemy.GetComponentsInChildren<Renderer>(true)) if (Owned(r)) r.forceRenderingOff = true;
		foreach (Light l in enemy.GetComponentsInChildren<Light>(true)) if (Owned(l)) l.enabled = false;
		foreach (var s in enemy.GetComponentsInChildren<AudioSource>(true)) if (Owned(s)) s.Stop();
	}

	void ReleasePlatforms()
	{
		StartOfRound rounds = StartOfRound.Instance;
		foreach (PlayerPhysicsRegion region in enemy.GetComponentsInChildren<PlayerPhysicsRegion>(true))
		{
			if (!Owned(region)) continue;
			// Turns off the platform's region and colliders and removes the region from the
			// round's active list.
			region.disablePhysicsRegion = true; region.enabled = false;
			if (region.physicsCollider) region.physicsCollider.enabled = false;
			if (region.itemDropCollider) region.itemDropCollider.enabled = false;
			if (!rounds) continue;
			rounds.CurrentPlayerPhysicsRegions.Remove(region);
			Transform body = region.physicsTransform;
			if (!body) continue;
			// Detach players and loose items resting on the platform.
			foreach (PlayerControllerB player in rounds.allPlayerScripts)
			{
				if (!player) continue;
				if (player.physicsParent == body) player.physicsParent = null;
				if (player.overridePhysicsParent == body) player.overridePhysicsParent = null;
				// Players parented to the platform move under the elevator or the player container
				// and keep their world position.
				if (player.transform.parent == body)
					player.transform.SetParent(player.isInElevator ? rounds.elevatorTransform : rounds.playersContainer, true);
			}
			foreach (GrabbableObject item in body.GetComponentsInChildren<GrabbableObject>())
				if (!item.isHeld && item.transform.parent == body)
				{
					RoundManager manager = RoundManager.Instance;
					item.transform.SetParent(manager && manager.mapPropsContainer ? manager.mapPropsContainer.transform : null, true);
					item.FallToGround();
				}
		}
	}

	/// <summary>
	/// Leaves out parts under another enemy, a player or an item that may be attached to this one.
	/// </summary>
	bool Owned(Component c) => c.GetComponentInParent<EnemyAI>() == enemy
		&& !c.GetComponentInParent<PlayerControllerB>() && !c.GetComponentInParent<GrabbableObject>();
}
