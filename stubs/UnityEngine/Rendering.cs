// Stand-in for UnityEngine (Unity 4 API): rendering, collider, GUI and web holders (Camera, Renderer, Sprite, Material, Mesh, GUIText, WWW, WWWForm ...).
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera"); } }
		public float orthographicSize { get; set; } = 5;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000;
		public float aspect { get { return Screen.width / (float)Screen.height; } }
		float Unit { get { return 2 * orthographicSize / Screen.height; } }
		// orthographic, looking along +z, no rotation
		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			var c = transform.position;
			return new Vector3(c.x + (p.x - Screen.width / 2f) * Unit, c.y + (p.y - Screen.height / 2f) * Unit, c.z + p.z);
		}
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			var c = transform.position;
			return new Vector3((p.x - c.x) / Unit + Screen.width / 2f, (p.y - c.y) / Unit + Screen.height / 2f, p.z - c.z);
		}
		public Ray ScreenPointToRay(Vector3 p) { return new Ray(ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), Vector3.forward); }
	}

	public class Renderer : Component
	{
		Material mat;
		public bool enabled { get; set; } = true;
		public string sortingLayerName { get; set; }
		/// <summary>
		/// Unity's material gives a per-renderer copy of the shared material on first read; here it
		/// returns the shared one itself, or makes a new blank one when none is set.
		/// </summary>
		public Material material { get { return mat ?? (mat = new Material()); } }
		public Material sharedMaterial { get { return mat; } set { mat = value; } }
	}
	public class SpriteRenderer : Renderer
	{
		public Color color { get; set; } = Color.white;
		public Sprite sprite { get; set; }
	}
	public class MeshRenderer : Renderer { }
	public class MeshFilter : Component { public Mesh mesh { get; set; } }

	public class Sprite : Object { internal Sprite() { } }
	public class Material : Object
	{
		public Color color { get; set; } = Color.white;
		public Texture mainTexture { get; set; }
	}
	public class Mesh : Object
	{
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public int[] triangles { get; set; } = new int[0];
		public Bounds bounds { get; set; }
		public void RecalculateNormals() { }
	}
	public class Texture : Object { }
	public class Texture2D : Texture { internal Texture2D() { } }
	public class MovieTexture : Texture
	{
		public bool isPlaying { get; private set; }
		public void Play() { isPlaying = true; }
		public void Pause() { isPlaying = false; }
	}
	public class TextAsset : Object
	{
		public string text { get; }
		internal TextAsset(string name, string text) { this.name = name; this.text = text; }
	}

	public class GUIElement : Behaviour { }
	public class GUIText : GUIElement
	{
		public Material material { get; set; } = new Material();
		public string text { get; set; }
	}
	public class GUITexture : GUIElement { public Rect pixelInset { get; set; } }
	public static class GUI
	{
		static HashSet<string> next = new HashSet<string>(), now = new HashSet<string>();
		// host/test side: the button with this label counts as clicked during the next frame only
		public static void SimulateClick(string text) { next.Add(text); }
		internal static void NextFrame() { now = next; next = new HashSet<string>(); }
		/// <summary>
		/// Draws nothing and never sees the mouse, unlike Unity, which shows the button and returns
		/// true on a real click.
		/// </summary>
		public static bool Button(Rect position, string text) { return now.Contains(text); }
	}
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

	public class Collider : Component { public bool enabled { get; set; } = true; }
	public class BoxCollider : Collider { }
	public class Collider2D : Behaviour { }
	public class BoxCollider2D : Collider2D
	{
		public Vector2 size { get; set; } = new Vector2(1, 1);
		public Vector2 center { get; set; }
	}
	public class Terrain : Behaviour
	{
		public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom) { }
	}

	public class WWW
	{
		// form encoding, space as '+'
		public static string EscapeURL(string s) { return HttpUtility.UrlEncode(s); }
		public static string UnEscapeURL(string s) { return HttpUtility.UrlDecode(s); }
	}
	public class WWWForm
	{
		readonly List<string> fields = new List<string>();
		public void AddField(string fieldName, string value) { fields.Add(WWW.EscapeURL(fieldName) + "=" + WWW.EscapeURL(value)); }
		public byte[] data { get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); } }
	}
}

namespace UnityEngine.UI
{
	// only imported by the project; a public type makes the namespace visible from another assembly
	public abstract class Graphic : UnityEngine.MonoBehaviour { }
}

namespace UnityEngine.Events
{
	public class UnityEvent { }
}
