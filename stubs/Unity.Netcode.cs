// Stand-in for Unity Netcode: network managers of one process that pass named messages to each other, and spawned network objects.
using System; using System.Collections.Generic; using System.Linq; using Unity.Collections; using UnityEngine;

namespace Unity.Netcode;

/// <summary>One peer; the first one made is the Singleton. Peers started in this process reach each other by client id.</summary>
public sealed class NetworkManager : UnityEngine.Object
{
	public const ulong ServerClientId = 0;
	static readonly SortedDictionary<ulong, NetworkManager> peers = new();
	public static NetworkManager Singleton { get; private set; }
	public bool IsServer { get; private set; }
	public bool IsHost { get; private set; }
	public bool IsListening { get; private set; }
	public ulong LocalClientId { get; private set; }
	public IReadOnlyList<ulong> ConnectedClientsIds => peers.Where(p => p.Value.IsHost || !p.Value.IsServer).Select(p => p.Key).ToList();
	public CustomMessagingManager CustomMessagingManager { get; private set; }
	internal static NetworkManager Peer(ulong id) => peers.GetValueOrDefault(id);
	public NetworkManager() { if (!Singleton) Singleton = this; }
	public bool StartHost() { IsHost = true; return StartServer(); }
	public bool StartServer() { IsServer = true; return Listen(ServerClientId); }
	/// <summary>
	/// Client ids here come from the count of peers started so far, at least 1; in Netcode the
	/// server assigns them as clients connect.
	/// </summary>
	public bool StartClient() => Listen((ulong)Math.Max(1, peers.Count));
	bool Listen(ulong id) { LocalClientId = id; peers[id] = this; CustomMessagingManager = new CustomMessagingManager(this); return IsListening = true; }
	internal override void Remove() { base.Remove(); if (peers.GetValueOrDefault(LocalClientId) == this) peers.Remove(LocalClientId); if (Singleton == this) Singleton = null; IsListening = false; }
}

public sealed class CustomMessagingManager
{
	public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
	readonly NetworkManager owner;
	readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
	internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;
	public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
	public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
	/// <summary>Hands the written bytes to the handler that the manager of clientId registered under name, if any.</summary>
	public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream)
	{
		// The handler runs at once, inside this send call; Netcode sends through its transport,
		// and the handler runs when the message arrives.
		if (NetworkManager.Peer(clientId)?.CustomMessagingManager.handlers.GetValueOrDefault(name) is { } handler)
			handler(owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
	}
}

public sealed class FastBufferWriter(int size, Allocator allocator) : IDisposable
{
	readonly byte[] buffer = new byte[size];
	public int Length { get; private set; }
	public void WriteValueSafe(ref Vector3 value) { foreach (float f in new[] { value.x, value.y, value.z }) { BitConverter.TryWriteBytes(buffer.AsSpan(Length, 4), f); Length += 4; } }
	internal byte[] ToArray() => buffer[..Length];
	public void Dispose() { }
}

public sealed class FastBufferReader(byte[] data)
{
	public int Length => data.Length;
	public int Position { get; private set; }
	public void ReadValueSafe(out Vector3 value) => value = new Vector3(Next(), Next(), Next());
	float Next() { float f = BitConverter.ToSingle(data, Position); Position += 4; return f; }
}

public sealed class NetworkObject : MonoBehaviour
{
	public bool IsSpawned { get; private set; }
	public void Spawn() => IsSpawned = true;
}

public class NetworkBehaviour : MonoBehaviour
{
	public bool IsServer => NetworkManager.Singleton && NetworkManager.Singleton.IsServer;
	public bool IsSpawned => GetComponent<NetworkObject>() is { } network && network.IsSpawned;
}

public struct NetworkObjectReference
{
	NetworkObject target;
	public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new() { target = networkObject };
	public readonly bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null) => (networkObject = target) && target.IsSpawned;
}
