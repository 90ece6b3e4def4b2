/*
 * Keeps one PipSet per unit on the map and decides how each one is laid out and turned. Units are
 * created as children of this object at hex 0 and are then moved by hex ID. MoveUnit records the
 * previous hex so that ApplyFacingWhileMoving can point a unit along its last step. ApplyFacing
 * rescans the shared pipsets list in several passes: it marks occupied hexes, counts each
 * faction's units bordering empty hexes, orders units by that result, and tries three pip layouts
 * in six rotations for each unit. SetMapper must run before unit creation, moves or ApplyFacing,
 * because these reach the map and the prefab through the mapper field.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using veltatia;


public class FormationManager : MonoBehaviour
{
    public MapSceneController mapSceneController;
    public List<Sprite> UnitSprites = new List<Sprite>();
    /// <summary>
    /// Filled in Awake and keyed by sprite name. Two sprites with the same name make Dictionary.Add
    /// throw.
    /// </summary>
    private Dictionary<string, Sprite> spriteAtlasLUT = new Dictionary<string, Sprite>();
    private UserSettings settings;
    private bool showingCombatPreviews;
    private bool[] testsActive = new bool [6];
    private Mapper mapper;
    public static bool RefreshCombatAfterReplays = false;

    /// <summary>
    /// Per-faction facing vectors used by scoreUnitWithSetup. Only their direction matters, because
    /// they are normalized before use. Awake sets them to +y for USA and -y for CSA.
    /// </summary>
    private Vector2 usaSide;
    private Vector2 csaSide;

    private List<PipSet> pipsets;
    /// <summary>
    /// Scratch record for one hex during ApplyFacing. owner is the faction of the first unit found
    /// on the hex, or Neutral for an empty neighbor. The two counters tally how many units of each
    /// faction border an empty hex. neighborHexID holds HexNeighbor results by direction index 0 to
    /// 5, and entries of -1 are skipped when scoring.
    /// </summary>
    private struct HexData { public int hexID; public int usaZOC; public int csaZOC; public Formation.FactionType owner; public int[] neighborHexID; }



    void Awake()
    {

        settings = UserSettings.Instance();

        foreach (Sprite sprite in UnitSprites)
        {
            spriteAtlasLUT.Add(sprite.name, sprite);
        }

        pipsets = new List<PipSet>();

        for (int i = 0; i < testsActive.Length; i++) { testsActive[i] = false; }
        usaSide = new Vector2(0, 0.1f);
        csaSide = new Vector2(0, -0.1f );
    }

    void Update()
    {
        // Compares against the last applied value, so previews refresh only when the setting flips
        // rather than every frame.
        if ( settings.CombatPreviewEnabled != showingCombatPreviews)
        {
            showingCombatPreviews = settings.CombatPreviewEnabled;
            UpdateCombatPreviews();
        }

        // Any code can raise this static flag. It is cleared here and the refresh is delayed half
        // a second. Invoke finds the method by its name string, so renaming UpdateCombatPreviews
        // would silently break this call.
        if (RefreshCombatAfterReplays == true)
        {
            RefreshCombatAfterReplays = false;
            Invoke("UpdateCombatPreviews", 0.5f );
        }
    }

    public void SetMapper ( Mapper aMapper )
    {
        this.mapper = aMapper;
    }

    /// <summary>
    /// Returns the dictionary itself rather than a copy, so changes made by callers show up here.
    /// </summary>
    public Dictionary<string, Sprite> GetUnitSpriteAtlas()
    {
        return spriteAtlasLUT;
    }

    /// <summary>
    /// Stores the new facing vectors that scoring reads, then reruns the full layout pass for every
    /// unit.
    /// </summary>
    public void ApplyFacing(Vector2 usa, Vector2 csa)
    {
        usaSide = usa;
        csaSide = csa;
        ApplyFacing();
    }

    public void ApplyFacing()
    {
        Dictionary<int, List<int>> legacyUnitIDToZOCs = new Dictionary<int, List<int>>();
        Dictionary<int, HexData> visitedHexes = new Dictionary<int, HexData>();

        // First pass: every unit on a valid hex marks that hex as owned by its faction. When
        // several units share a hex, the first one in list order sets the owner.
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (visitedHexes.ContainsKey(pipsets[i].CurrentLoc)) { continue; }
            if (!UnityMain.mapper.game.State.Map.Hexgrid.IsValidHex(pipsets[i].CurrentLoc)) { continue; }
            HexData hd = new HexData();
            hd.hexID = pipsets[i].CurrentLoc;
            hd.csaZOC = 0;
            hd.usaZOC = 0;
            hd.owner = pipsets[i].faction;
            hd.neighborHexID = new int[6];
            for (int j = 0; j < 6; j++) { hd.neighborHexID[j] = this.mapper.game.State.Map.Hexgrid.HexNeighbor(hd.hexID, j); }

            visitedHexes.Add(hd.hexID, hd);
        }
        // Second pass: each hex adjacent to a unit gets a HexData, reused if one exists, and is
        // added to that unit's zocs list. Only empty (Neutral) hexes gain counts, so an empty hex
        // next to two USA units and one CSA unit ends with usaZOC 2 and csaZOC 1.
        for (int i = 0; i < pipsets.Count; i++)
        {
            int centerHexID = pipsets[i].CurrentLoc;
            List<int> zocs = new List<int>();
            foreach (int j in mapper.game.State.Map.Hexgrid.HexesWithinRange(centerHexID, 1))
            {
                if (j == centerHexID) { continue; }
                HexData hd;

                if (!visitedHexes.TryGetValue(j, out hd))
                {
                    hd = new HexData();
                    hd.hexID = j;
                    hd.csaZOC = 0;
                    hd.usaZOC = 0;
                    hd.owner = Formation.FactionType.Neutral;
                    hd.neighborHexID = new int[6];
                    for (int k = 0; k < 6; k++) { hd.neighborHexID[k] = mapper.game.State.Map.Hexgrid.HexNeighbor(hd.hexID, k); }
                }
                else
                {
                    // HexData is a struct, so changes are made on a copy. Removing the entry here
                    // lets the Add below store the updated copy without a duplicate-key exception.
                    visitedHexes.Remove(j);
                }
                if (hd.owner == Formation.FactionType.Neutral)
                {
                    if (pipsets[i].faction == Formation.FactionType.USA) { hd.usaZOC++; }
                    if (pipsets[i].faction == Formation.FactionType.CSA) { hd.csaZOC++; }
                }
                visitedHexes.Add(j, hd);
                zocs.Add(j);
            }
            // Add throws if two pipsets share a unitID.
            legacyUnitIDToZOCs.Add(pipsets[i].unitID, zocs);
        }

        // Third pass: builds a priority score for each unit from its neighbors. Each hex held by
        // its own faction adds 4, and each hex held by another non-neutral faction adds 10. Each
        // contested empty hex adds 1, plus 2 more when the unit's own side has two or more units
        // bordering it.
        for (int i = 0; i < pipsets.Count; i++)
        {
            pipsets[i].orderScore = 0;
            List<int> zocs;
            if (!legacyUnitIDToZOCs.TryGetValue(pipsets[i].unitID, out zocs)) { continue; }
            foreach ( int hexID in zocs )
            {
                HexData hd;
                if (!visitedHexes.TryGetValue(hexID, out hd)) { continue; }
                if (hd.owner == pipsets[i].faction ) { pipsets[i].orderScore += 4; }
                else if (hd.owner != Formation.FactionType.Neutral ) { pipsets[i].orderScore += 10; }
                if (hd.csaZOC > 0 && hd.usaZOC > 0) { pipsets[i].orderScore++; }

                if (pipsets[i].faction == Formation.FactionType.CSA )
                {
                    if ( hd.csaZOC > 1 && hd.usaZOC > 0 ) { pipsets[i].orderScore += 2; }
                }

                if (pipsets[i].faction == Formation.FactionType.USA)
                {
                    if ( hd.usaZOC > 1 && hd.csaZOC > 0 ) { pipsets[i].orderScore += 2; }
                }
            }
            // Multiplying by 1000 lets the neighbor score dominate, with the unit stats acting as
            // a tiebreak while they stay under 1000. Example: one enemy-held hex and one contested
            // hex give 11; with strength 4, morale 3 and movement 2 the result is 11000 + 20 + 3 +
            // 4 = 11027.
            pipsets[i].orderScore *= 1000;
            pipsets[i].orderScore += pipsets[i].unit.Strength * 5 + pipsets[i].unit.Morale + pipsets[i].unit.Movement * 2;
        }

        // Sorts from highest to lowest orderScore. The sort reorders pipsets itself, so every
        // later index-based loop sees units in this order.
        pipsets.Sort((x, y) => -x.orderScore.CompareTo(y.orderScore));

        foreach (PipSet u in pipsets)
        {
            // attempt to discover optimal setup of the pipsets by scoring various configurations.
            List<int> zocs;
            legacyUnitIDToZOCs.TryGetValue(u.unitID, out zocs);

            HexData hd;
            visitedHexes.TryGetValue(u.CurrentLoc, out hd);

            PipSet.PipConfig bestConfig = PipSet.PipConfig.Straight;
            int score = 0;
            float angle = 0;
            float angleC = 0;
            int bestScore = -999;

            // Each letter is the role for one neighbor direction, and index z pairs with
            // neighborHexID[z]. Each pass moves the first letter to the end, turning the pattern
            // by one direction while the angle drops by 60. After one step this list reads
            // S,F,F,S,r,r at -60 degrees.
            List<char> setupStraight = new List<char> { 'r', 'S', 'F', 'F', 'S', 'r' };

            for (int i = 0; i < 6; i++)
            {
                score = scoreUnitWithSetup(u, hd, setupStraight, visitedHexes);
                // The strict > keeps the first best result. On ties Straight beats Concave,
                // Concave beats Convex, and smaller rotations beat larger ones.
                if (score > bestScore)
                {
                    angleC = angle;
                    bestScore = score;
                    bestConfig = PipSet.PipConfig.Straight;
                }
                setupStraight.Add(setupStraight[0]);
                setupStraight.RemoveAt(0);
                angle = angle - 60;
            }

            angle = 0;
            List<char> setupConcave = new List<char> { 'R', 'S', 'F', 'S', 'r', 'R' };
            for (int i = 0; i < 6; i++)
            {
                score = scoreUnitWithSetup(u, hd, setupConcave, visitedHexes);
                if (score > bestScore)
                {
                    angleC = angle;
                    bestScore = score;
                    bestConfig = PipSet.PipConfig.Concave;
                }
                setupConcave.Add(setupConcave[0]);
                setupConcave.RemoveAt(0);
                angle = angle - 60;
            }


            angle = 0;
            List<char> setupConvex = new List<char> { 'S', 'F', 'F', 'F', 'S', 'R' };
            for (int i = 0; i < 6; i++)
            {
                score = scoreUnitWithSetup(u, hd, setupConvex, visitedHexes);
                if (score > bestScore)
                {
                    angleC = angle;
                    bestScore = score;
                    bestConfig = PipSet.PipConfig.Convex;
                }
                setupConvex.Add(setupConvex[0]);
                setupConvex.RemoveAt(0);
                angle = angle - 60;
            }

            //pick the highest score from the angles.

            //Apply it.
            u.SetNewConfig(bestConfig, mapper.mapConfig, 0.3f);
            // angleC is the rotation of the winning pattern, from 0 to -300 in steps of 60.
            u.SetNewRotation(angleC, 0.1f);
        }        
    }

    public void UpdateCombatPreviews()
    {
        // Does nothing until SetMapper has run. Otherwise it recomputes previews in the game and
        // passes the current visibility flag to each unit.
        if (mapper != null)
        {
            this.mapper.game.CalculateCombatPreview();

            foreach (PipSet u in pipsets)
            {
                u.UpdateCombatPreview(showingCombatPreviews);
            }
        }
    }

    /// <summary>
    /// Scores one layout. For each existing neighbor it computes magC from the neighbor's direction
    /// and the faction's facing vector. The first rule that matches that neighbor's letter then
    /// adds points, and scoring moves on to the next neighbor.
    /// </summary>
    private int scoreUnitWithSetup( PipSet p, HexData hex, List<char> setup, Dictionary<int, HexData> ZOCs )
    {
        int result = 0;
        HexData zoc;
        Vector2 hexPixel = mapper.PixelForHex(hex.hexID, this.mapper.game.State.Map.Hexgrid);
        for (int z = 0; z < 6; z++)
        {
            if (hex.neighborHexID[z] == -1) { continue; }
            ZOCs.TryGetValue(hex.neighborHexID[z], out zoc);
            Vector2 lv = mapper.PixelForHex(zoc.hexID, this.mapper.game.State.Map.Hexgrid) - hexPixel;
            Vector2 fv = this.csaSide;
            // Neutral owners use csaSide as well as CSA owners.
            if (hex.owner == Formation.FactionType.USA) { fv = this.usaSide; }
            fv.Normalize(); lv.Normalize();
            fv = (fv + lv);
            // Both vectors have unit length, so the squared length of their sum is 2 + 2cos of the
            // angle between them. Rounded, that gives 4 when the neighbor lies along the facing, 3
            // at 60 degrees, 2 at 90, 1 at 120 and 0 when it is opposite.
            int magC = Mathf.RoundToInt(fv.SqrMagnitude());
            // 'r' scores nothing, and 'R' rewards pointing toward the facing. An 'F' aimed at an
            // enemy-held hex earns the most, 50 - magC, and pays more the further that hex lies
            // from the facing direction.
            if (setup[z] == 'r') { continue; }
            if (setup[z] == 'R') { result += magC; continue; }
            if (setup[z] == 'F' && zoc.owner != Formation.FactionType.Neutral && zoc.owner != hex.owner ) { result += (50 - magC); continue; } //Want OPPONENT zocs w/ the F
            if (setup[z] == 'S' && zoc.owner == hex.owner) { result += (24 + magC); continue; } //Want Friendly zocs w/ the S
            if (setup[z] == 'S') { //X2 pips facing my zoc
                // A side letter on an empty hex that only this faction reaches, from two or more
                // units, scores 11 + magC. That is just above the 9 + magC given below when the
                // enemy also reaches the hex.
                if (   ((hex.owner == Formation.FactionType.CSA && (zoc.csaZOC > 1 && zoc.usaZOC == 0)) || (hex.owner == Formation.FactionType.USA && (zoc.csaZOC == 0 && zoc.usaZOC > 1 ))) )
                        { result += (11 + magC); continue; }
            }
            if (setup[z] == 'S') { //supported facing their zoc
                if (   ((hex.owner == Formation.FactionType.CSA && (zoc.csaZOC > 1 && zoc.usaZOC > 0)) || (hex.owner == Formation.FactionType.USA && (zoc.csaZOC > 0 && zoc.usaZOC > 1 ))) )
                        { result += (9 + magC); continue; }
            }
            if (setup[z] == 'F' && (zoc.csaZOC > 0 && zoc.usaZOC > 0)) { result += (6 + magC); continue; } //contested.

            // Fallback for any 'F' or 'S' that matched no rule above, including an 'F' aimed at a
            // friendly-held hex, which never carries counts: scores double magC.
            result += magC *2; //neutral ZoC hex.
            
        }
        
        return result;
    }

    public void ApplyFacingWhileMoving(int unitID, Unit u)
    {
        // getUnitForID returns a new placeholder pipset if neither the ID nor the commander is
        // known.
        PipSet p = getUnitForID(unitID, u);
        Vector2 nextPos = mapper.PixelForHex(p.CurrentLoc, this.mapper.game.State.Map.Hexgrid);
        // Direction from the new hex back to lastLoc, in the mapper's pixel space.
        Vector2 lv = mapper.PixelForHex(p.lastLoc, this.mapper.game.State.Map.Hexgrid) - nextPos;
        Vector2 pv = new Vector2( nextPos.x, nextPos.y );
        lv.Normalize();
        pv.Normalize();

        float angle = Mathf.Round(Mathf.Atan2(lv.y, lv.x) * Mathf.Rad2Deg);
        // Atan2 yields -180 to 180, so the snapped angle is a multiple of 60 in that range.
        // Example: 47 -> 47/60 = 0.78 -> 1 -> 60, and -100 -> -1.67 -> -2 -> -120.
        float anglesnapped = (Mathf.RoundToInt(angle / 60) * 60);

        // Rebuilds lv from the snapped angle, so the dot product below uses the snapped direction
        // rather than the raw one.
        lv.x = (float)Math.Cos((double)(anglesnapped * Mathf.Deg2Rad));
        lv.y = (float)Math.Sin((double)(anglesnapped * Mathf.Deg2Rad));
        lv.Normalize();

        float concaveConvex = Vector2.Dot(lv, pv);

        // When the rounded snapped angle divides by 60, the Straight layout is applied and the
        // rotation is the snapped angle.
        if (Mathf.RoundToInt(anglesnapped) % 60 == 0) { p.SetNewConfig(PipSet.PipConfig.Straight, mapper.mapConfig, 0.3f); anglesnapped = (Mathf.RoundToInt(angle / 60) * 60); }
        else if (concaveConvex < -0.3f) { p.SetNewConfig(PipSet.PipConfig.Concave, mapper.mapConfig, 0.3f); anglesnapped += 30; }
        else if (concaveConvex > 0.3f) { p.SetNewConfig(PipSet.PipConfig.Convex, mapper.mapConfig, 0.3f); anglesnapped += 30; }

        p.SetNewRotation(anglesnapped, 0.25f);
    }

    //Return the top level GameObject for this new Unit
    public GameObject ManageNewUnit(string unitName, int ID, int strength, Formation.FactionType faction)
    {
        PipSet newUnit = CreateUnit(unitName, ID, strength, faction);
        pipsets.Add(newUnit);
        return newUnit.gameObject;
    }

    //Return the top level GameObject for this new Unit
    public GameObject ManageNewUnit(string unitName, Unit unit)
    {
        PipSet newUnit = CreateUnit(unitName, unit );
        pipsets.Add(newUnit);
        // Restores existing demoralization on a newly shown unit unless it is shattered. The
        // pipset was added just above, so the lookup by ID inside SetDemoralization finds it.
        if ( unit.Demoralizations > 0 && unit.IsShattered == false ) 
        {
            SetDemoralization(unit, unit.ID, unit.Demoralizations, unit.Commander);
        }
        return newUnit.gameObject;
    }

    public void RemoveManagedUnit(int ID)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID)
            {
                // The child to destroy is found by the name "<Commander>.<Formation> Steering",
                // and it must exist. Only the first pipset with this ID is removed.
                string steeringName = pipsets[i].unit.Commander + "." + pipsets[i].unit.Formation + " Steering";
                Destroy(this.transform.FindChild(steeringName).gameObject);
                pipsets.RemoveAt(i);
                return;
            }
        }
    }

    public void ChangePipsonUnit(int ID, int pips)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID )
            {
                if (pips > 0 && pips != pipsets[i].NumPips)
                {
                    pipsets[i].SetNumberOfPips(pips);
                }
                // Runs for every pipset matching ID, even when pips is 0 or unchanged. ApplyFacing
                // sits outside the count check, and the loop does not return after a match.
                ApplyFacing();
            }
        }
    }

    public void RemoveOnePip( int ID )
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID )
            {
                pipsets[i].RemoveOnePip();
                ApplyFacing();
                return;
            }
        }
    }


    /// <summary>
    /// Instantiates the prefab as a child of this manager, so the positions set later through
    /// islocal or localPosition are relative to this object.
    /// </summary>
    private PipSet CreateUnit(string unitName, Unit unit)
    {
        GameObject pipsetGameObject = (GameObject)Instantiate(mapper.PipSetPrefab);
        pipsetGameObject.transform.parent = this.transform;
        PipSet newPipSet = pipsetGameObject.GetComponent<PipSet>();

        newPipSet.InitializeFlock(unit, spriteAtlasLUT);
        newPipSet.name = unitName;
        // New pipsets sit at hex 0, with lastLoc equal to it, until MoveUnit or MoveUnitInstantly
        // places them. They start in a random layout with rotation 0.
        newPipSet.CurrentLoc = 0;
        newPipSet.lastLoc = newPipSet.CurrentLoc;
        newPipSet.unitID = unit.ID;
        newPipSet.SetRandomNewConfig(mapper.mapConfig, 0.1f);
        newPipSet.SetNewRotation(0, 0.1f);
        return newPipSet;
    }
    /// <summary>
    /// Same steps as the Unit overload, but initialized from strength and faction alone, without
    /// the sprite atlas.
    /// </summary>
    private PipSet CreateUnit(string unitName, int ID, int strength, Formation.FactionType faction)
    {
        GameObject pipsetGameObject = (GameObject) Instantiate( mapper.PipSetPrefab );
        pipsetGameObject.transform.parent = this.transform;
        PipSet newPipSet = pipsetGameObject.GetComponent<PipSet>();

        newPipSet.name = unitName;
        newPipSet.Initialize(strength, faction);
        newPipSet.CurrentLoc = 0;
        newPipSet.lastLoc = newPipSet.CurrentLoc;
        newPipSet.unitID = ID;
        newPipSet.SetRandomNewConfig(mapper.mapConfig, 0.1f);
        newPipSet.SetNewRotation(0,0.1f);
        return newPipSet;
    }

    public void MoveUnit(int ID, int hexID)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID )
            {
                // lastLoc is saved before CurrentLoc is overwritten. ApplyFacingWhileMoving reads
                // this pair to get the step direction.
                pipsets[i].lastLoc = pipsets[i].CurrentLoc;
                pipsets[i].CurrentLoc = hexID;
                Vector2 pixel = mapper.PixelForHex(pipsets[i].CurrentLoc, this.mapper.game.State.Map.Hexgrid);
                pipsets[i].nextGoal.x = pixel.x;
                pipsets[i].nextGoal.y = pixel.y;
                pipsets[i].nextGoal.z = 0;
                // islocal matches the pipset's parenting to this manager. The tween lasts 0.1 s
                // with a quadratic ease-out.
                iTween.MoveTo(pipsets[i].gameObject, iTween.Hash("islocal", true, "x", pixel.x, "y", pixel.y, "easetype", "easeOutQuad", "time", 0.1f));
                return;
            }
        }
    }

    public void MoveUnitInstantly(int ID, int hexID)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID)
            {
                pipsets[i].lastLoc = pipsets[i].CurrentLoc;
                pipsets[i].CurrentLoc = hexID;
                Vector2 pixel = mapper.PixelForHex(pipsets[i].CurrentLoc, this.mapper.game.State.Map.Hexgrid);
                // Unlike MoveUnit, this leaves nextGoal untouched and places both the flock and
                // the transform at once.
                pipsets[i].MoveFlockInstantly(new Vector3(pixel.x, pixel.y, 0));
                pipsets[i].transform.localPosition = new Vector3(pixel.x, pixel.y, 0);
                return;
            }
        }
    }


    public PipSet getUnitForID(int ID, Unit u)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unitID == ID )
            {
                return pipsets[i];
            }
        }
        // Falls back to matching by commander name when the ID is not found. Reaching this loop
        // requires u to be non-null.
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unit.Commander == u.Commander)
            {
                return pipsets[i];
            }
        }

        Debug.LogError("Neutral Unit ID sent to getUnitForID " + ID + " unit: " + u.Commander);
        // The placeholder is not added to pipsets, so each miss instantiates another GameObject.
        return CreateUnit("GetUnitForID ERROR", ID, 1, Formation.FactionType.CSA);
    }

    public Unit getUnitForName(string commander)
    {
        for (int i = 0; i < pipsets.Count; i++)
        {
            if (pipsets[i].unit.Commander == commander)
            {
                return pipsets[i].unit;
            }
        }
        return null;
    }

    public void SetUnitsReadyToMove()
    {
        // Pipsets whose unit is in the unmoved list are marked ready. All others are marked not
        // ready.
        List<veltatia.Unit> uList = mapper.game.State.UnitsUnMovedThisTurn();
        foreach (PipSet p in pipsets)
        {
            if (uList.Contains(p.unit))
            {
                p.SetReady(true);
            }
            else
            {
                p.SetReady(false);
            }
        }
    }

    public void SetDemoralization(Unit u, int ID, int numPips, string unitCommander, bool isTemporary = false)
    {
        if ( isTemporary == true)
        {
            getUnitForID(ID, u).SetDemoralizedTemporary(numPips);
        } else {
            getUnitForID(ID, u).SetDemoralizedPips(numPips);
        }

    }

    public void RefreshPips(Unit u, int ID)
    {
        getUnitForID(ID, u).RefreshPips();
    }

    public void AddOneDamage(Unit u, int ID)
    {
        getUnitForID(ID, u).AddOneDamage();
    }

    public void AddApproachFiring(int ID, Unit u )
    {
        getUnitForID(ID, u).AddApproachFiring();
    }
    
    private void MoveUnit( int ID, Hexgrid.Location newLoc )
    {
        MoveUnit(ID, mapper.game.State.Map.Hexgrid.HexIndexFromLocation(newLoc));
        // After both calls, lastLoc and CurrentLoc hold the same new hex, because the second call
        // copies the first call's CurrentLoc into lastLoc.
        MoveUnit(ID, mapper.game.State.Map.Hexgrid.HexIndexFromLocation(newLoc));
    }
    
}
