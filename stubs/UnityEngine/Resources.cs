// Stand-in for UnityEngine (Unity 4 API): Resources, reading Resources/ beside the running assembly.
// Resources/<path>.<ext> is a TextAsset; Resources/<path>.asset is ScriptableObject data: JSON {"type":"ClassName", ...fields}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
	public static class Resources
	{
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		// host side: prefabs a host builds in memory (a test's scene), found before the files and the blank placeholders
		public static readonly Dictionary<string, Object> Prefabs = new Dictionary<string, Object>();

		static Object Load(string path, Type type)
		{
			if (Prefabs.TryGetValue(path, out var prefab) && prefab) return prefab;
			var full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			var dir = Path.GetDirectoryName(full);
			var file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*")
				.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full)) : null;
			if (file != null) return file.EndsWith(".asset") ? LoadAsset(file) : new TextAsset(Path.GetFileName(full), File.ReadAllText(file));
			// A missing Sprite comes back as a new, empty Sprite in this stub, whereas Unity's
			// Resources.Load returns null.
			if (type == typeof(Sprite)) return new Sprite { name = Path.GetFileName(path) };
			// A missing Object or GameObject gives a new GameObject carrying a SpriteRenderer,
			// whereas Unity returns null.
			if (type == typeof(Object) || type == typeof(GameObject)) { var blank = new GameObject(Path.GetFileName(path), false); blank.AddComponent<SpriteRenderer>(); return blank; }
			return null;
		}

		static ScriptableObject LoadAsset(string file)
		{
			var json = File.ReadAllText(file);
			var typeName = Newtonsoft.Json.Linq.JObject.Parse(json)["type"]?.ToString();
			var type = typeName == null ? null : GameObject.TypeByName(typeName);
			if (type == null) { Debug.LogError("Resources: no ScriptableObject class '" + typeName + "' for " + file); return null; }
			var so = ScriptableObject.Create(type);
			so.name = Path.GetFileNameWithoutExtension(file);
			JsonConvert.PopulateObject(json, so, new JsonSerializerSettings { ContractResolver = new UnityFields() });
			so.Wake();
			return so;
		}

		// Unity's serialization rules: public fields and [SerializeField] non-public fields, nested classes and lists
		class UnityFields : DefaultContractResolver
		{
			protected override List<MemberInfo> GetSerializableMembers(Type type)
			{
				var list = new List<MemberInfo>();
				for (var t = type; t != null && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
					list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))));
				return list;
			}
			protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
			{
				var p = base.CreateProperty(member, memberSerialization);
				p.Readable = p.Writable = true;
				return p;
			}
		}

		public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Find(typeof(T), true).Cast<T>().ToArray(); }
		public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Find(type, true).ToArray(); }
		/// <summary>
		/// Does nothing in this stub; Unity unloads the asset from memory.
		/// </summary>
		public static void UnloadAsset(Object assetToUnload) { }
	}
}
