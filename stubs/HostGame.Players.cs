// Stand-in for the host game's player controller: the fields the plug-in reads.
using Unity.Netcode; using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
	public ulong actualClientId, playerClientId;
	public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInElevator;
	public Camera gameplayCamera;
	public Transform physicsParent, overridePhysicsParent;
}
