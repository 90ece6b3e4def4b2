// Stand-in for TextMesh Pro: TMPro.TextMeshPro as a text/colour holder.
using UnityEngine;

namespace TMPro
{
	public class TextMeshPro : MonoBehaviour
	{
		public string text = "";
		public Color color = Color.white;
	}
}
