/*
 * Draws and tracks the Unity side of the hex board: it builds one Hexmark per hex from a
 * MapConfig, converts world points to hex indexes and back, and keeps one GameObject per unit
 * keyed by unit ID. Load must run before the other methods, because HexIndexFromPoint, PixelForHex
 * and every highlight method read mapConfig and the markers dictionary that Load fills. Update
 * polls the mouse each frame to preview retreat arrows, movement splines and bombardment line of
 * sight, and coroutines animate unit moves, fades and highlight pulses. Combat arrows, approach
 * fire thorns, bombard marks, retreat marks and advance arrows each sit in their own collection,
 * so each kind can be cleared on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using veltatia;
using static veltatia.Hexgrid;
using static veltatia.Map;
using Vectrosity;
using Object = UnityEngine.Object;
using Awesomium.Core;
/// <summary>
/// Holds the map data for the board
/// </summary>
public class Mapper : MonoBehaviour {


    // holds a reference to the BattleMap game object
    public GameObject BattleMap;
    // parent of all unit game objects
    public GameObject UnitParent;
    // prefab for new units
    public GameObject UnitPrefab;
    // pipset prefab
    public GameObject PipSetPrefab;
    // object that manages the formation display
    public FormationManager formationManager;
    // Container Prefab
    public GameObject ContainerPrefab;
    // Map Movement material
    public Material movementMat;
    // End Cap textures
    public Texture2D[] endCapText;

    // hex markers and maps
    public Hexmark hexmark;

	// map configuration
	public MapConfig mapConfig;
	
	// map artwork
	public SpriteRenderer mapArt;

	// map bounding box collider
	public BoxCollider2D mapPlayableArea;

	// holds unit faction colors
	private Color CSAColor;
	private Color USAColor;

	/// <summary>
	/// Same RGB as the faction tints but with full alpha; these colour movement path sprites and
	/// available-move sprites rather than hex markers.
	/// </summary>
	private Color CSAPathColor;
	private Color USAPathColor;

	/// <summary>
	/// Dim tint that DarkenUnavailableHexes puts on hexes the selected unit cannot reach.
	/// </summary>
	private Color UnavailableColor;

	// holds a mapping of unit ID to the unit gameobjects
	private Dictionary<int, GameObject> units;
    // holds a mapping of hex indexes to the hexmark
    private Dictionary<int, Hexmark> markers;
    // holds references to the various approach fire thorn indicators
    private Dictionary<Hexside, GameObject> approachFireThorns;
    // mark for the previous hexes a unit could bombard
    private List<GameObject> canBombardMarks;
    // holds the prefabs showing which tiles the unit will bombard if they finalize
    private List<GameObject> willBombardMarks;

    /// <summary>
    /// Each HighlightAttackerRetreating call adds one entry here and two to toRetreatHighlights,
    /// the retreat sprite being in both lists; UndoAttackerRetreatingHighlight depends on that
    /// one-to-two ratio when it pops entries.
    /// </summary>
    private List<GameObject> toRetreatMarks;
    private List<GameObject> toRetreatHighlights;

    // Vectorline end cap
    private static bool isEndCapVectorlineSet = false;
	// reference to the game
	public Game game;

	// Game Getter/Setter
	internal Game Game
	{ 
		get 
		{ 
			return game; 
		}
		set 
		{ 
			game = value;
		}
	}

	// sprite arrow for retreating
	GameObject retreatArrow;
	/// <summary>
	/// ID of the unit the hover retreat arrow currently points for, so Update rebuilds the arrow
	/// only when the cursor moves to a different eligible unit instead of every frame.
	/// </summary>
	int retreatArrowUnit = 0;

	// current movement path
	VectorLine vl;

	/// <summary>
	/// Static and recomputed every frame by Update: true only while the hovered move destination
	/// lies next to a unit of another faction than selectedUnit.
	/// </summary>
	public static bool isInitiatingCombat = false;

	/// <summary>
	/// Set by Refresh after its first full run; later calls return at once, so units are placed and
	/// ownership claimed only once per Mapper.
	/// </summary>
	public bool isRefreshed = false;
	private BoardSceneController bsc;

    // unity methods

    void Awake () {
        // Collections are created in Awake so other components can call the highlight and arrow
        // methods from their own Start; advanceArrows is the one exception and only exists after
        // this object's Start.
        units = new Dictionary<int, GameObject>();
        markers = new Dictionary<int, Hexmark>();
        approachFireThorns = new Dictionary<Hexside, GameObject>();
        canBombardMarks = new List<GameObject>();
        willBombardMarks = new List<GameObject>();
        toRetreatMarks = new List<GameObject>();
        toRetreatHighlights = new List<GameObject>();
        combatArrows = new Dictionary<Tuple, GameObject>();
        // Faction tints use alpha 0.25 so the map art shows through a highlighted hex.
        USAColor = new Color(0.1f, 0.32f, 0.49f, 0.25f);
        CSAColor = new Color(0.56f, 0.18f, 0.19f, 0.25f);
        USAPathColor = new Color(0.1f, 0.32f, 0.49f, 1f);
        CSAPathColor = new Color(0.56f, 0.18f, 0.19f, 1f);
        UnavailableColor = new Color(0.141f, 0.141f, 0.122f, 0.2f);
    }

    private Color BombardmentLosColor = Color.red;

    private int lastHexToSimulateCombat = -1;
    int originalHexForUnit = -1;
    /// <summary>
    /// Number of spline segments drawn per path hex in the movement preview line.
    /// </summary>
    int smoothness = 3;

    // Use this for initialization
    void Start()
    {
        // AdvanceinHexes and RemoveHighlights use this list, so they need Start to have run first.
        advanceArrows = new List<GameObject>();

        if (! isEndCapVectorlineSet)
        {
            isEndCapVectorlineSet = true;
		}
	}


	// mouseover over units will retreat in direction first mouse over
	#region mouseEvents
	public struct Tuple {
		/// <summary>
		/// Key for combatArrows. The struct uses default value equality over all three fields, so
		/// (a, b, true) and (a, b, false) are different keys for the same pair of hexes.
		/// </summary>
		public int Hex1;
		public int Hex2;
		/// <summary>
		/// True for approach arrows, and for the extra key ShowCombatArrow adds when a second
		/// ordinary attack is merged into an existing arrow.
		/// </summary>
		public bool final;
		
		public Tuple(int i1, int i2, bool app) {
			Hex1 = i1;
			Hex2 = i2;
            final = app;
		}
	}

	Dictionary<Tuple, GameObject> combatArrows;
    Unit selectedUnit;
    List<GameObject> advanceArrows; 

	void Update()
	{
		// Nothing is polled until a game with a state and a phase exists.
		if( game == null || game.State == null || game.State.Phase == null )
			return;

        // Any left click clears the line-of-sight highlight; the G-key branch below can put it
        // back on the same frame.
        if (Input.GetMouseButtonDown(0))
        {
            HighlightLOSHexes(new List<int>());
        }
        
        // While the phase asks for an attacker retreat, hovering an eligible unit shows an arrow
        // pointing away from the enemy; any other hover removes it.
        if (game.State.Phase.Query == QueryType.SelectUnitForAttackerRetreat)
        {
            RaycastHit hit = new RaycastHit();
            // mouse point in world coordinates
            Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // cast into 2D space to match our sprites
            Vector2 mousePos2D = new Vector2(mousePos.x, mousePos.y);
            // A raycast with a zero direction only tests whether a 2D collider lies under the
            // cursor; when none does, the arrow is removed.
            if (Physics2D.Raycast(mousePos2D, new Vector2(0.0f, 0.0f), 1000.0f))
            {
                mousePos2D = new Vector2(mousePos2D.x, mousePos2D.y);

                int hexIndex = HexIndexFromPoint(mousePos2D);
                if (game.State.Map.HexContainsUnit(hexIndex))
                {
                    Unit u = game.State.Map.hexToUnit[hexIndex];
                    // unitsAvailable comes from the phase by key; a null entry is treated as no
                    // eligible units.
                    List<int> unitsAvailable = (List<int>)game.State.Phase["unitsAvailable"];
                    if (unitsAvailable != null && unitsAvailable.Contains(u.ID) == true)
                    {
                        // The arrow is rebuilt only when none exists or the hovered unit changed,
                        // which keeps the same object across frames for the same unit.
                        if (retreatArrow == null || retreatArrowUnit != u.ID)
                        {
                            if (retreatArrow != null)
                            {
                                Destroy(retreatArrow);
                            }

                            GameObject retreat = (GameObject)Resources.Load("Images/MapFeedback/IsRetreating");
                            Vector3 loc = new Vector3(PixelForHex(hexIndex, game.State.Map.Hexgrid).x, PixelForHex(hexIndex, game.State.Map.Hexgrid).y, 0);

                            // instantiate new arrow in the hex
                            retreatArrow = (GameObject)Instantiate(retreat, loc, Quaternion.identity);
                            retreatArrow.transform.FindChild("Arrow").rotation = RetreatRotation(u);
                            retreatArrowUnit = u.ID;
                        }
                    }
                    else
                    {
                        Destroy(retreatArrow);
                    }
                }
                else
                {
                    Destroy(retreatArrow);
                }
            }
            else
            {
                Destroy(retreatArrow);
            }

        }

        // The movement preview line is thrown away every frame and rebuilt below only when the
        // hover still ends on a reachable hex.
        VectorLine.Destroy(ref vl);
        if (game.State.Phase.Query == QueryType.SelectHexForMove && game.State.IsPlayerTurn())
        {

            RaycastHit hit2 = new RaycastHit();
            // mouse point in world coordinates
            Vector3 mousePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // cast into 2D space to match our sprites
            Vector2 mousePos2D = new Vector2(mousePos.x, mousePos.y);
            if (Physics2D.Raycast(mousePos2D, new Vector2(0.0f, 0.0f), 1000.0f)) {
                mousePos2D = new Vector2(mousePos2D.x, mousePos2D.y);

                int overHexIndex = HexIndexFromPoint(mousePos2D);

                // if we are highlighting an area
                if (overHexIndex != -1)
                {
                    // Holding G while hovering shows the hexes an artillery or cavalry artillery
                    // selection could bombard from the hovered hex; any other unit type, or
                    // releasing G, clears them.
                    if (Input.GetKey(KeyCode.G))
                    {
                        if (selectedUnit is ArtilleryUnit || selectedUnit is CavalryArtilleryUnit)
                        {
                            HighlightLOSHexes(game.State.Map.GetBombardmentHexes(overHexIndex));
                        }
                        else
                        {
                            HighlightLOSHexes(new List<int>());
                        }
                    }
                    else
                    {
                        HighlightLOSHexes(new List<int>());
                    }
                    // hightlight on what path we will take

                    Hexgrid.Path path = null;
                    // endSpaceToPath maps each reachable destination hex to its precomputed path;
                    // hexes missing from it draw no line.
                    if (game.endSpaceToPath.ContainsKey(overHexIndex))
                    {
                        path = game.endSpaceToPath[overHexIndex];
                    }
                    // A path with one hex is just the start hex, so nothing is drawn for it.
                    if (path != null && path.Count > 1)
                    {
                        // Example: a four-hex path gives four points, and with smoothness 3 the
                        // spline gets 12 segments, so the line buffer holds 4 * 3 + 1 = 13 points.
                        Vector3[] points = new Vector3[path.Count];

                        for (int pathPoint = 0; pathPoint < path.Count; pathPoint++)
                        {
                            points[pathPoint] = PixelForHex(path[pathPoint], game.State.Map.Hexgrid);
                            // A z of -2 places the line in front of the hex markers and map art,
                            // which sit at z 0.
                            points[pathPoint].z = -2;
                        }
                        vl = new VectorLine("moveLine", new Vector3[points.Length * smoothness + 1], movementMat, 10f, LineType.Continuous);

                        vl.MakeSpline(points, points.Length * smoothness, false);
                        vl.continuousTexture = true;
                        vl.joins = Joins.Weld;
                        vl.Draw3D();
                        if (vl.vectorObject != null)
                        {
                            vl.vectorObject.layer = LayerMask.NameToLayer("Map");
                        }

                        isInitiatingCombat = false;
                        // The flag is cleared first and set when any unit adjacent to the
                        // destination belongs to a faction other than selectedUnit's; a null
                        // selectedUnit leaves it false.
                        foreach (Unit uOther in UnityMain.mapper.game.State.Map.UnitsAdjacent(overHexIndex))
                        {
                           
                            if (uOther != null && selectedUnit != null && uOther.Formation.Faction != selectedUnit.Formation.Faction)
                            {
                                isInitiatingCombat = true;
                            }
                        }
                    }
                    else
                    {
                        // Hovering the selected unit's own hex keeps the current line-of-sight
                        // highlight; hovering any other unreachable hex clears it.
                        if (selectedUnit == null || overHexIndex != selectedUnit.CurrentHex)
                        {
                            HighlightLOSHexes(new List<int>());
                        }
                        isInitiatingCombat = false;
                    }
                }
                else
                {
                    isInitiatingCombat = false;
                }
            }
        }
        else
        {
            HighlightLOSHexes(new List<int>());
            isInitiatingCombat = false;
        }
	}
	#endregion

	/// <summary>
	/// Reads the map configuration, applies per-scenario offsets, sizes the playable collider and
	/// rebuilds every hex marker. Run it before Refresh or any highlight call, since those depend
	/// on mapConfig and markers.
	/// </summary>
	public void Load(string mapConfigFilename) {
		mapConfig = ScriptableObject.CreateInstance<MapConfig>();
		mapConfig.Load(mapConfigFilename);

        // Two scenarios shift the pixel offset and reposition the camera limits, rig and zoom;
        // every other scenario uses the configuration as loaded.
        if (game.State.Scenario.Name == "BestThreeHoursUSA")
        {
            mapConfig.PixelOffset += new Vector2(2367, -1096);

            GameObject.Find("Limit1").transform.position = new Vector3(54, 842, 0);
            GameObject.Find("Limit2").transform.position = new Vector3(2304, -888, 0);

            

            GameObject.Find("Camera Rig").transform.position = new Vector3(1029, -201, -500);
            Camera.main.GetComponent<CameraScript>().MaxZoom = 621;
            Camera.main.orthographicSize = 620;
            Camera.main.GetComponent<CameraScript>().ZoomOut();
        }
        else if (game.State.Scenario.Name == "PickettsCharge")
        {
            Debug.Log("Picketts case!");
            mapConfig.PixelOffset += new Vector2(1304, -343);
            GameObject.Find("Limit1").transform.position = new Vector3(-1050, 1435, 0);
            GameObject.Find("Limit2").transform.position = new Vector3(1050, -475, 0);

            GameObject.Find("Camera Rig").transform.position = new Vector3(-105, 324, -500);
            Camera.main.GetComponent<CameraScript>().MaxZoom = 621;
            Camera.main.orthographicSize = 610;
            Camera.main.GetComponent<CameraScript>().ZoomOut();
        }



        // The map sprite is loaded from Resources under Maps/ using the configured map name.
        mapArt.sprite = Resources.Load<Sprite>("Maps/" + mapConfig.MapName);            
            
		// Example: HexPixelSize (100, 87) and GridSize (10, 7) start at (1000, 609); x loses 100 *
		// 0.25 * 9 = 225 for the overlap of adjacent columns, giving 775; y gains (7 % 2) * 100 *
		// 0.45 = 45, giving 654. An even row count adds nothing to y.
		Vector2 mapSize = new Vector2(mapConfig.HexPixelSize.x * mapConfig.GridSize.x, mapConfig.HexPixelSize.y * mapConfig.GridSize.y);
		mapSize.x -= mapConfig.HexPixelSize.x * 0.25f * (mapConfig.GridSize.x - 1);
        mapSize.y += (mapConfig.GridSize.y % 2) * (mapConfig.HexPixelSize.x * 0.45f);
        mapPlayableArea.size = mapSize;

		// The collider centre is half its size to the right of and half below the pixel offset, so
		// its top-left corner sits at PixelOffset.
		Vector2 offset;
		offset.x = mapPlayableArea.size.x * 0.5f + mapConfig.PixelOffset.x;
		offset.y = -(mapPlayableArea.size.y * 0.5f) + mapConfig.PixelOffset.y;
		mapPlayableArea.center = offset;


        // CLEAR OLD DATA
        foreach (var kvp in this.markers)
            Destroy(kvp.Value.gameObject);
        this.markers.Clear();

        // Objective hexes are gathered into per-faction sets so the loop below can look each hex
        // up without scanning the list.
        var objectives = game.State.Map.Objectives;
        var usaObjectives = new HashSet<int>(objectives.Where(obj => obj.Aspirant == Formation.FactionType.USA)
                                                        .Select(obj => obj.Hex));
        var csaObjectives = new HashSet<int>(objectives.Where(obj => obj.Aspirant == Formation.FactionType.CSA)
                                                        .Select(obj => obj.Hex));

        // Loop over hexes and create Hexmark Prefab objects, add to game and marker arrays.
        // Iterate by index.
        for (int i = 0; i <= game.State.Map.Hexgrid.MaxHexIndex; i++)
        {
			
			Hexmark hexmark = Instantiate( this.hexmark ) as Hexmark;
			hexmark.nr = i;
			hexmark.name = "Hex" + i;
			Vector2 point = PixelForHex( i, game.State.Map.Hexgrid );
			hexmark.transform.position = new Vector3( point.x, point.y, 0.0f );

			// Markers are parented under the Mapper, so their positions follow it.
			hexmark.transform.parent = transform;
			
			markers.Add(i, hexmark);

            var hexTooltip = hexmark.GetComponent<HexTooltip>();
            if (hexTooltip != null)
            {
                // A hex counted for both factions shows as USA, because the USA set is tested
                // first; any hex in neither set is Neutral.
                var aspirant = Formation.FactionType.Neutral;
                if (usaObjectives.Contains(i))
                    aspirant = Formation.FactionType.USA;
                else if (csaObjectives.Contains(i))
                    aspirant = Formation.FactionType.CSA;
                hexTooltip.SetHex(i, game.State.Map.Hexgrid.GetHexType(i), aspirant);
            }
		}
	}

	/// <summary>
	/// Places every unit in play on its current hex, both visually and in the map state, then hands
	/// the state to the BoardSceneController and sets the initial facing.
	/// </summary>
	public void Refresh() {
        if (isRefreshed)
        {
            return;
        }

		formationManager.SetMapper( UnityMain.mapper );

		List<Unit> unitsInPlay = game.State.Map.UnitsInPlay;

		for( int i = 0; i < unitsInPlay.Count; i++ ) {
			Unit u = unitsInPlay[i];

			// The GameObject is created or moved first, then the map state is updated with the
			// same hex without animation.
			MoveUnit( u, UnityMain.mapper.game.State.Map.UnitLocation( u ) );
			game.State.Map.MoveUnitToHexInstantly( u, UnityMain.mapper.game.State.Map.UnitLocation( u ), false );

			// Units not on the board have hex -1 and do not claim ownership of any hex.
			if (u.CurrentHex != -1)
			{
				UnityMain.mapper.game.State.Map.DoChangeOwnershipAction(new ChangeOwnershipAction(u.CurrentHex, u.Formation.Faction));
			}

			u.ResetDamages();
		}

        isRefreshed = true;

		// The controller is looked up afresh here; if the scene has none, the following call
		// throws.
		bsc = FindObjectOfType<BoardSceneController>();
		bsc.SetGameState(UnityMain.mapper.game.State, null);
    
        formationManager.UpdateCombatPreviews();
	
       
		formationManager.ApplyFacing( new Vector2( 0, -1 ), new Vector2( 0, 1 ) );
	}

	/// <summary>
	/// Inverse of PixelForHex: the world point is turned into map pixels and divided by the hex
	/// pixel size to get fractional hex coordinates, which the grid rounds to the nearest hex.
	/// </summary>
	public int HexIndexFromPoint( Vector2 point ) {
		Position position = new Position();
		point = WorldPointToMapPoint(point);
		position.X = point.x / ( mapConfig.HexPixelSize.x * HorizontalOffset );
		position.Y = point.y / ( mapConfig.HexPixelSize.y);

        int hexIndex = -1;
        // Any exception from the grid is logged and turned into -1, which callers treat as no hex
        // under the point.
        try
        {
            hexIndex = game.State.Map.Hexgrid.HexNearestToPosition(position);
        }
        catch (Exception ex)
        {
            Debug.Log("exception: " + ex);
        }
		
		return hexIndex;

	}

	/// <summary>
	/// Gives the world position of a hex's centre. An invalid index returns Vector2.zero directly,
	/// without going through MapPointToWorldPoint.
	/// </summary>
	public Vector2 PixelForHex( int hex, Hexgrid hexgrid ) {
		if( !hexgrid.IsValidHex( hex ) )
			return Vector2.zero;

		Vector2 point = new Vector2();
		Position position = hexgrid.HexPositionFromLocation( hexgrid.HexLocationFromIndex( hex ) );

		// Each part is truncated to whole pixels before the half-hex shift moves the point from
		// the hex's corner to its centre.
		point.x = (int)( mapConfig.HexPixelSize.x * position.X * HorizontalOffset );
		point.y = (int)( mapConfig.HexPixelSize.y * position.Y );

		point.x += (int)( mapConfig.HexPixelSize.x * 0.5f );
		point.y += (int)( mapConfig.HexPixelSize.y * 0.5f );

		return MapPointToWorldPoint( point );
	}

	/// <summary>
	/// Looks up the GameObject for a unit ID and creates it through the formation manager when
	/// missing; created tells the caller whether a new object was made.
	/// </summary>
	public GameObject GetCreateUnit( Unit unit, out bool created ) {

		formationManager.SetMapper( this );

		GameObject CreatedUnit = null;
		created = false;

		// GameObject already created, get it
		units.TryGetValue( unit.ID, out CreatedUnit );

		// Create it if it doesn't already exist...
		if( CreatedUnit == null ) {
			
			// Prefab names take the form "formation commander/unit commander".
			string unitPrefabName = unit.Formation.Commander + "/" + unit.Commander;

            // scale up battalion strength for ai
            bool availableInBombard = unit.Formation.Faction == Formation.FactionType.CSA && game.State.Meta.BetaPlayerType == "a" || unit.Formation.Faction == Formation.FactionType.USA && game.State.Meta.AlphaPlayerType == "a";
            
            
            if (availableInBombard)
            {
                // Only a unit at full starting strength is scaled. Example: strength 5 at
                // difficulty 2 gives 5 + 2 * floor(1.7) = 7; strength 6 at difficulty 2 gives 6 +
                // 2 * 2 = 10, capped to 8.
                if (unit.Strength == unit.StartingStrength)
                {
                    // max is 8
                    unit.StartingStrength = Mathf.Min(unit.Strength + ((GameSetup.Instance().AiDifficulty) * Mathf.FloorToInt(unit.Strength * 0.34f)), 8);
                }
                

                // After scaling, current strength is reset to the starting strength, so an AI unit
                // starts undamaged at the scaled value.
                unit.Strength = unit.StartingStrength;
            }

			GameObject Unit = formationManager.ManageNewUnit( unitPrefabName, unit );
			Unit.transform.parent = UnitParent.transform;
			UnitInfo unitScript = Unit.GetComponent<UnitInfo>();
			unitScript.UnitID = unit.ID;
			unitScript.data = unit;

			// remove and destroy any instance of the unit that currently exists (e.g. this code is not meant to be called by itself)
			if (units.ContainsKey(unit.ID))
				RemoveDestroyUnit(unit);

			// units now owns the new object; RemoveDestroyUnit and the shatter methods are the
			// ones that destroy it and drop the key.
			units.Add( unit.ID, Unit );
			
			created = true;
		}

		return CreatedUnit;
	}

	/// <summary>
	/// Throws when the unit has no entry in units, because it reads through the indexer. During
	/// replays the unit is also taken out of its map hex.
	/// </summary>
	public void RemoveDestroyUnit( Unit unit ) {
		if( UnityMain.RunningReplays )
			UnityMain.Instance.game.State.Map.RemoveUnitFromHex( unit );

		Destroy( units[ unit.ID ] );
		units.Remove( unit.ID );
		formationManager.RemoveManagedUnit( unit.ID );
	}

	/// <summary>
	/// Animates a retreat along a path; passing true skips the path sprites and footstep sounds
	/// that ordinary moves get.
	/// </summary>
	public void RetreatUnit( Unit u, List<int> path, Color col) {
		StartCoroutine( PerformMoveUnit( u, path, col, true ) );
	}

	// implementation method to enforce scaling rule when moving units
	public void MoveUnit( Unit unit, int hexID ) {
		bool instantiated;

		// A freshly created unit is first placed on the hex instantly, so the animated move that
		// follows starts there and not at the prefab's default position.
		GameObject unitGO = GetCreateUnit( unit, out instantiated );
		if( instantiated ) {
			formationManager.MoveUnitInstantly( unit.ID, hexID );
		}
		formationManager.MoveUnit( unit.ID, hexID );
		formationManager.ApplyFacingWhileMoving(unit.ID, unit);
	}

	// base implementation method
	public void MoveUnit( Unit unit, Vector2 location ) {
		bool instantiated;

		GameObject unitGO = GetCreateUnit( unit, out instantiated );

		// The unit is read back from the dictionary, which holds it both when it already existed
		// and when GetCreateUnit just made it. The z of the world position is kept, so only x and
		// y change.
		Transform unitTransform = units[ unit.ID ].transform;

		unitTransform.localPosition = new Vector3( location.x, location.y, unitTransform.position.z );
	}

	/// <summary>
	/// path must hold at least one hex; a new unit is placed on path[0] before the coroutine
	/// animates the move.
	/// </summary>
	public void MoveUnitOnPath( Unit unit, List<int> path, Color color ) {
		bool instantiated;

		GameObject unitGO = GetCreateUnit( unit, out instantiated );

		if( instantiated ) {
			formationManager.MoveUnitInstantly( unit.ID, path[0] );
		}

		StartCoroutine( PerformMoveUnit( unit, path, color, false));
	}

	/// <summary>
	/// Starts a fade on every child, waits four seconds, then destroys them all.
	/// GetComponentsInChildren includes the container's own transform, so the container is
	/// destroyed too.
	/// </summary>
	public IEnumerator FadeMoveHexes(Transform[] hexes)
	{
		foreach( Transform hex in hexes ) {
			if( hex != null ) {
				GameObject hexObj = hex.gameObject;
				StartCoroutine( FadePathHex( hexObj ) );
			}
		}

	    yield return new WaitForSeconds( 4.0f );

		foreach( Transform hex in hexes ) {
			if( hex != null ) {
				Destroy( hex.gameObject );
			}
		}
	}

	/// <summary>
	/// Drops alpha by 0.01 every 0.01 seconds, about 100 steps from fully opaque, and stops early
	/// if the renderer is destroyed.
	/// </summary>
	public IEnumerator FadePathHex(GameObject hex) {

		SpriteRenderer rend = hex.GetComponentInChildren<SpriteRenderer>();

		while( rend != null && rend.color.a > 0.0f ) {
			rend.color = new Color( rend.color.r, rend.color.g, rend.color.b, rend.color.a - 0.01f );
			yield return new WaitForSeconds( 0.01f );
		}
	}

	/// <summary>
	/// Tints every marker whose sprite is not already showing, apart from the unit's own hex, then
	/// forces the available hexes off, so only reachable hexes and the unit's hex stay undimmed.
	/// </summary>
	public void DarkenUnavailableHexes(List<int> available, Unit u)
	{
		int unitLoc = game.State.Map.UnitLocation(u);
		foreach (var hex in markers)
		{
			if (hex.Key != unitLoc && !hex.Value.GetComponent<SpriteRenderer>().enabled)
			{
                hex.Value.Color = UnavailableColor;
				hex.Value.TurnOn();
			}
		}
		foreach(int hex in available)
		{
			if (markers.ContainsKey(hex))
				markers[hex].ForceOff();
		}
	}

	List<int> losHexes = new List<int>();

	/// <summary>
	/// Every hex in the previous list gets one more SwitchLOSTurnedOn call before the new list gets
	/// its call, so passing an empty list undoes the last highlight. The list reference is stored,
	/// not copied, and every hex must have a marker.
	/// </summary>
	void HighlightLOSHexes(List<int> available)
    {
        for (int i = 0; i < losHexes.Count; i++)
        {
            markers[losHexes[i]].SwitchLOSTurnedOn();
        }

        losHexes = available;

        for (int i = 0; i < losHexes.Count; i++)
        {
            markers[losHexes[i]].SwitchLOSTurnedOn();
        }
    }

	/// <summary>
	/// Hides all markers, fades the unit's pending "Available Moves" container, places the unit,
	/// draws the path sprites, then commits the move to the map state and refreshes facing and
	/// combat previews.
	/// </summary>
	public IEnumerator PerformMoveUnit( Unit u, List<int> path, Color col, bool isRetreating) {
		GameObject container = Instantiate(ContainerPrefab) as GameObject;
		foreach(var hex in markers) {
			hex.Value.TurnOff();	
		}

		// The container found by name is the one ShowAvailableMoves created for this unit.
		GameObject oldContainer = GameObject.Find(u.ToString() + " Available Moves");
		if (oldContainer != null)
		{
			StartCoroutine(FadeMoveHexes( oldContainer.GetComponentsInChildren<Transform>() ) );
		}

		container.name = u.ToString() + " Movement";
		GameObject lowMove = (GameObject)Resources.Load("Images/MapFeedback/LowHexMove");
		GameObject highMove = (GameObject)Resources.Load("Images/MapFeedback/HighHexMove");

		if (UnityMain.RunningReplays)
			UnityMain.Instance.game.State.Map.RemoveUnitFromHex(u);

		// The starting hex is queued so CombatView can clear arrows that pointed from it.
		CombatView.removeArrowForHex.Add(path[0]);

		// The index starts at the last entry, so the body runs once, for the destination hex.
		for( int i = path.Count - 1; i < path.Count; i++ ) {
			int hex = path[ i ];

			MoveUnit( u, hex );
 

			if (!isRetreating)
			{
				Vector3 location = PixelForHex(hex, game.State.Map.Hexgrid);
				// Elevation above zero takes the high move sprite and elevation below one the low
				// sprite; each is tinted with the mover's faction path colour.
				if (game.State.Map.Hexgrid.GetHexElevation(hex) > 0)
				{
					GameObject hexObj = (GameObject)Instantiate(highMove, location, this.transform.rotation);
					hexObj.transform.parent = container.transform;
					// Sprites are nudged one pixel right of the hex centre.
					hexObj.transform.position = new Vector3(hexObj.transform.position.x + 1, hexObj.transform.position.y, hexObj.transform.position.z);
					if (u.Formation.Faction == Formation.FactionType.USA)
						hexObj.GetComponentsInChildren<SpriteRenderer>()[0].color = USAPathColor;
					else
						hexObj.GetComponentsInChildren<SpriteRenderer>()[0].color = CSAPathColor;
				}
				else if (game.State.Map.Hexgrid.GetHexElevation(hex) < 1)
				{
					GameObject hexObj = (GameObject)Instantiate(lowMove, location, this.transform.rotation);
					hexObj.transform.parent = container.transform;
					hexObj.transform.position = new Vector3(hexObj.transform.position.x + 1, hexObj.transform.position.y, hexObj.transform.position.z);
					if (u.Formation.Faction == Formation.FactionType.USA)
						hexObj.GetComponentsInChildren<SpriteRenderer>()[0].color = USAPathColor;
					else
						hexObj.GetComponentsInChildren<SpriteRenderer>()[0].color = CSAPathColor;

				}

				UserSettings settings = UserSettings.Instance();

				if (settings.SoundEffectsEnabled)
				{
					HexType hexType = game.State.Map.Hexgrid.GetHexType(hex);
					// Grass is the default footstep, and each later match overrides it. For
					// example a Woods hex ends with "_Forest" and a BigRoundTop hex with
					// "_Pavement".
					string hexString = "_Grass";
					// INFANTRY
					// Clear
					if (hexType == HexType.Clear)
					{
						hexString = "_Grass";
					}
					// Forest
					if (hexType == HexType.Forest || hexType == HexType.Woods) 
					{
						hexString = "_Forest";
					}
					// Marsh
					if (hexType == HexType.Marsh)
					{
						hexString = "_Marsh";
					}
					// Rough
					if (hexType == HexType.Rough) 
					{
						hexString = "_Gravel";
					}
					// Town
					if (hexType == HexType.Town || hexType == HexType.BigRoundTop)
					{
						hexString = "_Pavement";
					}
				   
					FMOD_StudioSystem.instance.PlayOneShot("event:/MoveUnitShort/Infantry" + hexString, location);
					if (i < path.Count - 1)
					{
						HexsideType hst = game.State.Map.Hexgrid.GetHexside(new Hexside(hex,path[i + 1]));
						if (hst == HexsideType.Creek || hst == HexsideType.River || hst == HexsideType.Stream
							|| hst == HexsideType.StreamFord || hst == HexsideType.CreekFord || hst == HexsideType.RiverFord)
						{
							FMOD_StudioSystem.instance.PlayOneShot("event:/MoveUnitShort/Infantry_Water", location);
						}
						if (hst == HexsideType.Road)
						{
							FMOD_StudioSystem.instance.PlayOneShot("event:/MoveUnitShort/Infantry_Pavement", location);
						}
						if (hst == HexsideType.Trail)
						{
							FMOD_StudioSystem.instance.PlayOneShot("event:/MoveUnitShort/Infantry_Gravel", location);
						}
					}
				}
			}
			


			// Each step waits a quarter second before the next one.
			yield return new WaitForSeconds(0.25f);
		}
		if (!isRetreating)
		{
			StartCoroutine(FadeMoveHexes( container.GetComponentsInChildren<Transform>() ));
		}

		formationManager.ApplyFacing( new Vector2( 0, -1 ), new Vector2( 0, 1 ) );

        // A unit that just rallied is not moved in the map state here. A unit off the board (-1)
        // whose destination is a reinforcement hex is also left for other code to place.
        if (!u.justRallied)
        {
            if (u.CurrentHex != -1 || !UnityMain.Instance.game.State.Map.IsReinforceHex(path[path.Count - 1]))
            {
                game.State.Map.MoveUnitToHexInstantly(u, path[path.Count - 1], true);
            }
        }
		
		// Replays rebuild occupancy and hex ownership here, since replayed moves do not go through
		// the usual game actions.
		if (UnityMain.RunningReplays)
		{
			UnityMain.Instance.game.State.Map.AddUnitToHex(u);
			UnityMain.mapper.game.State.Map.DoChangeOwnershipAction(new ChangeOwnershipAction(path[path.Count - 1], u.Formation.Faction));
		}

        formationManager.UpdateCombatPreviews();
		formationManager.SetUnitsReadyToMove();
    }

	/// <summary>
	/// Pops one retreat mark and two highlights, matching what one HighlightAttackerRetreating call
	/// pushed. The first highlight popped is the retreat sprite itself, which is also the mark just
	/// destroyed.
	/// </summary>
	public void UndoAttackerRetreatingHighlight()
    {
       
        if (toRetreatMarks.Count > 0)
        {
            GameObject retreattoRemove = toRetreatMarks[toRetreatMarks.Count - 1];
            toRetreatMarks.RemoveAt(toRetreatMarks.Count - 1);
            Destroy(retreattoRemove);

            GameObject retreatHighlightToRemove = toRetreatHighlights[toRetreatHighlights.Count - 1];
            toRetreatHighlights.RemoveAt(toRetreatHighlights.Count - 1);
            Destroy(retreatHighlightToRemove);

            retreatHighlightToRemove = toRetreatHighlights[toRetreatHighlights.Count - 1];
            toRetreatHighlights.RemoveAt(toRetreatHighlights.Count - 1);
            Destroy(retreatHighlightToRemove);
        }
    }

    /// <summary>
    /// Angle from hex1 toward hex2 plus 90 degrees. Example: hex2 straight to the right gives
    /// atan2(0, 1) = 0, so the rotation is 90 degrees about z.
    /// </summary>
    Quaternion AdvanceRotation(int hex1, int hex2)
    {
        Vector3 pos = PixelForHex(hex1, game.State.Map.Hexgrid);
        Vector3 hostilePos = PixelForHex(hex2, game.State.Map.Hexgrid);
        Vector3 difference = hostilePos - pos;
        difference.Normalize();

        float rot_z = Mathf.Atan2(difference.y, difference.x) * Mathf.Rad2Deg;
        Quaternion spriteRotation = Quaternion.Euler(0.0f, 0.0f, rot_z + 90);
        return spriteRotation;
    }

    /// <summary>
    /// Calls SetHostileHexes to refresh the unit's hostile hexes, averages their pixel positions
    /// and points from the unit toward that average, plus 90 degrees.
    /// </summary>
    Quaternion RetreatRotation(Unit u)
    {    
        Vector3 pos = PixelForHex(game.State.Map.UnitLocation(u), game.State.Map.Hexgrid);
        Vector2 avgHostilePos = new Vector2();
        UnityMain.mapper.game.State.Map.SetHostileHexes(u);
        foreach (int h in u.HostileHexes)
        {
            avgHostilePos += PixelForHex(h, game.State.Map.Hexgrid);
        }
        // With no hostile hexes the count is zero, so the average and the angle derived from it
        // are not finite numbers.
        avgHostilePos /= u.HostileHexes.Count;
        Vector3 difference = avgHostilePos - (Vector2)pos;
        difference.Normalize();

        float rot_z = Mathf.Atan2(difference.y, difference.x) * Mathf.Rad2Deg;
        Quaternion spriteRotation = Quaternion.Euler(0.0f, 0.0f, rot_z + 90);
        return spriteRotation;
    }

    /// <summary>
    /// Puts a retreat arrow and a white hex on the unit's hex. The arrow goes into both lists, and
    /// the white hex comes before it in toRetreatHighlights.
    /// </summary>
    public void HighlightAttackerRetreating(Unit u)
    {
        GameObject loadedSprite = (GameObject)Resources.Load("Images/MapFeedback/IsRetreating");

        Vector3 location = PixelForHex(game.State.Map.UnitLocation(u), game.State.Map.Hexgrid);

        GameObject retreatSprite = (GameObject)Instantiate(loadedSprite, location, Quaternion.identity);
        retreatSprite.transform.FindChild("Arrow").rotation = RetreatRotation(u);

        GameObject loadedSpriteHex = (GameObject)Resources.Load("Prefabs/White Hex");

        GameObject hexSprite = (GameObject)Instantiate(loadedSpriteHex, location, Quaternion.identity);

        toRetreatMarks.Add(retreatSprite);
        toRetreatHighlights.Add(hexSprite);
        toRetreatHighlights.Add(retreatSprite);
    }

    /// <summary>
    /// Each stored object is destroyed and the map emptied, after which combat previews are
    /// rebuilt.
    /// </summary>
    public void ResetCombatArrows()
    {
        foreach (KeyValuePair<Tuple, GameObject> sprite in combatArrows)
        {
            Destroy(sprite.Value);
        }
        combatArrows.Clear();
        formationManager.UpdateCombatPreviews();
    }

    public void RemoveArrowForHex(int hex)
    {
        // The matches are copied to an array first, so entries can be removed from the dictionary
        // while looping over them.
        var arrowsToDestroy = combatArrows.Where(arrow => arrow.Key.Hex1 == hex || arrow.Key.Hex2 == hex).ToArray();

        foreach (var arrow in arrowsToDestroy)
        {
            Destroy(arrow.Value);
            combatArrows.Remove(arrow.Key);
        }
    }

    /// <summary>
    /// An approach arrow is skipped when any arrow already exists for the pair. A first ordinary
    /// attack creates an arrow, a second one is merged into it, and any later one is ignored.
    /// </summary>
    public void ShowCombatArrow(Formation.FactionType attackerFaction, int attackerHex, int defenderHex, int hits, bool isApproach)
    {
        if (isApproach)
            if (combatArrows.ContainsKey(new Tuple(attackerHex, defenderHex, true)) || combatArrows.ContainsKey(new Tuple(attackerHex, defenderHex, false)))
                return;

        if (!isApproach && combatArrows.ContainsKey(new Tuple(attackerHex, defenderHex, true)))
        {
                return;
        }

        GameObject loadedSprite = null;

        // Merging adds the hits to the existing arrow and registers the same object under the true
        // key, so both keys point at one GameObject.
        if (!isApproach && combatArrows.ContainsKey(new Tuple(attackerHex, defenderHex, false)))
        {
            loadedSprite = combatArrows[new Tuple(attackerHex, defenderHex, false)];
            loadedSprite.GetComponent<AttackArrow>().AddAttack(hits);
            loadedSprite.GetComponent<AttackArrow>().AddSecondAttackArrow();
            combatArrows.Add(new Tuple(attackerHex, defenderHex, true), loadedSprite);
            return;
        }
        else
        {
            Hexside side = new Hexside(attackerHex, defenderHex);
            Vector3 location = PixelForHex(attackerHex, game.State.Map.Hexgrid);

            // The sprite turns in 60-degree steps from the neighbour index. Example: index 2 gives
            // (2 + 5) * 60 = 420, the same as 60 degrees.
            float rot_z = (UnityMain.mapper.game.State.Map.Hexgrid.HexNeighborIndex(attackerHex, defenderHex) + 5) * 60;
            Quaternion spriteRotation = Quaternion.Euler(0.0f, 0.0f, rot_z);
            // The arrow is placed one unit nearer the camera than the attacker's hex centre.
            GameObject loadedSpriteHex = (GameObject)Resources.Load("AttackArrow");
            loadedSprite = (GameObject)Instantiate(loadedSpriteHex, location + new Vector3(0f, 0f, -1f), spriteRotation);
            var attackArrow = loadedSprite.GetComponent<AttackArrow>();

            if (attackerFaction == Formation.FactionType.USA)
                attackArrow.SetColor(new Color(.09019608f, .32941177f, .5058824f, .7058824f));
            else
                attackArrow.SetColor(new Color(.56078434f, .19215687f, .19607843f, .7058824f));
            loadedSprite.GetComponent<AttackArrow>().SetAttack(hits);                           
            combatArrows.Add(new Tuple(attackerHex, defenderHex, isApproach), loadedSprite);
        }
    }

	/// <summary>
	/// Places one thorn sprite per attacker and defender hexside, rotated the same way as combat
	/// arrows, with the hit count shown as an image named by the number.
	/// </summary>
	public void ShowApproachFireAttack(Formation.FactionType attackerFaction, int attackerHex, int defenderHex, int hits) 
	{
		Hexside side = new Hexside(attackerHex, defenderHex);

        if (approachFireThorns.ContainsKey(side))
            return;

        // An existing thorn with the same Hex1 and Hex2 only gets its number image swapped to the
        // new hit count.
        foreach (var kvp in approachFireThorns)
        {
            if (kvp.Key.Hex1 == side.Hex1 && kvp.Key.Hex2 == side.Hex2)
            {
                kvp.Value.GetComponentInChildren<SpriteRenderer>().sprite = Resources.Load<Sprite>("Images/" + hits.ToString());
                return;
            } 

        }
        GameObject loadedSprite = (GameObject)Resources.Load("Prefabs/Approach Attacks");

        Vector3 location = PixelForHex(attackerHex, game.State.Map.Hexgrid);

        float rot_z = (UnityMain.mapper.game.State.Map.Hexgrid.HexNeighborIndex(attackerHex, defenderHex) + 5) * 60;
        Quaternion spriteRotation = Quaternion.Euler(0.0f, 0.0f, rot_z);

        GameObject thornSprite = (GameObject)Instantiate(loadedSprite, location, spriteRotation);
        approachFireThorns.Add(side, thornSprite);
        SpriteRenderer sprite = thornSprite.GetComponentInChildren<SpriteRenderer>();
        if (attackerFaction == Formation.FactionType.USA)
            sprite.color = new Color(.09019608f, .32941177f, .5058824f, .7058824f);
        else
            sprite.color = new Color(.56078434f, .19215687f, .19607843f, .7058824f);
        sprite.sprite = Resources.Load<Sprite>("Images/" + hits.ToString());
	}

    /// <summary>
    /// Works on a copy, so entries can be dropped while the original dictionary is still being
    /// enumerated; the copy then replaces it.
    /// </summary>
    public void RemoveApproachFireThornsForHex(int hex)
    {
        Dictionary<Hexside, GameObject> temp = new Dictionary<Hexside, GameObject>(approachFireThorns);
        foreach (KeyValuePair<Hexside, GameObject> thorn in approachFireThorns)
        {
            if (thorn.Key.Hex1 == hex || thorn.Key.Hex2 == hex)
            {
                Destroy(thorn.Value);
                temp.Remove(thorn.Key);
            }
        }
        approachFireThorns = temp;
    }

    /// <summary>
    /// Only the ordered pair (hex1, hex2) matches, not the reverse pair.
    /// </summary>
    public void RemoveApproachFireThornsForHexside(int hex1, int hex2)
    {
        foreach (KeyValuePair<Hexside, GameObject> thorn in approachFireThorns)
        {
            if (thorn.Key.Hex1 == hex1 && thorn.Key.Hex2 == hex2)
            {
                Destroy(thorn.Value);
                // Returning right after the removal keeps the loop from stepping on in a
                // dictionary that has just changed.
                approachFireThorns.Remove(thorn.Key);
                return;
            }
        }
    }


    public void RemoveRetreatHighlights()
    {
        foreach (GameObject retreat in toRetreatMarks)
        {
            Destroy(retreat);
        }
        foreach (GameObject hex in toRetreatHighlights)
        {
            Destroy(hex);
        }
    }

    public void UndoUnitSelectedToBombardWith()
    {
        foreach (GameObject loadedSprite in canBombardMarks)
        {
            Destroy(loadedSprite);
        }
    }

    /// <summary>
    /// Destroys every object tagged "Movement" except this unit's own "Available Moves" container.
    /// </summary>
    public void RemoveUnitMovementHighlight(Unit u)
    {
        GameObject[] container = GameObject.FindGameObjectsWithTag("Movement");
        foreach (GameObject entry in container)
        {
            if (entry.name != u.ToString() + " Available Moves")
            {
                Destroy(entry);
            }
        }
    }

    public void RemoveBombardHighlights()
    {
        foreach (GameObject loadedSprite in willBombardMarks)
        {
            Destroy(loadedSprite);
        }
        foreach (GameObject loadedSprite in canBombardMarks)
        {
            Destroy(loadedSprite);
        }
    }

    public void RemoveCanBombardHighlights()
    {
        foreach (GameObject loadedSprite in canBombardMarks)
            Destroy(loadedSprite);
    }
    public void RemoveWillBombardHighlights()
    {
        foreach (GameObject loadedSprite in willBombardMarks)
            Destroy(loadedSprite);
    }

    /// <summary>
    /// Removes the most recent will-bombard mark first, undoing the selections in reverse order.
    /// </summary>
    public void RemoveLastWillBombardHighlight()
    {
        if (willBombardMarks.Count > 0)
        {
            Destroy(willBombardMarks[willBombardMarks.Count-1]);
            willBombardMarks.RemoveAt(willBombardMarks.Count - 1);
        }
    }

	// marks the given hexes as ones that can be bombarded
	public void HighlightBombardableUnits(List<int> hexes)
	{
        // Each mark sits at z -2, in front of the hex markers.
        GameObject loadedSprite = (GameObject)Resources.Load("Images/MapFeedback/CanBeBombarded");

        // place prefabs
        foreach(int hex in hexes)
        {
            Vector3 location = PixelForHex(hex, game.State.Map.Hexgrid);
            location.z = -2;
            GameObject hexObj = (GameObject)Instantiate(loadedSprite, location, this.transform.rotation);
         
            canBombardMarks.Add(hexObj);
        }
	}

	/// <summary>
	/// A null unit is ignored. Otherwise the can-bombard marks are destroyed and a will-bombard
	/// mark is placed on the unit's hex.
	/// </summary>
	public void HighlightUnitToBombard(Unit u) {
        if (u == null) {
            return;
        }
        foreach (GameObject loadedSprite in canBombardMarks) {
                Destroy(loadedSprite);
        }
        GameObject loadedSprite2 = (GameObject)Resources.Load("Images/MapFeedback/WillBeBombarded");

        Vector3 location = PixelForHex(game.State.Map.UnitLocation(u), game.State.Map.Hexgrid);
        location.z = -2;
        bool found = false;
        // A mark already at exactly this position counts as a duplicate, so choosing the same unit
        // twice adds one mark.
        foreach (GameObject arrowSprite in willBombardMarks)
        {
            if (arrowSprite != null && arrowSprite.transform.position == location)
            {
                found = true;
            }
        }
        if (!found)
        {
            GameObject hexObj = (GameObject)Instantiate(loadedSprite2, location, this.transform.rotation);

            willBombardMarks.Add(hexObj);
        }
	}

    /// <summary>
    /// Invalid hexes are ignored; a valid one starts the fade-in and fade-out marker at its centre.
    /// </summary>
    public void UnitRetreated(Unit u, int hex)
    {
        if (game.State.Map.Hexgrid.IsValidHex(hex))
        {
            Vector2 location = PixelForHex(hex, game.State.Map.Hexgrid);
            StartCoroutine(PerformUnitRetreated(u, location));
        }
    }

    // fades a retreat marker in and out at the given location
    public IEnumerator PerformUnitRetreated(Unit u, Vector2 location)
    {
        GameObject loadedSprite = (GameObject)Resources.Load("Images/MapFeedback/UnitRetreated");
        GameObject retreatSprite = (GameObject)Instantiate(loadedSprite, location, this.transform.rotation);

        SpriteRenderer rend = retreatSprite.GetComponentInChildren<SpriteRenderer>();
        // The marker starts invisible and rises by 0.01 every 0.01 seconds to 0.8, about 80 steps,
        // then falls back the same way before it is destroyed.
        rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, 0.0f);

        while (rend.color.a < 0.8f)
        {
            if (rend != null)
            {
                rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a + 0.01f);
                yield return new WaitForSeconds(0.01f);
            }
        }

        while (rend.color.a > 0.0f)
        {
            if (rend != null)
            {
                rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a - 0.01f);
                yield return new WaitForSeconds(0.01f);
            }
        }

        Destroy(retreatSprite);
        yield return new WaitForSeconds(0.0f);
    }

    public void UnitAdvancing(Unit u, int targetHex, int originalHex)
    {
        if (game.State.Map.Hexgrid.IsValidHex(targetHex))
        {
            Vector2 targetLocation = PixelForHex(targetHex, game.State.Map.Hexgrid);
            Vector2 originalLocation = PixelForHex(originalHex, game.State.Map.Hexgrid);
        }
    }

    /// <summary>
    /// Places an advance marker at the original location, rotated toward the target minus 90
    /// degrees; the marker is left in the scene.
    /// </summary>
    public IEnumerator ShowUnitAdvance(Unit u, Vector2 targetLocation, Vector2 originalLocation)
    {
        GameObject loadedSprite = (GameObject)Resources.Load("Images/MapFeedback/AdvanceObj");

        Vector3 diff = targetLocation - originalLocation;
        diff.Normalize();

        float rot_z = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
        Quaternion spriteRotation = Quaternion.Euler(0.0f, 0.0f, rot_z - 90);

        GameObject advanceSprite = (GameObject)Instantiate(loadedSprite, originalLocation, spriteRotation);
        yield return new WaitForSeconds(0.0f);
    }

    /// <summary>
    /// Always reports success; the file name is not read.
    /// </summary>
    public bool Initialize(string mapFilename)
    {
        return true;
    }

    /// <summary>
    /// Keeps the marker's RGB and sets alpha to 0.75 so the hex stands out more than the 0.25
    /// faction tint.
    /// </summary>
    public void UpdateHexHighlightForSelect(int hex, Unit u)
    {
        if (markers.ContainsKey(hex))
        {
            Color oldColor = markers[hex].Color;
            markers[hex].Color = new Color(oldColor.r, oldColor.g, oldColor.b, 0.75f);
        }
    }

	public void HighlightHexUnderPoint(Vector2 point, Color color) {
		int hexIndex = HexIndexFromPoint( point );
        // A point off the grid gives -1, which has no marker, so nothing is lit.
        if (markers.ContainsKey(hexIndex))
        {
            markers[hexIndex].Color = color;
            markers[hexIndex].TurnOn();
        }
	}

	public void HighlightHexForSelect( int hex, Unit u ) {
        // we allow the player to rally this turn on the same hex we came off of this turn
        if (hex == -1 && u.justRallied)
        {
            // A unit that rallied and has no hex yet takes the first legal rally placement, when
            // there is one.
            List<int> rallyHexes = game.State.Map.GetLegalRallyPlacements(u);
            if (rallyHexes != null)
            {
                hex = rallyHexes[0];
            }
        }

        
        // With no starting hexes the method returns without lighting anything; the fallback list
        // is fetched but not used.
        var hexes = game.State.Map.GetStartingHexList(u, false);
        if (hexes == null || hexes.Count == 0)
        {
            BoardSceneController controller = FindObjectOfType<BoardSceneController>();
            List<int> fallbackHexes = game.State.Map.GetStartingHexList(u, true);
            return;
        }

        // hex is reassigned to the first starting hex, so that hex is the one tinted in the unit's
        // faction colour.
        hex = game.State.Map.GetStartingHexList(u, false)[0];
		if (hex != -1 && markers.ContainsKey( hex ) ) {
            if (u.Formation.Faction == Formation.FactionType.CSA)
            {
                    markers[hex].Color = CSAColor;
                    markers[hex].TurnOn();
            }
            else
            {
                    markers[hex].Color = USAColor;
                    markers[hex].TurnOn();
            }
		} else {

            UnityEngine.Debug.LogError("Error: there is no hex " + hex + " for unit: " + u.Commander);
            return;
        }        
	}

	public void FlashHex( List<int> hexes, Color color ) {
		StartCoroutine( FlashHexes( hexes, color ) );
	}

	/// <summary>
	/// Waits 0.3 seconds, then recolours and flashes each hex that has a marker; unknown indexes
	/// are skipped.
	/// </summary>
	public IEnumerator FlashHexes( List<int> hexes, Color color ) {
		yield return new WaitForSeconds( 0.3f );

		foreach(int hex in hexes) {
			if( markers.ContainsKey( hex ) ) {
				markers[ hex ].Color = color;
				markers[hex].Flash();
			}
		}
	}

	public void ShowAvailableHexes( Unit u, List<int> hexes ) {
        StartCoroutine( ShowAvailableMoves( u, hexes ) );
    }
    
	/// <summary>
	/// After a 0.2 second delay this builds a container of tinted high or low hex sprites for every
	/// reachable hex, and records the unit as selectedUnit for Update's previews.
	/// </summary>
	public IEnumerator ShowAvailableMoves( Unit u, List<int> hexes ) {
		yield return new WaitForSeconds( 0.2f );
                    
		// A container with this unit's name means the moves are already shown, so nothing is built
		// twice.
		if( GameObject.Find(u.ToString() + " Available Moves") != null )
            yield break;

		selectedUnit = u;

		GameObject container = Instantiate(ContainerPrefab) as GameObject;

		// The tag lets RemoveUnitMovementHighlight find the container, and the name lets
		// PerformMoveUnit fade it when the unit moves.
		container.tag = "Movement";

		container.name = u.ToString() + " Available Moves";
		GameObject highHex = (GameObject)Resources.Load("Images/MapFeedback/HighHex");
		GameObject lowHex = (GameObject)Resources.Load("Images/MapFeedback/LowHex");

		foreach (int hex in hexes) {
			GameObject hexObj = null;

            Vector3 location = PixelForHex(hex, game.State.Map.Hexgrid);
			if (UnityMain.mapper.game.State.Map.Hexgrid.GetHexElevation(hex) > 0) {

				hexObj = (GameObject)Instantiate(highHex, location, this.transform.rotation);
				
				if (u.Formation.Faction == Formation.FactionType.USA)
					hexObj.GetComponentInChildren<SpriteRenderer>().color = USAPathColor;
				else
					hexObj.GetComponentInChildren<SpriteRenderer>().color = CSAPathColor;
				hexObj.transform.parent = container.transform;
			} else if (UnityMain.mapper.game.State.Map.Hexgrid.GetHexElevation(hex) < 1) {

				hexObj = (GameObject)Instantiate( lowHex, location, this.transform.rotation );

				if (u.Formation.Faction == Formation.FactionType.USA)
					hexObj.GetComponentInChildren<SpriteRenderer>().color = USAPathColor;
				else
					hexObj.GetComponentInChildren<SpriteRenderer>().color = CSAPathColor;
				hexObj.transform.parent = container.transform;
			}
		}
	}

	public void PulseHex(List<int> hexes, bool strong, Color color) {
		StartCoroutine(PulseHexes(hexes, strong, color));
	}

    /// <summary>
    /// Only hexes that have markers get an arrow, each pointing from that hex toward the unit's
    /// current hex; the arrows are kept until RemoveHighlights.
    /// </summary>
    public void AdvanceinHexes(List<int> hexes, Unit u)
    {
        foreach (var hex in markers)
        {
            if (hexes.Contains(hex.Key))
            {               
                        int location = hex.Key;
                        GameObject loadedSprite = (GameObject)Resources.Load("Images/MapFeedback/IsAdvancing");

                        Vector3 locationPixel = new Vector3(PixelForHex(location, game.State.Map.Hexgrid).x, PixelForHex(location, game.State.Map.Hexgrid).y, 0);

                        GameObject advanceSprite = (GameObject)Instantiate(loadedSprite, locationPixel, Quaternion.identity);
                        advanceSprite.transform.FindChild("Arrow").rotation = AdvanceRotation(location, u.CurrentHex);
                        advanceArrows.Add(advanceSprite);
            }
        }
    }

    /// <summary>
    ///     Highlights the list of passed in hexes with the specified color, using a high or low indicator
    /// </summary>
    /// <param name="hexes">List of hexes to light up. This is usually the hexes displaying arrows</param>
    public IEnumerator PulseHexes(List<int> hexes, bool strong, Color color) {
		// After 0.3 seconds each listed hex is recoloured; strong picks the high indicator and
		// otherwise the low one.
		yield return new WaitForSeconds(0.3f);		
		foreach (var kvp in markers)
		{
            if ( hexes.Contains(kvp.Key)) {
				kvp.Value.Color = color;
				if( strong )
					kvp.Value.HighIndicator();
				else
					kvp.Value.LowIndicator();
			}
		}
	}

	/// <summary>
	/// Turns every marker off and destroys the advance arrows, emptying their list.
	/// </summary>
	public void RemoveHighlights() {
        foreach (var kvp in markers)
        {
			kvp.Value.TurnOff();
		}        

        foreach (GameObject arrow in advanceArrows)
        {
            Destroy(arrow);
        }
        advanceArrows.Clear();
    }

	public void RemoveHighlight(int hex)
	{
		if (markers.ContainsKey(hex))
			markers[hex].TurnOff();
	}

	/// <summary>
	/// Waits zero seconds, which delays the turn-off to a later frame, then turns every marker off.
	/// </summary>
	public IEnumerator RemoveAll()
	{
		yield return new WaitForSeconds(0.0f);

		foreach (var kvp in markers)
		{
			kvp.Value.TurnOff();
        }
	}

	/// <summary>
	/// Subtracts the pixel offset, truncated to whole pixels, and flips y so map rows grow
	/// downward. Example: offset (100, 50) and world point (300, -150) give map point (200, 200).
	/// </summary>
	public Vector2 WorldPointToMapPoint( Vector2 worldPoint ) {
		Vector2 mapPoint = new Vector2( worldPoint.x, worldPoint.y );
		mapPoint.y -= (int)mapConfig.PixelOffset.y;
		mapPoint.y = -mapPoint.y;
		mapPoint.x -= (int)mapConfig.PixelOffset.x;
		return mapPoint;
	}

	/// <summary>
	/// Exact inverse of WorldPointToMapPoint. Example: map point (200, 200) with offset (100, 50)
	/// gives world point (300, -150).
	/// </summary>
	public Vector2 MapPointToWorldPoint( Vector2 mapPoint ) {
		Vector2 worldPoint = new Vector2( mapPoint.x, mapPoint.y );
		worldPoint.x += (int)mapConfig.PixelOffset.x;
		worldPoint.y = -worldPoint.y;
		worldPoint.y += (int)mapConfig.PixelOffset.y;
		return worldPoint;
	}

	// shattering methods

	public void RemoveShatterUnit( Unit unit ) {				
		if( units.ContainsKey( unit.ID ) )
			Destroy( units[ unit.ID ] );

		units.Remove( unit.ID );
		formationManager.RemoveManagedUnit( unit.ID );

        StartCoroutine( DestroyShatteredUnit( unit ) );
	}

	/// <summary>
	/// After one second, any object stored again under the unit's ID is destroyed, then facing and
	/// combat previews are refreshed to match the board without the unit.
	/// </summary>
	public IEnumerator DestroyShatteredUnit( Unit unit ) {
		yield return new WaitForSeconds( 1.0f );

		if( units.ContainsKey( unit.ID ) )
			Destroy( units[ unit.ID ] );

        formationManager.ApplyFacing( new Vector2( 0, -1 ), new Vector2( 0, 1 ) );
        formationManager.UpdateCombatPreviews();
		units.Remove( unit.ID );
	}
}
