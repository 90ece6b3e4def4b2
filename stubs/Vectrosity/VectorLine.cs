// Stand-in for Vectrosity: VectorLine, LineType, Joins as plain holders; nothing is drawn.
using UnityEngine;

namespace Vectrosity
{
	public enum LineType { Continuous, Discrete }

	public enum Joins { Fill, Weld, None }

	public class VectorLine
	{
		public string name;
		public Vector3[] points3;
		public Material material;
		public float lineWidth;
		public LineType lineType;
		public Joins joins;
		public bool continuousTexture;
		public GameObject vectorObject;

		public VectorLine(string name, Vector3[] points, Material material, float width, LineType lineType)
		{
			this.name = name;
			points3 = points;
			this.material = material;
			lineWidth = width;
			this.lineType = lineType;
		}

		public void MakeSpline(Vector3[] splinePoints, int segments) { }

		public void MakeSpline(Vector3[] splinePoints, int segments, bool loop) { }

		/// <summary>
		/// Draws nothing in this stub, whereas Vectrosity's Draw3D renders the line.
		/// </summary>
		public void Draw3D() { }

		public static void Destroy(ref VectorLine line) { line = null; }
	}
}
