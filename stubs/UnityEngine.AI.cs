// Stand-in for Unity's navigation (UnityEngine.AI): flat walkable boxes that the host registers, straight paths between them.
using System; using System.Collections.Generic;

namespace UnityEngine.AI;

public static class NavMesh
{
	public const int AllAreas = -1;
	static readonly List<(Vector3 Low, Vector3 High)> walkable = new();
	/// <summary>Registers a walkable box, as a baked navmesh would hold it.</summary>
	public static void AddWalkableBox(Vector3 low, Vector3 high) => walkable.Add((low, high));
	public static void RemoveAllNavMeshData() => walkable.Clear();
	public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
	{
		hit = default; float best = maxDistance * maxDistance; bool found = false;
		foreach (var (low, high) in walkable)
		{
			var near = new Vector3(Math.Clamp(sourcePosition.x, low.x, high.x), Math.Clamp(sourcePosition.y, low.y, high.y), Math.Clamp(sourcePosition.z, low.z, high.z));
			float distance = (near - sourcePosition).sqrMagnitude;
			if (distance <= best) { best = distance; hit.position = near; found = true; }
		}
		return found;
	}
	internal static bool Walkable(Vector3 point) => SamplePosition(point, out _, 0.01f, AllAreas);
	public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
	{
		bool complete = Walkable(sourcePosition) && Walkable(targetPosition);
		path.status = complete ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
		// Paths here are straight lines between two walkable points, where Unity routes around
		// obstacles.
		path.corners = complete ? new[] { sourcePosition, targetPosition } : Array.Empty<Vector3>();
		return complete;
	}
}

public struct NavMeshHit { public Vector3 position; }

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public sealed class NavMeshPath
{
	internal Vector3[] corners = Array.Empty<Vector3>();
	public NavMeshPathStatus status;
	public int GetCornersNonAlloc(Vector3[] results) { int count = Math.Min(corners.Length, results.Length); Array.Copy(corners, results, count); return count; }
}

public sealed class NavMeshAgent : Behaviour
{
	public Vector3 destination { get; private set; }
	public bool isOnNavMesh => NavMesh.Walkable(transform.position);
	/// <summary>
	/// Only the destination is stored and the agent never moves, whereas Unity's agent walks its
	/// transform there over the following frames.
	/// </summary>
	public bool SetDestination(Vector3 target) { if (!isOnNavMesh) return false; destination = target; return true; }
}
