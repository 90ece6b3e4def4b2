/*
 * Shows a unit as a group of marker objects ("pips") under this object, with name and morale
 * labels, and arranges them in one of three shapes inside a hex. The initializers create one
 * marker per point of strength, and InitializeFlock also creates a second, steering copy of each
 * marker under a new sibling object, whose PipFlocking component is given lists of goal positions
 * and rotations. DeterminePipPositions computes local slots, SetNewPositions tweens the markers
 * there and appends the same targets to each steering copy, and SetNewRotation then rewrites that
 * newest goal by the rotation and nextGoal. Demoralization methods mark the first N markers in
 * both lists, and the initializers rely on Awake having found the labels first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using TMPro;
using veltatia;
using zaldatro;

public class PipSet : MonoBehaviour {

	/// <summary>
	/// Rounded sine and cosine of 30 degrees, used to lay markers along the slanted legs of the
	/// concave and convex shapes.
	/// </summary>
	private const float Cosine30Degrees = 0.866025f;
	private const float Sin30Degrees = 0.5f;
	private const float Cosine60Degrees = 0.5f;
	private const float Sin60Degrees = 0.866025f;

    public string MyHex;

	public GameObject PipPrefab;
	/// <summary>
	/// Display markers; index 0 is the first to be removed by SetNumberOfPips and the first to be
	/// marked demoralized.
	/// </summary>
	private List<Pip> pips = new List<Pip> ();
    /// <summary>
    /// Steering components, kept index-aligned with pipsFlockView when both are built by
    /// InitializeFlock.
    /// </summary>
    private List<PipFlocking> pipFlock = new List<PipFlocking>();
    private List<Pip> pipsFlockView = new List<Pip>();
	public Material[] unitNameMaterials;
	/// <summary>
	/// Kept equal to pips.Count by SetNumberOfPips, and used as the loop bound by the
	/// demoralization methods.
	/// </summary>
	private int numPips;
    private float overallRotation;
	/// <summary>
	/// Reset to Invalyd by every initializer; SetNewRotation reads it to choose label angles and
	/// offsets.
	/// </summary>
	private PipConfig currentConfig;

	public int unitID;
	public Unit unit;
	public Formation.FactionType faction;
	private int currentLoc;
	public int lastLoc;
	public Vector3 nextGoal;

	public int orderScore;

	/// <summary>
	/// Set by SetDemoralizedPips and raised by SetDemoralizedTemporary; AddOneDamage reads it but
	/// does not change it.
	/// </summary>
	private int currentDemoralizations;

    TextMeshPro unitName;
    TextMeshPro unitMorale;
    private GameObject myUnitName;
    private GameObject myUnitMorale;

	public Hexmark currentHex;
	/// <summary>
	/// Changed by SetNumberOfPips by the change in marker count (going from 5 to 3 lowers it by 2)
	/// and by AddOneDamage (+1).
	/// </summary>
	public int Additional;
	/// <summary>
	/// Invalyd is value 0, which SetRandomNewConfig never picks and DeterminePipPositions rejects.
	/// </summary>
	public enum PipConfig
	{
		Invalyd,
		Straight,
		Concave,
		Convex
	}

    public PipSet()
    {
        
    }

    void Awake()
    {
        // Needs children named "UnitName" and "Morale"; FindChild returns null otherwise and the
        // chained call throws.
        unitName = transform.FindChild("UnitName").gameObject.GetComponent<TextMeshPro>();
        unitMorale = transform.FindChild("Morale").gameObject.GetComponent<TextMeshPro>();
        myUnitName = transform.FindChild("UnitName").gameObject;
        myUnitMorale = transform.FindChild("Morale").gameObject;
        myUnitMorale.GetComponent<Renderer>().enabled = false;
    }


	public int NumPips {
		get {
			return numPips;
		}
	}

	public int CurrentLoc {
		get {
			return currentLoc;
		}
		set {
			currentLoc = value;
		}
	}

	public void SetMorale(int m)
	{
		// ToString already carries the minus sign, so only positive values need a prefix: 3 shows
		// "+3", -2 shows "-2".
		if (m == 0)
			unitMorale.text = "0";
		else if (m > 0)
			unitMorale.text = "+" + m;
		else 
			unitMorale.text = m.ToString();
	}

    void Update()
    {
        if (unit != null && unit.Commander == "Ames")
        {
            MyHex = UnityMain.Instance.game.State.Map.Get157();
        }
    }
	/// <summary>
	/// Clears every preview flag first, so passing false removes all previews. With
	/// ExpectedDemoralizations 2.4 (rounded to 2), the first two markers that are not already
	/// demoralized get the preview flag.
	/// </summary>
	public void UpdateCombatPreview (bool enabled)
	{
		int previewDemoralizations = 0;
		if (enabled) {
			previewDemoralizations = Mathf.RoundToInt (unit.ExpectedDemoralizations);
		}
		foreach (Pip p in pips) {
			p.SetPreviewDemoralized (false);
			if (previewDemoralizations > 0 && !p.demoralized) {
				p.SetPreviewDemoralized (true);
				previewDemoralizations--;
			}
		}
	}

	/// <summary>
	/// unitNameMaterials needs at least two entries: index 0 when ready, index 1 otherwise.
	/// </summary>
	public void SetReady (bool ready)
	{
		if (ready) {
			unitName.renderer.sharedMaterial = unitNameMaterials [0];
		} else {
			unitName.renderer.sharedMaterial = unitNameMaterials [1];
		}
	}

	/// <summary>
	/// Appends to pips rather than replacing it, and builds a display marker plus a steering copy
	/// for each point of strength.
	/// </summary>
	public void InitializeFlock(Unit unit, Dictionary<string,Sprite> Atlas)
	{
        numPips = unit.Strength;
        faction = unit.Formation.Faction;
        this.unit = unit;
        unitName.text = unit.Commander;
        SetMorale(unit.Morale);

        // The steering container is parented to this object's parent, so its copies do not inherit
        // this object's transform.
        GameObject RelVel = new GameObject(unit.Commander + "." + unit.Formation +  " Steering");
        RelVel.transform.parent = transform.parent;

        float steeringSpeedMax = 900f;
        // Equal bounds, so every copy gets a speed of exactly 900 a second (15 a frame at 60 frames a second).
        float steeringSpeedMin = steeringSpeedMax;
        for (int i = 0; i < numPips; i++)
        {
            
            GameObject pip = Instantiate (PipPrefab);
            // Removes the UISprite components from the display marker's named children; Destroy
            // takes effect at the end of the frame.
            Destroy(pip.transform.FindChild("body").gameObject.GetComponent<UISprite>());
            Destroy(pip.transform.FindChild("demoralizedBody").gameObject.GetComponent<UISprite>());
            Destroy(pip.transform.FindChild("headboard").gameObject.GetComponent<UISprite>());
            Destroy(pip.transform.FindChild("demoralizedHead").gameObject.GetComponent<UISprite>());
            Destroy(pip.transform.FindChild("badge").gameObject.GetComponent<UISprite>());
            Destroy(pip.transform.FindChild("CP-demoralization").gameObject.GetComponent<UISprite>());
            pip.transform.parent = transform;
            Pip p = pip.GetComponent<Pip>();
            p.SetRendererType(unit, Atlas);
            myUnitName.SetActive(true);
            myUnitMorale.SetActive(true);
            pips.Add(p);
            pip.name = "Pip_" + i;
            p.setAlpha(0.25f);

            // Second instance of the same prefab, used as the steering copy, with its own
            // PipFlocking component.
            GameObject pipFlock = Instantiate(PipPrefab);
            pipFlock.transform.parent = RelVel.transform;
            p = pipFlock.GetComponent<Pip>();
            p.SetRendererType(unit, Atlas);
            myUnitName.SetActive(true);
            myUnitMorale.SetActive(true);
            pipFlock.name = unit.Commander + "_pf" + i;
            this.pipsFlockView.Add(p);
            PipFlocking pipFlocking = pipFlock.AddComponent<PipFlocking>();
            pipFlocking.speed = UnityEngine.Random.Range(steeringSpeedMin, steeringSpeedMax);
            pipFlocking.sense = 1;
            this.pipFlock.Add(pipFlocking);
        }
        // No layout has been applied yet; one of the config setters must be called to place the
        // markers.
        currentConfig = PipConfig.Invalyd;
	}

	/// <summary>
	/// Builds display markers only, using the sprite atlas, and adds no steering copies.
	/// </summary>
	public void Initialize(Unit unit, Dictionary<string, Sprite> Atlas)
	{
        numPips = unit.Strength;
		pips = new List<Pip>();
        if (unit.Formation == null)
        {
            Debug.LogError(unit.Commander);
        }
        faction = unit.Formation.Faction;
        this.unit = unit;

        unitName.text = unit.Commander;
		SetMorale (unit.Morale);


		for (int i = 0; i < numPips; i++)
        {
			GameObject pip = Instantiate (PipPrefab);
			pip.transform.parent = transform;
            Pip p = pip.GetComponent<Pip>();
            p.SetType(unit, Atlas);
			pips.Add(p);
		}

		currentConfig = PipConfig.Invalyd;
	}

	/// <summary>
	/// Same as the atlas overload, but types each marker with SetType(unit) and activates the
	/// labels.
	/// </summary>
	public void Initialize(Unit unit)
	{
		numPips = unit.Strength;
		pips = new List<Pip> ();
		faction = unit.Formation.Faction;
		this.unit = unit;

		unitName.text = unit.Commander;
		SetMorale (unit.Morale);
        Debug.Log("initializing pip1");
		for (int i = 0; i < numPips; i++)
        {
			GameObject pip = Instantiate (PipPrefab);
			pip.transform.parent = transform;
			Pip p = pip.GetComponent<Pip> ();
            p.SetType(unit);
			myUnitName.SetActive(true);
			myUnitMorale.SetActive(true);
			pips.Add (p);
		}

		currentConfig = PipConfig.Invalyd;
	}

	/// <summary>
	/// Builds markers without a Unit: each one is typed from a fresh CavalryUnit and then given the
	/// faction. The name label shows this object's name, and the unit field is not assigned.
	/// </summary>
	public void Initialize(int numPips, veltatia.Formation.FactionType faction)
	{
		this.numPips = numPips;
		pips = new List<Pip> ();
		this.faction = faction;
		unitName.text = this.name;
        bool isSheeted = (faction == Formation.FactionType.CSA && UnityMain.mapper.game.State.Meta.BetaPlayerType == "a")
        || (faction == Formation.FactionType.USA && UnityMain.mapper.game.State.Meta.AlphaPlayerType == "a");

		for (int i = 0; i < numPips; i++) {
			GameObject pip = Instantiate (PipPrefab);
			pip.transform.parent = transform;
			myUnitName.SetActive(true);
			myUnitMorale.SetActive(true);
			Pip p = pip.GetComponent<Pip>();
			p.SetType(new CavalryUnit());
			p.SetFaction (faction);

			pips.Add (p);
		}

		currentConfig = PipConfig.Invalyd;
	}

	/// <summary>
	/// A unit at strength 1 keeps its last marker and shows it demoralized. Otherwise one marker is
	/// removed, so 3 becomes 2.
	/// </summary>
	public void RemoveOnePip ()
	{
		if (numPips == 1)
		{
			SetDemoralizedPips(1);
			return;
		}
		SetNumberOfPips (numPips - 1);
	}


	/// <summary>
	/// Negative counts become 0. Markers are removed from the front, together with the matching
	/// steering copy and view entry, and new ones are added at the end.
	/// </summary>
	public void SetNumberOfPips (int numPips)
	{
		if (numPips < 0)
		{
			numPips = 0;
		}

		Additional += numPips - this.numPips;
		while (this.numPips > numPips) {
			Pip pip = pips[0];
			pips.RemoveAt (0);
            if (pip != null && pip.gameObject != null)
            {
                Destroy(pip.gameObject);
            } else
            {
                Debug.LogError("PHAIL: destroying pip that is not there!");
            }
            if (pipsFlockView.Count > 0)
            {
                Pip pipF = pipsFlockView[0];

                // If the display marker is missing, the steering object is not destroyed, but its
                // list entries are still dropped so the lists stay aligned.
                if (pip != null && pipF != null && pip.gameObject != null && pipF.gameObject != null)
                {
                    Destroy(pipF.gameObject);
                }
                else
                {
                    Debug.LogError("PHAIL: destroying pip that is not there!");
                }
                pipFlock.RemoveAt(0);

                pipsFlockView.RemoveAt(0);
            }
			this.numPips--;
		}
		while (this.numPips < numPips) {
			GameObject pip = Instantiate (PipPrefab);
			pip.transform.parent = transform;
			Pip p = pip.GetComponent<Pip> ();
            // New markers get no steering copy or view entry, so pipFlock and pipsFlockView can
            // be shorter than pips.
            PipFlocking pF = pip.GetComponent<PipFlocking>();
            pip.name = "Pip_" + this.numPips;
			pips.Add (p);
            // An entry is appended only when the prefab itself carries a PipFlocking, and it is
            // then the display marker's own component rather than a separate copy.
            if (pF != null)
                pipFlock.Add(pF);
            this.numPips++;
		}
	}

	/// <summary>
	/// Returns before storing the config when there are no markers, because DeterminePipPositions
	/// throws for zero.
	/// </summary>
	public void SetNewConfig (PipConfig config, MapConfig mapConfig, float timePeriod)
	{
		if (numPips == 0) {
			return;
		}
		currentConfig = config;
		SetNewPositions (DeterminePipPositions(mapConfig, this.numPips, currentConfig), timePeriod);
	}

	public void SetRandomNewConfig (MapConfig mapConfig, float timePeriod)
	{
		bool newConfig = false;
		// With four enum names, Random.Range(1, 4) uses an exclusive upper bound and yields 1 to 3
		// (Straight, Concave, Convex), never Invalyd.
		int enumLength = Enum.GetNames (typeof(PipConfig)).Length;
		// Draws again until the result differs from the current config; with three choices, one
		// always differs.
		while (!newConfig) {
			PipConfig randomConfig = (PipConfig)UnityEngine.Random.Range (1, enumLength - 1 + 1);
			if (currentConfig != randomConfig) {
				newConfig = true;
				currentConfig = randomConfig;
			}
		}
		// Unlike SetNewConfig, the new config is stored even when there are no markers to move.
		if (numPips == 0) {
			return;
		}


		SetNewPositions (DeterminePipPositions (mapConfig, this.numPips, currentConfig), timePeriod);


	}

	/// <summary>
	/// Must be run as a coroutine: rotates to rot over 0.2 s, waits 0.2 s, then rotates back to the
	/// z angle read at the start, which eulerAngles reports in 0 to 360.
	/// </summary>
	public IEnumerator RotateToAndBack (float rot)
	{
		float oldRot = transform.rotation.eulerAngles.z;
		SetNewRotation (rot, 0.2f);
		yield return new WaitForSeconds (0.2f);
		SetNewRotation (oldRot, 0.2f);
	}

	public void SetNewRotation (float newRotation, float timePeriod)
	{
		iTween.RotateTo(this.gameObject, iTween.Hash("z", newRotation, "easetype", "easeinoutQuad", "time", timePeriod));


		//Set the name labels to rotate with the pips
		float labelRot = 90;
		float labelPosRot = 0;

		// For example, Straight at 90 gives 270. Non-straight starts at 60 with a -30 degree
		// offset direction, and at 90 it falls in 30 to 210 and becomes 240.
		if (currentConfig != PipConfig.Straight)
		{
			labelRot = labelRot - 30;
			labelPosRot = -30;

			if ((newRotation > 30 && newRotation < 210) || (newRotation < -150 && newRotation > -330) ) {
				labelRot += 180;
			}
		}
		else
		{
			if (newRotation > 0 && newRotation < 180) {
				labelRot += 180;
			}
		}

		unitName.transform.localRotation = Quaternion.Euler(0,0,labelRot);
		unitMorale.transform.localRotation = Quaternion.Euler(0,0,labelRot);

		// Default label distance is 40. With more than five markers there is a second row, and the
		// name moves to 24 for concave and to -28 (the opposite side) for the other shapes.
		float labelPosDist = 40;
		if (numPips > 5)
		{
			if (currentConfig == PipConfig.Concave)
			{
				labelPosDist = 24;
			}
			else {
				labelPosDist = -28;
			}
		}
		// Mathf.Cos and Mathf.Sin take radians.
		labelPosRot *= Mathf.Deg2Rad;

		// Distance 40 puts the name at local (40, 0) for Straight and at about (34.64, -20) at -30
		// degrees. The morale label sits 50 the other way, for example (-50, 0).
		iTween.MoveTo (unitName.gameObject, iTween.Hash("islocal", true, "x", labelPosDist * Mathf.Cos (labelPosRot), "y", labelPosDist * Mathf.Sin (labelPosRot), "easetype", "easeinoutQuad", "time", timePeriod));
		iTween.MoveTo (unitMorale.gameObject, iTween.Hash("islocal", true, "x", -50 * Mathf.Cos (labelPosRot), "y", -50 * Mathf.Sin (labelPosRot), "easetype", "easeinoutQuad", "time", timePeriod));


        // Replaces each steering copy's newest goal, as appended by SetNewPositions, with that
        // goal rotated about z plus nextGoal, and pre-multiplies its rotation goal the same way.
        // SetNewPositions must therefore come first; a second call would rotate the same entry
        // again. Indexing rotGoal with lastI relies on goal and rotGoal being appended and cleared
        // together.
        Quaternion zRotBegin = Quaternion.Euler(0, 0, newRotation);
        for(int i = 0; i < this.pipFlock.Count; i++)
        {
            int lastI = pipFlock[i].goal.Count - 1;

            if (lastI < 0)
                continue;
            Vector3 oldV = pipFlock[i].goal[lastI];
            pipFlock[i].goal.RemoveAt(lastI);
            pipFlock[i].goal.Add(zRotBegin * oldV + nextGoal);

            Quaternion q = pipFlock[i].rotGoal[lastI];
            pipFlock[i].rotGoal.RemoveAt(lastI);
            pipFlock[i].rotGoal.Add(zRotBegin * q);
        }
	}

    /// <summary>
    /// Shifts each steering copy by v minus this object's position and drops its pending goals. A
    /// copy at (110, 50), with this object at (100, 50) and v (300, 0), ends at (310, 0).
    /// </summary>
    public void MoveFlockInstantly(Vector3 v)
    {
        for(int i = 0; i < pipFlock.Count; i++)
        {
            pipFlock[i].transform.position = pipFlock[i].transform.position - transform.position + v;
            pipFlock[i].goal.Clear();
            pipFlock[i].rotGoal.Clear();
        }
    }
	/// <summary>
	/// An out-of-range count is ignored, leaving both the stored count and the display unchanged.
	/// For 4 markers and num 1, index 0 is demoralized and 1 to 3 are cleared, with steering view
	/// copies mirrored where they exist.
	/// </summary>
	public void SetDemoralizedPips (int num)
	{
		if (num < 0 || num > numPips)
        {
			return;
		}
		currentDemoralizations = num;

		for (int i = 0; i < numPips; i++)
        {
			if (i < num) {
				pips [i].SetDemoralized (true);
			} else {
				pips [i].SetDemoralized (false);
			}

            if(i < pipsFlockView.Count)
            {
                if (i < num)
                {
                    pipsFlockView[i].SetDemoralized(true);
                }
                else
                {
                    pipsFlockView[i].SetDemoralized(false);
                }
            }
		}
	}

    /// <summary>
    /// The marked total is the stored count plus Additional after the increment. With
    /// currentDemoralizations 1 and Additional 0, the first two markers are marked. Null view
    /// entries are skipped.
    /// </summary>
    public void AddOneDamage()
    {
        Additional += 1;
        int tot = this.currentDemoralizations + this.Additional;
        for (int i = 0; i < numPips; i++)
        {
            if (i < tot)
            {
                pips[i].SetDemoralized(true);
            }
            else
            {
                pips[i].SetDemoralized(false);
            }


            if(i < pipsFlockView.Count)
            {
                if (pipsFlockView[i] == null)
                    continue;
                if (i < tot)
                {
                    pipsFlockView[i].SetDemoralized(true);
                }
                else
                {
                    pipsFlockView[i].SetDemoralized(false);
                }
            }
        }
    }
	/// <summary>
	/// The stored count keeps the sum even when it falls outside 0 to numPips, in which case
	/// SetDemoralizedPips leaves the display unchanged.
	/// </summary>
	public void SetDemoralizedTemporary (int num)
	{
		currentDemoralizations += num;
		SetDemoralizedPips (currentDemoralizations);
	}

	/// <summary>
	/// Takes the count from the unit without storing or range-checking it: a count above numPips
	/// marks every marker, and a negative count marks none.
	/// </summary>
	public void RefreshPips()
	{
		int num = unit.demoralizations;
		for (int i = 0; i < numPips; i++)
        {
			if (i < num) {
				pips [i].SetDemoralized (true);
			} else {
				pips [i].SetDemoralized (false);
			}
            if (i < pipsFlockView.Count)
            {
                if (i < num)
                {
                    pipsFlockView[i].SetDemoralized(true);
                }
                else
                {
                    pipsFlockView[i].SetDemoralized(false);
                }
            }
		}
	}

	public void AddApproachFiring()
	{
		for (int i = 0; i < numPips; i++) {
			pips [i].ApproachFires++;
		}
	}

	public void SetNewPositions (List<PipSet.PipPosition> newPositions, float timePeriod)
	{

		// The counts are checked before any tween starts, so a mismatch moves nothing.
		if (newPositions.Count != pips.Count) {
			throw new ArgumentException ("Pips count is different than new positions count");
		}


		for (int i = 0; i < pips.Count; i++)
        {
			iTween.MoveTo (pips [i].gameObject, iTween.Hash("islocal", true, "x", newPositions [i].Position.x, "y",
				newPositions [i].Position.y, "easetype", "easeinoutQuad", "time", timePeriod));
			iTween.RotateTo (pips [i].gameObject, iTween.Hash("islocal", true, "z", newPositions [i].Rotation.eulerAngles.z, 
				"easetype", "easeinoutQuad", "time", timePeriod));

            // Only markers that have a steering entry get goals. Position goals keep x and y, with
            // z set to 0.
            if (i < pipFlock.Count)
            {
                pipFlock[i].goal.Add(new Vector3(newPositions[i].Position.x, newPositions[i].Position.y, 0));
                pipFlock[i].rotGoal.Add(newPositions[i].Rotation);
            }
		}

		return;
	}

	public class PipPosition
	{
        /// <summary>
        /// Local offset and rotation for one marker, fixed at construction.
        /// </summary>
        public readonly Vector2 Position;
        public readonly Quaternion Rotation;

		public PipPosition (Vector2 position, Quaternion rotation)
		{
			this.Position = position;
			this.Rotation = rotation;
		}
	}

	public static List<PipPosition> DeterminePipPositions (MapConfig mapconfig, int numPips, PipConfig pipConfig)
	{
		// At most five markers fit in the front row, so the second row holds up to three.
		if (numPips <= 0 || numPips > 8) {
			throw new ArgumentException (numPips + " pips cannot be placed (must be between 1-8 inclusive)");
		}

		switch (pipConfig) 
		{
			case PipConfig.Straight:
			return DetermineStraightPipPositions (mapconfig, numPips);
		case PipConfig.Concave:
			return DetermineConcavePipPositions (mapconfig, numPips);
		case PipConfig.Convex:
			return DetermineConvexPipPositions (mapconfig, numPips);
        default:
			throw new ArgumentException ("Neutral pip config");
		}
	}

	private static List<PipPosition> DetermineStraightPipPositions (MapConfig mapConfig, int numPips)
	{
		List<PipPosition> results = new List<PipPosition> ();

		float rightDist = mapConfig.HexPixelSize.y * 0.5f;
		float forwardDist = mapConfig.HexPixelSize.x * 0.125f;
		float backDist = mapConfig.HexPixelSize.x * 0.5f;

		// Front-row slots are centres of equal slices of the hex height. For HexPixelSize.y 100
		// and 5 markers, the slice is 20, firstFar runs 10, 30, 50, 70, 90, and y becomes 40, 20,
		// 0, -20, -40.
		int frontLength = Mathf.Min (numPips, 5);

		float pipWidthSum = mapConfig.HexPixelSize.y/ (frontLength);

		float firstFar = pipWidthSum * -0.5f; //Begin at 1 edge


		for (int i = 0; i < frontLength; i++)
        {
			Vector2 pipPosition = new Vector2 ();

			firstFar += pipWidthSum;
			pipPosition.x = 0;
			pipPosition.y = rightDist - firstFar;
			float rotation = 90;
			results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
		}

		int backLength = numPips - 5;

		// The second row is centred on y = 0, at x = 2 * forwardDist, because both the assignment
		// and backPosition contribute forwardDist. For HexPixelSize.x 80 and 7 markers, backWidth
		// is 20 and the two markers sit at (20, -10) and (20, 10).
		if (backLength > 0)
        {
			float backWidth = backDist / backLength;
			float backExtra = 0;
			Vector2 backPosition = new Vector2 (forwardDist, -(backWidth * (backLength - 1)) / 2);
			for (int i = 0; i < backLength; i++)
            {
				Vector2 pipPosition = new Vector2 ();
				pipPosition.x = forwardDist;
				pipPosition.y += backExtra;
				pipPosition += backPosition;
				float rotation = 90;

				backExtra += backWidth;
				results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
			}
		}

		zaldatro.Utilities.DebugAssert (results.Count == numPips, "Number of pip positions does not equal the number of pips");
		return results;
	}

	private static List<PipPosition> DetermineConcavePipPositions (MapConfig mapConfig, int numPips)
	{
		List<PipPosition> results = new List<PipPosition> ();

		float rightDist = mapConfig.HexPixelSize.y * 0.5f;
		float backDist = mapConfig.HexPixelSize.x * 0.5f;
		float midDist = mapConfig.HexPixelSize.x * 0.25f;
		float forwardDist = mapConfig.HexPixelSize.x * 0.125f;

		int frontLength = Mathf.Min (numPips, 5);

		float pipWidthSum = mapConfig.HexPixelSize.y / (frontLength);

		float firstFar = pipWidthSum * -0.5f; //Begin at 1 edge

		for (int i = 0; i < frontLength; i++)
        {
			Vector2 pipPosition = new Vector2 ();

			firstFar += pipWidthSum;
			// Slots past the middle of the hex bend back along a 30 degree line instead of
			// continuing down. For y 100 and 5 markers, leftovers 20 and 40 give (-17.32, -10) and
			// (-34.64, -20), while the others stay at (0, 40), (0, 20), (0, 0).
			if (firstFar > rightDist)
            {
				float distLeftOver = firstFar - rightDist;
				pipPosition.x = 0;
				pipPosition.x -= distLeftOver * Cosine30Degrees;
				pipPosition.y = 0;
				pipPosition.y -= distLeftOver * Sin30Degrees;
			}
			else {
				pipPosition.x = 0;
				pipPosition.y = rightDist - firstFar;
			}
            
			// Atan2 takes the vertical term first. For HexPixelSize.x 80, y 100 and the marker at
			// (0, 40), this is atan2(60, 10), about 80.5 degrees.
			float rotation = Mathf.Rad2Deg * Mathf.Atan2 (Mathf.Abs (backDist + midDist + pipPosition.x),
				Mathf.Abs (-rightDist + pipPosition.y));
			results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
		}

		int backLength = numPips - 5;

		if (backLength > 0)
        {
			// Second-row markers are spread along a 30 degree line starting at (midDist,
			// -rightDist) and shifted by backPosition. For x 80, y 100 and 6 markers, the single
			// one lands near (21.34, -27.68).
			float backWidth = backDist / (backLength);
			float backExtra = backWidth * -0.5f;		//Begin at one edge
			Vector2 backPosition = new Vector2(-Cosine30Degrees *forwardDist, Sin30Degrees *forwardDist);
			for (int i = 0; i < backLength; i++)
            {
				Vector2 pipPosition = new Vector2 ();

				backExtra += backWidth;
				pipPosition.x = midDist;
				pipPosition.x += backExtra * Sin30Degrees;
				pipPosition.y = -rightDist;
				pipPosition.y += backExtra * Cosine30Degrees;
				pipPosition += backPosition;
				float rotation = Mathf.Rad2Deg * Mathf.Atan2 (Mathf.Abs (backDist + midDist + pipPosition.x),
					Mathf.Abs (-rightDist + pipPosition.y));
				results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
			}
		}

		zaldatro.Utilities.DebugAssert (results.Count == numPips, "Number of pip positions does not equal the number of pips");
		return results;
	}

	private static List<PipPosition> DetermineConvexPipPositions (MapConfig mapConfig, int numPips)
	{
		List<PipPosition> results = new List<PipPosition> ();

		float rightDist = mapConfig.HexPixelSize.y * 0.5f;
		float backDist = mapConfig.HexPixelSize.x * 0.5f;
		float midDist = mapConfig.HexPixelSize.x * 0.25f;
		float forwardDist = mapConfig.HexPixelSize.x * 0.125f;

		int frontLength = Mathf.Min (numPips, 5);

		float pipWidthSum = mapConfig.HexPixelSize.y / (frontLength);

		float firstFar = pipWidthSum * -0.5f; //Begin at 1 edge

		for (int i = 0; i < frontLength; i++)
        {
			Vector2 pipPosition = new Vector2 ();

			firstFar += pipWidthSum;
			// This mirrors the concave shape: the upper half bends along the 30 degree line and
			// the lower half runs straight down. For y 100 and 5 markers, the slots are (34.64,
			// 20), (17.32, 10), (0, 0), (0, -20), (0, -40).
			if (firstFar > rightDist)
            {
				float distLeftOver = firstFar - rightDist;
				pipPosition.x = 0;
				pipPosition.y = -distLeftOver;
			}
			else {
				float firstClose = rightDist - firstFar;

				pipPosition.x = 0;
				pipPosition.x += firstClose * Cosine30Degrees;
				pipPosition.y = 0;
				pipPosition.y += firstClose * Sin30Degrees;
			}
            
			// The rotation is 90 minus the angle from this marker's offset terms, using the same
			// distances as in the concave case.
			float rotation = 90 - Mathf.Rad2Deg * Mathf.Atan2 (Mathf.Abs (rightDist + pipPosition.y),
				Mathf.Abs (backDist + midDist - pipPosition.x));
			results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
		}

		int backLength = numPips - 5;

		if (backLength > 0)
        {
			// The second row is placed exactly as in the concave shape; only its rotation formula
			// differs.
			float backWidth = backDist / backLength;
			float backExtra = backWidth * -0.5f;		//Begin at one edge
			Vector2 backPosition = new Vector2(-Cosine30Degrees *forwardDist, Sin30Degrees *forwardDist);
			for (int i = 0; i < backLength; i++)
            {
				Vector2 pipPosition = new Vector2 ();

				backExtra += backWidth;
				pipPosition.x = midDist;
				pipPosition.x += backExtra * Sin30Degrees;
				pipPosition.y = -rightDist;
				pipPosition.y += backExtra * Cosine30Degrees;
				pipPosition += backPosition;
				float rotation = 90 - Mathf.Rad2Deg * Mathf.Atan2 (Mathf.Abs (rightDist + pipPosition.y),
					Mathf.Abs (backDist + midDist - pipPosition.x));
				results.Add (new PipPosition (pipPosition, Quaternion.Euler (0, 0, rotation)));
			}
		}

		zaldatro.Utilities.DebugAssert (results.Count == numPips, "Number of pip positions does not equal the number of pips");
		return results;
	}
}
