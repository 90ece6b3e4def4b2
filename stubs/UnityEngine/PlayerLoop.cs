// Stand-in for UnityEngine (Unity 4 API): the player loop a host ticks, Time, Application, Input, Debug, Screen, Cursor, SystemInfo, KeyCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	// The host's side of the engine: Tick runs one frame, Run ticks until Application.Quit, Reset clears everything (tests).
	public static class PlayerLoop
	{
		internal static int frame;
		internal static bool quitSent;
		internal static readonly List<Object> destroyQueue = new List<Object>();
		internal static readonly List<(float time, MonoBehaviour target, string method)> invokes = new List<(float, MonoBehaviour, string)>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Action> posted = new List<Action>();
		internal static int world; // counts Resets: work begun in an earlier world posts nothing into this one

		// runs the action on the loop's thread during the next Tick (callbacks from worker threads)
		internal static void Post(Action action) { lock (posted) posted.Add(action); }

		static bool Alive(MonoBehaviour b) { return !b.destroyed && b.isEnabled && b.gameObject.activeInHierarchy; }
		static MonoBehaviour[] Behaviours(bool all = false)
		{
			GameObject[] gos;
			lock (Object.live) gos = Object.live.OfType<GameObject>().ToArray();
			return gos.Where(g => all || g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => all || b.isEnabled).ToArray();
		}

		public static void Tick(float deltaTime = 1 / 60f)
		{
			frame++;
			Time.deltaTime = deltaTime * Time.timeScale;
			Time.time += Time.deltaTime;
			Time.realtimeSinceStartup += deltaTime;
			Input.NextFrame();
			GUI.NextFrame();
			var behaviours = Behaviours();
			foreach (var b in behaviours) if (!b.started && Alive(b)) { b.started = true; b.Send("Start"); }
			foreach (var b in behaviours) if (Alive(b)) b.Send("Update");
			var due = invokes.Where(i => i.time <= Time.time).ToArray();
			invokes.RemoveAll(i => i.time <= Time.time);
			foreach (var i in due) if (!i.target.destroyed) i.target.Send(i.method);
			Action[] actions;
			lock (posted) { actions = posted.ToArray(); posted.Clear(); }
			foreach (var a in actions) try { a(); } catch (Exception e) { Debug.LogException(e); }
			foreach (var c in coroutines.ToArray()) c.Step();
			coroutines.RemoveAll(c => c.done);
			foreach (var b in Behaviours()) if (b.started && Alive(b)) b.Send("LateUpdate");
			foreach (var b in Behaviours()) if (b.started && Alive(b)) b.Send("OnGUI");
			if (Application.isQuitting && !quitSent) { quitSent = true; foreach (var b in Behaviours(true)) b.Send("OnApplicationQuit"); }
			Flush();
		}

		public static int Run(int maxFrames)
		{
			int n = 0;
			for (; n < maxFrames && !Application.isQuitting; n++) Tick();
			return n;
		}

		public static void Reset()
		{
			Object[] all;
			lock (Object.live) all = Object.live.ToArray();
			foreach (var o in all) if (!(o is GameObject go) || go.transform.parentT == null) Kill(o);
			destroyQueue.Clear(); invokes.Clear(); coroutines.Clear();
			lock (posted) posted.Clear();
			world++;
			frame = 0; quitSent = false;
			Time.time = Time.realtimeSinceStartup = 0; Time.deltaTime = 1 / 60f; Time.timeScale = 1;
			Application.isQuitting = false;
			Application.loadedLevelName = null;
			Input.NextFrame(); Input.NextFrame();
			GUI.NextFrame(); GUI.NextFrame();
		}

		// deferred destroys at the end of the frame
		static void Flush()
		{
			while (destroyQueue.Count > 0)
			{
				var batch = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (var o in batch) Kill(o);
			}
		}

		static void Kill(Object o)
		{
			if (o.destroyed) return;
			if (o is GameObject go)
			{
				foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
				bool active = go.activeInHierarchy;
				foreach (var c in go.components.ToArray()) KillComponent(c, active);
				go.transform.parentT?.children.Remove(go.transform);
				go.transform.parentT = null;
				go.destroyed = true;
				lock (Object.live) Object.live.Remove(go);
			}
			else if (o is Component c)
			{
				if (c is Transform || c.gameObject.destroyed) return;
				KillComponent(c, c.gameObject.activeInHierarchy);
				c.gameObject.components.Remove(c);
			}
			else
			{
				if (o is ScriptableObject) { o.Send("OnDisable"); o.Send("OnDestroy"); }
				o.destroyed = true;
				lock (Object.live) Object.live.Remove(o);
			}
		}

		static void KillComponent(Component c, bool active)
		{
			if (c.awoken && c.gameObject.scene)
			{
				if (active && c is Behaviour b && b.isEnabled) c.Send("OnDisable");
				c.Send("OnDestroy");
			}
			c.destroyed = true;
		}
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; } = 1 / 60f;
		public static float time { get; internal set; }
		/// <summary>
		/// Advanced by Tick's given step rather than read from a clock, unlike Unity, so it counts
		/// ticked time, not elapsed wall time.
		/// </summary>
		public static float realtimeSinceStartup { get; internal set; }
		public static float timeScale { get; set; } = 1;
	}

	public static class Application
	{
		static string Dir(string path) { Directory.CreateDirectory(path); return path; }
		/// <summary>
		/// The folder comes from an environment variable or the temp folder and is created on each
		/// read, unlike Unity, which sets it per platform and product.
		/// </summary>
		public static string persistentDataPath { get { return Dir(Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") ?? Path.Combine(Path.GetTempPath(), "UnityPlayer")); } }
		public static string dataPath { get { return Dir(Path.Combine(persistentDataPath, "Data")); } }
		// StreamingAssets ships beside the program, as Resources does
		public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static int targetFrameRate { get; set; }

		// host side: the last level asked for, an event per load, and the quit flag that stops PlayerLoop.Run
		public static string loadedLevelName { get; internal set; }
		public static event Action<string> LevelLoaded;
		public static bool isQuitting { get; internal set; }

		/// <summary>
		/// Unity loads the scene's objects; here the roots not marked keep go to Object.Destroy and
		/// only the name is recorded and announced, so no scene objects appear.
		/// </summary>
		public static void LoadLevel(string name)
		{
			GameObject[] roots;
			lock (Object.live) roots = Object.live.OfType<GameObject>().Where(g => g.transform.parentT == null && !g.keep).ToArray();
			foreach (var g in roots) Object.Destroy(g);
			LoadLevelAdditive(name);
		}
		public static void LoadLevelAdditive(string name)
		{
			loadedLevelName = name;
			LevelLoaded?.Invoke(name);
		}
		/// <summary>
		/// Only raises the flag that stops Run; OnApplicationQuit is sent once at the end of the
		/// next Tick, whereas Unity exits the player.
		/// </summary>
		public static void Quit() { isQuitting = true; }
	}

	public static class Input
	{
		static HashSet<KeyCode> next = new HashSet<KeyCode>(), now = new HashSet<KeyCode>();
		static HashSet<string> nextButtons = new HashSet<string>(), buttons = new HashSet<string>();
		// host/test side: the key counts as down, held and released during the next frame only
		public static void SimulateKey(KeyCode key) { next.Add(key); }
		// host/test side: the virtual button (e.g. "Jump") counts as pressed during the next frame only
		public static void SimulateButton(string buttonName) { nextButtons.Add(buttonName); }
		internal static void NextFrame() { now = next; next = new HashSet<KeyCode>(); buttons = nextButtons; nextButtons = new HashSet<string>(); }
		public static bool GetKey(KeyCode key) { return now.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return now.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return now.Contains(key); }
		/// <summary>
		/// Mouse buttons, axes and the mouse position are fixed at false, zero and the origin here,
		/// unlike Unity, which reads the devices.
		/// </summary>
		public static bool GetMouseButton(int button) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
		public static bool GetButtonDown(string buttonName) { return buttons.Contains(buttonName); }
		public static float GetAxis(string axisName) { return 0; }
		public static Vector3 mousePosition { get { return Vector3.zero; } }
		// the characters of this frame's keys that type one (a KeyCode below 127 is its character)
		public static string inputString { get { return new string(now.Where(k => k == KeyCode.Backspace || (k >= KeyCode.Space && (int)k < 127)).Select(k => (char)k).ToArray()); } }
	}

	// thread-safe: the rules run on worker threads and log from there
	public static class Debug
	{
		static readonly object sync = new object();
		static void Write(TextWriter w, string prefix, object message) { lock (sync) w.WriteLine(prefix + (message ?? "Null")); }
		public static void Log(object message) { Write(Console.Out, "", message); }
		public static void LogWarning(object message) { Write(Console.Out, "Warning: ", message); }
		public static void LogError(object message) { Write(Console.Error, "Error: ", message); }
		public static void LogException(Exception exception) { Write(Console.Error, "Exception: ", exception); }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
	}

	public static class Screen
	{
		/// <summary>
		/// A fixed 1024 by 768, unlike Unity, which reports the window's size; Camera's conversions
		/// and aspect rely on it.
		/// </summary>
		public static int width { get { return 1024; } }
		public static int height { get { return 768; } }
	}

	public enum CursorMode { Auto, ForceSoftware }
	public static class Cursor
	{
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
	}

	public static class SystemInfo
	{
		public static string deviceModel { get { return Environment.MachineName; } }
	}

	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Escape = 27, Space = 32, A = 97, D = 100, G = 103, S = 115, W = 119, Z = 122,
		RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
	}
}
