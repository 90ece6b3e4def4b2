// Stand-in for UnityEngine (Unity 4 API): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal volatile bool destroyed;
		string objName;
		// scene GameObjects and ScriptableObjects that are alive (lock it)
		internal static readonly List<Object> live = new List<Object>();

		public virtual string name { get { return objName; } set { objName = value; } }

		static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
		public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }
		public override bool Equals(object o) { return o is Object u ? this == u : o == null && destroyed; }
		public override int GetHashCode() { return base.GetHashCode(); }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		public static void Destroy(Object obj) { if (obj) PlayerLoop.destroyQueue.Add(obj); }
		public static void DontDestroyOnLoad(Object obj)
		{
			var go = obj as GameObject ?? (obj as Component)?.gameObject;
			if (go) go.transform.Root.gameObject.keep = true;
		}

		public static Object Instantiate(Object original) { return Clone(original, null, Quaternion.identity); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, position, rotation); }
		static Object Clone(Object original, Vector3? position, Quaternion rotation)
		{
			if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			var src = original as GameObject ?? (original as Component)?.gameObject;
			if (src == null)
			{
				var copy = (Object)original.MemberwiseClone();
				copy.name = original.name + "(Clone)";
				if (copy is ScriptableObject) lock (live) live.Add(copy);
				return copy;
			}
			var map = new Dictionary<Object, Object>();
			var root = CloneTree(src, null, map);
			root.name = src.name + "(Clone)";
			if (position != null) { root.transform.localPosition = position.Value; root.transform.localRotation = rotation; }
			foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
			if (root.activeInHierarchy) root.Activate(true);
			return original is Component ? map[original] : root;
		}
		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }

		static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name, true);
			go.activeSelf = src.activeSelf; go.tag = src.tag; go.layer = src.layer;
			map[src] = go;
			var t = go.transform;
			t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
			map[src.transform] = t;
			if (parent != null) { t.parentT = parent; parent.children.Add(t); }
			foreach (var c in src.components)
			{
				if (c is Transform || c.destroyed) continue;
				var n = (Component)Activator.CreateInstance(c.GetType(), true);
				n.gameObject = go; go.components.Add(n);
				if (c is Behaviour b) ((Behaviour)n).isEnabled = b.isEnabled;
				map[c] = n;
			}
			foreach (var ch in src.transform.children) CloneTree(ch.gameObject, t, map);
			return go;
		}

		/// <summary>
		/// Unlike Unity, which copies only serialized fields, this stub also copies private fields
		/// of any class in the same assembly as this Object class. Any other reference value, such
		/// as a Dictionary or a plain class, is shared with the original. Unity instead deep-copies
		/// serializable classes and skips types it cannot serialize.
		/// </summary>
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
				foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField)) || type.Assembly == typeof(Object).Assembly)) continue;
					f.SetValue(to, Remap(f.GetValue(from), map));
				}
		}

		static object Remap(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
			if (v is Array a) { var c = (Array)a.Clone(); for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i); return c; }
			if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
			{
				var c = (IList)Activator.CreateInstance(v.GetType());
				foreach (var e in l) c.Add(Remap(e, map));
				return c;
			}
			return v;
		}

		public static Object[] FindObjectsOfType(Type type) { return Find(type, false).ToArray(); }
		public static T[] FindObjectsOfType<T>() where T : Object { return Find(typeof(T), false).Cast<T>().ToArray(); }
		public static Object FindObjectOfType(Type type) { return Find(type, false).FirstOrDefault(); }
		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

		internal static IEnumerable<Object> Find(Type type, bool inactive)
		{
			Object[] all;
			lock (live) all = live.ToArray();
			foreach (var o in all)
			{
				if (o.destroyed) continue;
				if (o is GameObject go)
				{
					if (!inactive && !go.activeInHierarchy) continue;
					if (type.IsInstanceOfType(go)) yield return go;
					foreach (var c in go.components.ToArray()) if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
				}
				else if (type.IsInstanceOfType(o)) yield return o;
			}
		}

		// message methods: private/protected/public instance methods found by name up the class chain, cached per type
		static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
		internal static MethodInfo Method(Type type, string name, int args)
		{
			var key = (type, name, args);
			lock (methods)
			{
				if (methods.TryGetValue(key, out var m)) return m;
				for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
					m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
				return methods[key] = m;
			}
		}

		internal bool Send(string message, params object[] args)
		{
			var m = Method(GetType(), message, args.Length);
			if (m == null) return false;
			Call(m, args);
			return true;
		}

		internal object Call(MethodInfo m, object[] args)
		{
			try { return m.Invoke(this, args); }
			catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
		public static ScriptableObject CreateInstance(Type type) { var so = Create(type); so.Wake(); return so; }
		internal static ScriptableObject Create(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			lock (live) live.Add(so);
			return so;
		}
		internal void Wake() { Send("Awake"); Send("OnEnable"); }
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		internal bool awoken;
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
		public Camera camera { get { return GetComponent<Camera>(); } }
		public GUIText guiText { get { return GetComponent<GUIText>(); } }
		public Renderer renderer { get { return GetComponent<Renderer>(); } }
	}

	public class Behaviour : Component
	{
		internal bool isEnabled = true;
		public bool enabled
		{
			get { return isEnabled; }
			set
			{
				if (isEnabled == value) return;
				isEnabled = value;
				if (gameObject != null && gameObject.scene && awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var c = new Coroutine { routine = routine, owner = this };
			PlayerLoop.coroutines.Add(c);
			c.Step();
			return c;
		}
		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine((IEnumerator)Call(Method(GetType(), methodName, 0), new object[0]));
		}
		public void StopAllCoroutines() { foreach (var c in PlayerLoop.coroutines) if (c.owner == this) c.done = true; }
		public void Invoke(string methodName, float time) { PlayerLoop.invokes.Add((Time.time + time, this, methodName)); }
	}

	public class YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class Coroutine : YieldInstruction
	{
		internal IEnumerator routine;
		internal MonoBehaviour owner;
		internal bool done;
		internal float waitUntil;
		internal Coroutine waitFor;
		internal int frame = -1;

		// runs the routine up to its next yield unless it still waits
		internal void Step()
		{
			if (done) return;
			if (owner.destroyed || !owner.gameObject.activeInHierarchy) { done = true; return; }
			if (frame == PlayerLoop.frame || Time.time < waitUntil || (waitFor != null && !waitFor.done)) return;
			frame = PlayerLoop.frame;
			waitFor = null;
			try { done = !routine.MoveNext(); }
			catch (Exception e) { done = true; Debug.LogException(e); return; }
			if (done) return;
			if (routine.Current is WaitForSeconds w) waitUntil = Time.time + w.seconds;
			else if (routine.Current is Coroutine c) waitFor = c;
			else if (routine.Current is IEnumerator e) waitFor = owner.StartCoroutine(e);
		}
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class SerializeField : Attribute { }
	public sealed class ExecuteInEditMode : Attribute { }
	/// <summary>
	/// This stub drops the required type, while Unity's RequireComponent keeps it on the attribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } }
	/// <summary>
	/// The item name is dropped here, unlike Unity's ContextMenu, which keeps it on the attribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
	public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
