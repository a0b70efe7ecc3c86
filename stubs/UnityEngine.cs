// Stand-in for the Unity engine: objects and components, the frame loop, audio, line casts and vector math, each plain and small.
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;

namespace UnityEngine;

public class Object
{
	bool destroyed;
	public string name;
	public static implicit operator bool(Object o) => o is not null && !o.destroyed;
	public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;
	public static bool operator !=(Object a, Object b) => !(a == b);
	/// <summary>
	/// Removal happens at once here, so the object tests false straight away; Unity waits until the
	/// end of the current frame's update loop.
	/// </summary>
	public static void Destroy(Object obj, float t = 0) { if (t > 0) MonoBehaviour.later.Add((obj, Time.time + t)); else if (obj) obj.Remove(); }
	internal virtual void Remove() => destroyed = true;
	/// <summary>
	/// Only a shallow field copy is made, sharing reference fields such as a GameObject's component
	/// list; Unity clones the whole object with its hierarchy.
	/// </summary>
	public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
	public static T[] FindObjectsOfType<T>() where T : Object => Component.live.OfType<T>().Where(o => o).ToArray();
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
	internal readonly List<Component> components = new();
	public int layer;
	public Transform transform { get; }
	public GameObject(string name = null) { this.name = name; transform = AddComponent<Transform>(); }
	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
	public Component AddComponent(Type type)
	{
		var component = (Component)Activator.CreateInstance(type); component.gameObject = this;
		components.Add(component); Component.live.Add(component); MonoBehaviour.Call(component, "Awake");
		return component;
	}
	public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
	public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
	internal override void Remove()
	{
		base.Remove(); transform.SetParent(null, true);
		foreach (var child in transform.children.ToList()) child.gameObject.Remove();
		foreach (var component in components.ToList()) component.Remove();
	}
}

public class Component : Object
{
	internal static readonly List<Component> live = new();
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;
	public T GetComponent<T>() => gameObject.GetComponent<T>();
	public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
	public T GetComponentInParent<T>() { for (var t = transform; t; t = t.parent) if (t.TryGetComponent(out T c)) return c; return default; }
	public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(transform).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
	static IEnumerable<Transform> Below(Transform t) => t.children.SelectMany(Below).Prepend(t);
	internal override void Remove() { base.Remove(); gameObject.components.Remove(this); live.Remove(this); MonoBehaviour.Call(this, "OnDestroy"); }
}

public sealed class Transform : Component
{
	internal readonly List<Transform> children = new();
	Vector3 local;
	public Transform parent { get; private set; }
	/// <summary>
	/// Positions are plain offsets from the parent; Unity's transforms also apply the parent's
	/// rotation and scale.
	/// </summary>
	public Vector3 position { get => parent ? parent.position + local : local; set => local = parent ? value - parent.position : value; }
	public void SetParent(Transform p, bool worldPositionStays)
	{
		var at = position; parent?.children.Remove(this); parent = p; p?.children.Add(this);
		if (worldPositionStays) position = at;
	}
}

public class Behaviour : Component
{
	public bool enabled = true;
	public bool isActiveAndEnabled => this && enabled;
}

public class MonoBehaviour : Behaviour
{
	internal static readonly List<(Object Target, float Due)> later = new();
	readonly List<IEnumerator> routines = new();
	bool started;
	internal static void Call(object target, string method) =>
		target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
	static IEnumerable<MonoBehaviour> Alive() => live.OfType<MonoBehaviour>().ToList().Where(m => m);

	/// <summary>One frame of the engine: Start, Update, coroutines, LateUpdate, due destroys, then the clock moves on.</summary>
	public static void Step(float seconds)
	{
		foreach (var m in Alive()) if (m.enabled && !m.started) { m.started = true; Call(m, "Start"); }
		foreach (var m in Alive()) if (m.enabled) Call(m, "Update");
		// Whatever a coroutine yields is ignored and it resumes the next frame, so a yielded wait
		// does not delay it as it would in Unity.
		foreach (var m in Alive()) foreach (var r in m.routines.ToList()) if (m.routines.Contains(r) && !r.MoveNext()) m.routines.Remove(r);
		foreach (var m in Alive()) if (m.enabled) Call(m, "LateUpdate");
		foreach (var due in later.Where(d => d.Due <= Time.time).ToList()) { later.Remove(due); Destroy(due.Target); }
		Time.time += seconds;
	}
	public void StartCoroutine(IEnumerator routine) { if (routine.MoveNext()) routines.Add(routine); }
	public void StopAllCoroutines() => routines.Clear();
}

public static class Time { public static float time { get; internal set; } }

public static class Mathf
{
	public static int Max(int a, int b) => Math.Max(a, b);
	public static float Max(float a, float b) => Math.Max(a, b);
	public static float Cos(float f) => MathF.Cos(f);
	public static float Sin(float f) => MathF.Sin(f);
}

public struct Vector3(float x, float y, float z)
{
	public float x = x, y = y, z = z;
	public static Vector3 up => new(0, 1, 0);
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
	public readonly float sqrMagnitude => x * x + y * y + z * z;
	public readonly Vector3 normalized => sqrMagnitude > 1e-10f ? this * (1 / MathF.Sqrt(sqrMagnitude)) : default;
	public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public sealed class AudioClip : Object
{
	public int samples, channels, frequency;
	float[] data;
	public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
		new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
	public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples, values.Length); return true; }
}

public enum AudioRolloffMode { Logarithmic, Linear }

public sealed class AudioSource : Behaviour
{
	public bool playOnAwake = true;
	public float spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500, volume = 1;
	public AudioRolloffMode rolloffMode;
	public AudioClip clip;
	public bool isPlaying { get; private set; }
	/// <summary>
	/// A clip never ends here: isPlaying stays true until Stop, while Unity clears it when a
	/// non-looping clip finishes.
	/// </summary>
	public void Play() => isPlaying = clip;
	public void PlayOneShot(AudioClip sound) => isPlaying |= sound;
	public void Stop() => isPlaying = false;
}

public sealed class Animator : Behaviour { }
public sealed class Light : Behaviour { }
public sealed class Camera : Behaviour { }
public sealed class Renderer : Component { public bool forceRenderingOff; }

/// <summary>A box collider: center is an offset from the transform, size the box's full extent.</summary>
public sealed class Collider : Component
{
	public bool enabled = true, isTrigger;
	public Vector3 center, size;
	internal bool Meets(Vector3 from, Vector3 to)
	{
		Vector3 low = transform.position + center - size * 0.5f, high = low + size, d = to - from; float enter = 0, exit = 1;
		foreach (var (p, v, min, max) in new[] { (from.x, d.x, low.x, high.x), (from.y, d.y, low.y, high.y), (from.z, d.z, low.z, high.z) })
		{
			if (v == 0) { if (p < min || p > max) return false; continue; }
			float a = (min - p) / v, b = (max - p) / v;
			enter = Math.Max(enter, Math.Min(a, b)); exit = Math.Min(exit, Math.Max(a, b));
		}
		return enter <= exit;
	}
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class Physics
{
	public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
		Object.FindObjectsOfType<Collider>().Any(c => c.enabled && (layerMask >> c.gameObject.layer & 1) == 1
			&& !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) && c.Meets(start, end));
}
