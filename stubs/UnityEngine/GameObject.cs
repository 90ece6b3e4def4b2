// Stand-in for UnityEngine (Unity 4 API): GameObject and Transform (hierarchy, activation, component lookup).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool scene, keep;
		public bool activeSelf { get; internal set; } = true;
		/// <summary>
		/// Any string is accepted as a tag in this stub, unlike Unity, which throws a
		/// UnityException when the tag is not defined in the project's tag list.
		/// </summary>
		public string tag { get; set; } = "Untagged";
		public int layer { get; set; }
		public Transform transform { get; }
		public GameObject gameObject { get { return this; } }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, true) { }
		internal GameObject(string name, bool scene)
		{
			this.name = name;
			this.scene = scene;
			transform = new Transform { gameObject = this, awoken = true };
			components.Add(transform);
			if (scene) lock (live) live.Add(this);
		}

		public bool activeInHierarchy { get { return activeSelf && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy); } }

		public void SetActive(bool value)
		{
			if (activeSelf == value) return;
			bool was = activeInHierarchy;
			activeSelf = value;
			if (scene && was != activeInHierarchy) Activate(value);
		}

		internal void Activate(bool on)
		{
			foreach (var c in components.ToArray())
			{
				if (c.destroyed) continue;
				if (on)
				{
					if (!c.awoken) { c.awoken = true; c.Send("Awake"); }
					if (c is Behaviour b && b.isEnabled) c.Send("OnEnable");
				}
				else if (c is Behaviour b && b.isEnabled && c.awoken) c.Send("OnDisable");
			}
			foreach (var ch in transform.children.ToArray()) if (ch.gameObject.activeSelf) ch.gameObject.Activate(on);
		}

		internal static Type TypeByName(string name)
		{
			return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name)).FirstOrDefault(t => t != null);
		}

		public T AddComponent<T>() where T : Component { return (T)Add(typeof(T)); }
		public Component AddComponent(string className)
		{
			var type = TypeByName(className);
			if (type == null) { Debug.LogError("AddComponent: class '" + className + "' not found"); return null; }
			return Add(type);
		}
		internal Component Add(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			components.Add(c);
			if (scene && activeInHierarchy)
			{
				c.awoken = true;
				c.Send("Awake");
				if (c is Behaviour b && b.isEnabled && !c.destroyed) c.Send("OnEnable");
			}
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (var c in components) if (c is T t) return t;
			return default(T);
		}
		internal T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
			return list.ToArray();
		}
		void Collect<T>(List<T> list, bool all)
		{
			list.AddRange(components.OfType<T>());
			foreach (var ch in transform.children) if (all || ch.gameObject.activeSelf) ch.gameObject.Collect(list, all);
		}
		public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }
		public T GetComponentInParent<T>()
		{
			for (var t = transform; t != null; t = t.parentT)
				foreach (var c in t.gameObject.components) if (c is T found) return found;
			return default(T);
		}
		public Collider collider { get { return GetComponent<Collider>(); } }

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (var c in components.ToArray()) received |= c.Send(methodName, value) || c.Send(methodName);
			if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		static GameObject[] Active()
		{
			lock (live) return live.OfType<GameObject>().Where(g => !g.destroyed && g.activeInHierarchy).ToArray();
		}
		public static GameObject Find(string name)
		{
			var parts = name.Split('/');
			return Active().FirstOrDefault(g =>
			{
				var t = g.transform;
				for (int i = parts.Length - 1; i >= 0; i--, t = t.parentT)
				{
					if (parts[i] == "" && i == 0) return t == null;
					if (t == null || t.name != parts[i]) return false;
				}
				return true;
			});
		}
		public static GameObject[] FindGameObjectsWithTag(string tag) { return Active().Where(g => g.tag == tag).ToArray(); }
		public static GameObject FindGameObjectWithTag(string tag) { return FindGameObjectsWithTag(tag).FirstOrDefault(); }
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform parentT;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		Vector3 Point(Vector3 v)
		{
			var p = localPosition + localRotation * Vector3.Scale(localScale, v);
			return parentT == null ? p : parentT.Point(p);
		}
		Vector3 InversePoint(Vector3 w)
		{
			var p = Quaternion.Inverse(localRotation) * ((parentT == null ? w : parentT.InversePoint(w)) - localPosition);
			return Vector3.Scale(p, Vector3.Inverse(localScale));
		}
		Vector3 lossyScale { get { return parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale); } }

		public Vector3 position
		{
			get { return parentT == null ? localPosition : parentT.Point(localPosition); }
			set { localPosition = parentT == null ? value : parentT.InversePoint(value); }
		}
		public Quaternion rotation
		{
			get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
			set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
		}
		public Vector3 up { get { return rotation * Vector3.up; } }
		public void Translate(Vector3 translation) { position += rotation * translation; }

		public Transform parent { get { return parentT; } set { SetParent(value); } }
		public void SetParent(Transform p)
		{
			if (ReferenceEquals(p, parentT)) return;
			Vector3 pos = position, scale = lossyScale;
			var rot = rotation;
			bool was = gameObject.activeInHierarchy;
			parentT?.children.Remove(this);
			parentT = p;
			p?.children.Add(this);
			position = pos;
			rotation = rot;
			localScale = p == null ? scale : Vector3.Scale(scale, Vector3.Inverse(p.lossyScale));
			if (gameObject.scene && was != gameObject.activeInHierarchy) gameObject.Activate(!was);
		}
		internal Transform Root { get { return parentT == null ? this : parentT.Root; } }

		public Transform Find(string name)
		{
			var t = this;
			foreach (var part in name.Split('/'))
				if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
			return t;
		}
		public Transform FindChild(string name) { return Find(name); }
		public int childCount { get { return children.Count; } }
		/// <summary>
		/// An index outside 0..childCount-1 throws the list's ArgumentOutOfRangeException here,
		/// where Unity throws a UnityException saying the child is out of bounds.
		/// </summary>
		public Transform GetChild(int index) { return children[index]; }
		public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
	}
}
