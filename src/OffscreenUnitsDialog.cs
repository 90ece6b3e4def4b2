/*
 * Shows the units that are off the board as clickable entries in a scrolling grid. SetUnitList
 * syncs the unit list and sets a dirty flag, and Start or Update rebuilds the grid while that flag
 * is set. A rebuild keeps grid entries whose unit is still listed and destroys the others. It then
 * adds entries only for new units, each with a name label, a morale label and a pip set. Clicks on
 * an entry are forwarded to the board controller.
 */
using UnityEngine;
using System.Collections.Generic;

public class OffscreenUnitsDialog : MonoBehaviour
{
	public GameObject UnitPrefab;
	public GameObject PipSetPrefab;

	UIGrid grid;
	UIScrollView scrollView;
	BoardSceneController controller;
	List<veltatia.Unit> units = new List<veltatia.Unit>();
	MapConfig localMapConfig;
	bool dirty = false;

	// Use this for initialization
	void Start ()
	{
		var hookCache = UIHook.UIHooks;
		controller = hookCache ["Board Controller"].GetComponent<BoardSceneController> ();

		grid = GetComponentInChildren<UIGrid>();
		scrollView = GetComponentInChildren<UIScrollView>();
		
		// Justify the grid in the panel.
		zaldatro.Utilities.JustifyInPanel( grid.gameObject, grid.GetComponentInParent<UIPanel>(), zaldatro.AxisType.X_Only );
		
		if ( dirty )
			InitWithGameState();
	}
	
	// Update is called once per frame
	void Update ()
	{
		if ( dirty )
			InitWithGameState();
	}

	/// <summary>
	/// Updates the list in place, so surviving units keep their order and new units are appended.
	/// The dirty flag is set only if a unit was actually removed or added.
	/// </summary>
	public void SetUnitList ( List<veltatia.Unit> aUnits )
	{
		// Remove items in units that are not in the new list.
		for ( int i = units.Count - 1; i >= 0; --i ) {
			if ( aUnits.Contains( units[ i ] ) == false ) {
				units.RemoveAt( i );
				dirty = true;
			}
		}
		foreach ( veltatia.Unit unit in aUnits ) {
			if ( units.Contains( unit ) == false ) {
				units.Add( unit );
				dirty = true;
			}
		}
	}

	void InitWithGameState()
	{
		dirty = false;

		// 'cause my offsctreen ikon is the same size the rest of my icons.
		float width = 150f;
		float height = 80f;
		// The pip sets are laid out on a 150-wide hex and then scaled by 80/150 ≈ 0.53 to fit the
		// 80-high entry. CreatePipSet uses localMapConfig, so it must be built before any pip set
		// is created.
		float relativeSize = height / width;

		localMapConfig = ScriptableObject.CreateInstance<MapConfig>();
		localMapConfig.GridSize = new Vector2( 1, 1 );
		localMapConfig.HexPixelSize = new Vector2( width, width );
		localMapConfig.PixelOffset = new Vector2( 0, 0 );

		UISprite sprite = gameObject.GetComponentInChildren<UISprite>();
		// The panel skin follows the first unit's faction. The list must be non-empty when a
		// rebuild runs.
		if ( units[0].Formation.Faction == veltatia.Formation.FactionType.USA )
			sprite.spriteName = "reinforcements_panel_usa_";
		else
			sprite.spriteName = "reinforcements_panel_csa_";

		sprite.transform.position = new Vector3( 0f, 5f, 0f );

		Transform reButtonColumn = gameObject.transform.FindChild( "RE Button Column" );
		reButtonColumn.position = new Vector3( -7f, -1f, 0f );

		// Clean out reserve areas that do not have units.
		List<int> ids = new List<int>();
		foreach ( veltatia.Unit unit in units ) {
			ids.Add( unit.ID );
		}
		// The loop walks backward so destroying a child does not shift the indices still to be
		// visited. Kept entries remove their ID from ids, leaving only units with no entry yet.
		// For example, with units 3 and 5 and grid entries for 5 and 7, entry 7 is destroyed and
		// only unit 3 is added. Children without UnitInfo are left alone.
		for ( int i = grid.transform.childCount - 1; i >= 0; --i ) {
			UnitInfo info = grid.transform.GetChild( i ).GetComponent<UnitInfo>();
			if ( info == null || ids.Contains( info.UnitID ) ) {
				if ( info != null )
					ids.Remove( info.UnitID );
			}
			else {
				NGUITools.Destroy( info.gameObject );
			}
		}

		if ( controller == null ) {
			controller = LinkGameObject.LinkGameObjectInScene<BoardSceneController>( true );
			Debug.LogWarning( "No controller for OffscreenUnitsDialog" );
		}

		// Add the units to the grid
		foreach ( veltatia.Unit unit in units ) {
			if ( ids.Contains( unit.ID ) == false )
				continue;

			GameObject unitGO = Instantiate( UnitPrefab ) as GameObject;
			UnitInfo unitInfo = unitGO.GetComponentInChildren<UnitInfo>();
			unitInfo.UnitID = unit.ID;
			
			foreach ( UILabel label in unitGO.GetComponentsInChildren<UILabel>() ) {
				if ( label.gameObject.name == "Name" )
					label.text = unit.Commander;
				else if ( label.gameObject.name == "Morale" ) {
					string moraleString = string.Empty;
					// Morale values from -2 through 3 map to names. Any other value leaves the
					// label empty.
					if ( unit.Morale == -2 )
						moraleString = "Raw";
					if ( unit.Morale == -1 )
						moraleString = "Trained";
					if ( unit.Morale == 0 )
						moraleString = "Experienced";
					if ( unit.Morale == 1 )
						moraleString = "Veteran";
					if ( unit.Morale == 2 )
						moraleString = "Elite";
					if ( unit.Morale == 3 )
						moraleString = "Elite+";
					label.text = moraleString;
				}
			}
			
			unitGO.transform.parent = grid.transform;
			unitGO.transform.localScale = new Vector3( 1f, 1f );
			unitGO.transform.localPosition = Vector3.zero;

			// The lambda reads the controller field when clicked, so it uses whatever controller
			// is current then.
			UIEventListener.Get( unitGO ).onClick += go => controller.UnitSelected(go);

			GameObject pipset = CreatePipSet( unit );
			pipset.transform.parent = unitGO.transform.FindChild( "Pips" );
			pipset.transform.localScale = new Vector3( relativeSize, relativeSize, 1f );
			pipset.transform.localPosition = Vector3.zero;
			pipset.layer = unitGO.layer;

			// Do this explicitly because in some places when the pips are place on the offscreen this really messes
			// up the layering. This is is the ultimate childhood.
			foreach ( Transform child in pipset.transform ) {
				child.gameObject.layer = unitGO.layer;
				// Only children and grandchildren of the pip set are moved to the entry's layer.
				// Deeper descendants keep their own layer.
				foreach ( Transform grandChild in child ) {
					grandChild.gameObject.layer = unitGO.layer;
				}
			}
		}
		// The grid is repositioned after every add or removal, and the scroll view is reset to its
		// start.
		grid.Reposition();
		scrollView.SetDragAmount( 0, 0, true );
	}

	/// <summary>
	/// Creates a pip set at location 0 for the unit, arranged straight on the one-hex
	/// localMapConfig and rotated -90 degrees.
	/// </summary>
	GameObject CreatePipSet( veltatia.Unit unit )
	{
		GameObject pipSetGO = (GameObject)Instantiate( PipSetPrefab );
		
		PipSet pipset = pipSetGO.GetComponent<PipSet>();
		pipset.Initialize( unit, UnityMain.mapper.formationManager.GetUnitSpriteAtlas() );
		pipset.name = "PipSet " + unit.Commander;
		pipset.CurrentLoc = 0;
		pipset.lastLoc = 0;
		pipset.unitID = unit.ID;
		pipset.SetNewConfig( PipSet.PipConfig.Straight, localMapConfig, 0.1f );
		pipset.SetNewRotation( -90f, 0.1f );
		
		return pipSetGO;
	}
}
