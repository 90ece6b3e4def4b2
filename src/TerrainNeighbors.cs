/*
 * Links the attached Terrain to its four assigned neighbour terrains once on Start, in edit mode
 * as well as play.
 */
using UnityEngine;

[ExecuteInEditMode()]
public class TerrainNeighbors : MonoBehaviour {

	public Terrain left;
	public Terrain top;
	public Terrain right;
	public Terrain bottom;
	
	private Terrain myTerrain;

	public TerrainNeighbors() { }
	
	void Start () {
		myTerrain = GetComponent<Terrain>();
		myTerrain.SetNeighbors(left, top, right, bottom);
		Debug.Log("Terrain Set");
	}
}
