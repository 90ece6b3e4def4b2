/*
 * Draws map feedback for a hex-based battle: objective flags, fading hit and death marks, attack
 * and bombard smoke, and camera pans. Every position comes from UnityMain.mapper.PixelForHex on
 * the current game state's hexgrid, so each visual lands on the pixel position of a hex id. Awake
 * must run before the other methods, because it fills animationTimings and creates the objective
 * holder and dictionary that NewGameSetup and UpdateObjectives share. Short-lived effects go under
 * two lazily built containers. Anything under BlockingFeedback holds back the Continue input,
 * which Update sends once that container is gone and ContinueAfterFeedback is set.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using veltatia;

/// <summary>
/// Derived from GUIController to provide custom 2D UI management.
/// </summary>
public class MapSceneController : VeltatiaGUIController 
{
    /// <summary>
    /// if the player lost
    /// </summary>
    public int loses;
    /// <summary>
    /// Found among this object's children in Awake. FocusOnUnit and FocusOnHexes call it directly,
    /// so both throw if no InputHandler child exists.
    /// </summary>
    InputHandler inputHandler;
    

    /// <summary>
    /// AnimationTimings - defines the timings for all the animations
    /// </summary>
    public GameObject animTimings;
    /// <summary>
    /// Awake overwrites this with AnimationTimings.Instance, replacing any Inspector value. The hit
    /// and death coroutines read DamageAppear, DamageLinger and DamageDisappear from it.
    /// </summary>
    public AnimationTimings animationTimings;
    public GameObject ContainerPrefab;
    /// <summary>
    /// Callers set this to request a Continue input. Update sends it on the first frame where the
    /// blocking container is null or destroyed, then clears the flag, so each request fires once.
    /// </summary>
    public bool ContinueAfterFeedback = false;

    /// <summary>
    /// Holds one marker GameObject per objective hex id. UpdateObjectives removes and destroys an
    /// existing entry before adding its replacement, so Add never meets a duplicate key on those
    /// paths.
    /// </summary>
    Dictionary<int, GameObject> objectiveObjects;
    GameObject objectiveHolder;

    /// <summary>
    /// Backing fields that Update reads directly, so checking them does not recreate a container
    /// the way the properties do.
    /// </summary>
    GameObject blockingFeedback;
    GameObject detachedFeedback;

    /// <summary>
    /// Built from ContainerPrefab on first access and parented to this object. Once it is
    /// destroyed, Unity's overloaded null check makes the next access build a fresh container.
    /// </summary>
    public GameObject BlockingFeedback
    {
        get
        {
            if (blockingFeedback == null)
            {
                blockingFeedback = Instantiate(ContainerPrefab) as GameObject;
                blockingFeedback.transform.parent = gameObject.transform;
                blockingFeedback.name = "Blocking Feedback";
            }
            return blockingFeedback;
        }
    }

    /// <summary>
    /// Uses the same lazy pattern as BlockingFeedback. Update never looks at this container, so
    /// effects grouped here never delay the Continue input.
    /// </summary>
    public GameObject DetachedFeedback
    {
        get
        {
            if (detachedFeedback == null)
            {
                detachedFeedback = Instantiate(ContainerPrefab) as GameObject;
                detachedFeedback.transform.parent = gameObject.transform;
                detachedFeedback.name = "Detached Feedback";
            }
            return detachedFeedback;
        }
    }

    /// <summary>
    /// Awake is called by Unity during early initialization, when the GameObject
    /// is loaded into the scene.  Usually you would do initialization that
    /// depends on other GameObject's here in Start().
    /// </summary>
    private void Awake()
    {
        animationTimings = AnimationTimings.Instance;

        // Parent for all objective markers, kept apart from the two feedback containers.
        objectiveHolder = new GameObject("Objective Hexes");
        objectiveHolder.transform.parent = transform;
        objectiveObjects = new Dictionary<int, GameObject>();

        // Only the first InputHandler found in the children is used.
        inputHandler = GetComponentInChildren<InputHandler>();
    }

    /// <summary>
    /// Update is called once per frame by Unity to update dynamic GameObjects.
    /// </summary>
    private void Update()
    {
        // Reads the field rather than the property, so a missing container is not rebuilt by this
        // check. A destroyed GameObject compares equal to null in Unity, so this fires after
        // something destroys the blocking container.
        if (ContinueAfterFeedback == true && blockingFeedback == null)
        {
            UnityMain.SetInputSelection(null,UnityMain.InputSelectionType.Continue);
            ContinueAfterFeedback = false;
        }


    }


    /// <summary>
    /// NewGameSetup - called When creating a new game. Sets up the Objectives on the map
    /// </summary>
    public void NewGameSetup()
    {
        //load resources for buildings
        var csaUnoccupied = Resources.Load("Images/MapFeedback/CSAUnoccupied") as GameObject;
        var usaUnoccupied = Resources.Load("Images/MapFeedback/USAUnoccupied") as GameObject;

        var csaOccupied = Resources.Load("Images/MapFeedback/CSAOccupied") as GameObject;
        var usaOccupied = Resources.Load("Images/MapFeedback/USAOccupied") as GameObject;

        // If any one of the four prefabs fails to load, the method logs an error and places no
        // markers at all.
        if (csaUnoccupied == null || usaUnoccupied == null || csaOccupied == null || usaOccupied == null)
        {
            Debug.LogError("Missing Resources for Mapfeedback!");
            return;
        }

        //iterate through each objective
        foreach (var ob in UnityMain.mapper.game.State.Map.Objectives)
        {

            var pixel = UnityMain.mapper.PixelForHex(ob.Hex, UnityMain.mapper.game.State.Map.Hexgrid);
            // z is fixed at 1 for every objective marker.
            var basePosition = new Vector3(pixel.x, pixel.y, 1f);

            // Repeated calls only add objectives that have no marker yet. Existing markers stay as
            // they are, even if ownership has changed since.
            if (objectiveObjects.ContainsKey(ob.Hex))
                continue;

            // Objectives whose ActiveTurn lies in the future are skipped. For example, ActiveTurn
            // 5 on turn 3 gets no marker, while ActiveTurn 3 on turn 3 does.
            if (ob.ActiveTurn > UnityMain.mapper.game.State.Turn)
                continue;


            //check objective type and place corresponding resource
            if (ob.Aspirant == Formation.FactionType.CSA)
            {
                // The occupied prefab is used when the aspirant faction also owns the objective,
                // otherwise the unoccupied one. Each marker is named by its hex id and parented
                // under the holder.
                if (ob.Aspirant == ob.Owner)
                {
                    var temp = Instantiate(csaOccupied, basePosition, transform.rotation) as GameObject;
                    objectiveObjects.Add(ob.Hex, temp);
                    temp.name = ob.Hex.ToString();
                    temp.transform.parent = objectiveHolder.transform;
                }
                else
                {
                    var temp = Instantiate(csaUnoccupied, basePosition, transform.rotation) as GameObject;
                    objectiveObjects.Add(ob.Hex, temp);
                    temp.name = ob.Hex.ToString();
                    temp.transform.parent = objectiveHolder.transform;
                }
            }
            else if (ob.Aspirant == Formation.FactionType.USA)
            {
                if (ob.Aspirant == ob.Owner)
                {
                    var temp = Instantiate(usaOccupied, basePosition, transform.rotation) as GameObject;
                    objectiveObjects.Add(ob.Hex, temp);
                    temp.name = ob.Hex.ToString();
                    temp.transform.parent = objectiveHolder.transform;
                }
                else
                {
                    var temp = Instantiate(usaUnoccupied, basePosition, transform.rotation) as GameObject;
                    objectiveObjects.Add(ob.Hex, temp);
                    temp.name = ob.Hex.ToString();
                    temp.transform.parent = objectiveHolder.transform;
                }
            }
            else
                Debug.Log("Trying to place invalid objective flag");
        }
    }

    /// <summary>
    /// UpdateObjectives - On turn change, updates the objectives on the map
    /// </summary>
    /// <param name="hex">The Hex of the tower that changed owners</param>
    /// <param name="form">The faction corresponding to the tower that changed owners</param>
    public void UpdateObjectives(int hex, Formation.FactionType form)
    {
        //load resources for buildings
        var csaUnoccupied = Resources.Load("Images/MapFeedback/CSAUnoccupied") as GameObject;
        var usaUnoccupied = Resources.Load("Images/MapFeedback/USAUnoccupied") as GameObject;

        var csaOccupied = Resources.Load("Images/MapFeedback/CSAOccupied") as GameObject;
        var usaOccupied = Resources.Load("Images/MapFeedback/USAOccupied") as GameObject;

        // The position is computed once from the parameter, since only the objective on this hex
        // is touched.
        var pixel = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
        var basePosition = new Vector3(pixel.x, pixel.y, 1f);

        //iterate through current wave objectives
        foreach (var ob in UnityMain.mapper.game.State.Map.Objectives)
        {
            // Only the first active objective on this hex is rebuilt, because the break below ends
            // the loop after it. A match that is not yet active just continues the search.
            if (ob.Hex == hex)
            {
                if (ob.ActiveTurn > UnityMain.mapper.game.State.Turn)
                    continue;

                var objective = ob;
                if (objective.Aspirant == Formation.FactionType.CSA)
                {
                    if (objective.Aspirant == objective.Owner)
                    {
                        // Replacement step: take the old marker out of the dictionary and destroy
                        // it, then add the new one, keeping one entry per hex.
                        if (objectiveObjects.ContainsKey(hex))
                        {
                            var destroy = objectiveObjects[hex];
                            objectiveObjects.Remove(hex);
                            Destroy(destroy);
                        }
                        var temp = Instantiate(csaOccupied, basePosition, transform.rotation) as GameObject;
                        objectiveObjects.Add(hex, temp);
                        temp.name = ob.Hex.ToString();
                        temp.transform.parent = objectiveHolder.transform;
                    }
                    else if (objectiveObjects.ContainsKey(hex))
                    {
                        if (objectiveObjects.ContainsKey(hex))
                        {
                            var destroy = objectiveObjects[hex];
                            objectiveObjects.Remove(hex);
                            Destroy(destroy);
                        }
                        var temp = Instantiate(csaUnoccupied, basePosition, transform.rotation) as GameObject;
                        objectiveObjects.Add(hex, temp);
                        temp.name = ob.Hex.ToString();
                        temp.transform.parent = objectiveHolder.transform;
                    }
                }
                else if (objective.Aspirant == Formation.FactionType.USA)
                {
                    if (objective.Aspirant == objective.Owner)
                    {
                        if (objectiveObjects != null && objectiveObjects.ContainsKey(hex))
                        {
                            var destroy = objectiveObjects[hex];
                            objectiveObjects.Remove(hex);
                            Destroy(destroy);
                        }
                        var temp = Instantiate(usaOccupied, basePosition, transform.rotation) as GameObject;
                        objectiveObjects.Add(hex, temp);
                        temp.name = ob.Hex.ToString();
                        temp.transform.parent = objectiveHolder.transform;
                    }
                    else
                    {
                        // For a USA objective that USA does not own, the unoccupied marker is
                        // placed whether or not one existed before.
                        if (objectiveObjects.ContainsKey(hex))
                        {
                            var destroy = objectiveObjects[hex];
                            objectiveObjects.Remove(hex);
                            Destroy(destroy);
                        }
                        var temp = Instantiate(usaUnoccupied, basePosition, transform.rotation) as GameObject;
                        objectiveObjects.Add(hex, temp);
                        temp.name = ob.Hex.ToString();
                        temp.transform.parent = objectiveHolder.transform;
                    }
                }

                break;
            }
        }

    }

    /// <summary>
    /// ShowUnitDamage - shows damage sprite whenever a unit shows damage
    /// </summary>
    /// <param name="u">the unit that got hit</param>
    public void ShowUnitDamage(Unit u, int hex)
    { 
        // Invalid hexes are ignored without logging, unlike ShowUnitDeath.
        if (UnityMain.mapper.game.State.Map.Hexgrid.IsValidHex(hex))
        {//if it was a valid hex
            Vector2 spritePosition = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
            StartCoroutine(PerformUnitHit(u, spritePosition));
        }
    }

    /// <summary>
    /// PerformUnitHit - (coroutine) controls the display of the damage sprite
    /// </summary>
    /// <param name="u">the unit being hit</param>
    /// <param name="location">the location of the unit</param>
    public IEnumerator PerformUnitHit(Unit u, Vector2 location)
    {
        // Each hit gets its own container under DetachedFeedback, so hit marks never hold back the
        // Continue input.
        GameObject group = Instantiate(ContainerPrefab) as GameObject;
        group.transform.parent = DetachedFeedback.transform;
        group.name = "Unit " + u.Commander + " hit mark";



        // The prefab is loaded again on every hit.
        GameObject loadedSprite = Resources.Load("Images/MapFeedback/MapDamageObj") as GameObject;
        GameObject hitSprite = Instantiate(loadedSprite, (Vector3)location, transform.rotation) as GameObject;
        hitSprite.transform.parent = group.transform;
        var rend = hitSprite.GetComponentInChildren<SpriteRenderer>();
        // Starts fully transparent, then fades in, lingers, and fades out.
        rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, 0f);
            
        // Alpha rises by deltaTime / DamageAppear per frame until it reaches 0.9, not 1. For
        // example, DamageAppear 0.5 with 0.02 s frames adds 0.04 per frame and passes 0.9 after 23
        // frames, about 0.46 s.
        while (rend.color.a < 0.9f)
        {
            rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a + Time.deltaTime / animationTimings.DamageAppear);
            // WaitForSeconds(0) resumes on a later frame, so the fade advances one step per frame.
            yield return new WaitForSeconds(0f);
        }
        yield return new WaitForSeconds(animationTimings.DamageLinger);
        // Fade-out runs until alpha is zero or below, then the sprite is destroyed.
        while (rend.color.a > 0f)
        {
            rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a - Time.deltaTime / animationTimings.DamageDisappear);
            yield return new WaitForSeconds(0f);
        }
        Destroy(hitSprite);

    }

    /// <summary>
    /// ShowUnitDeath - show death sprite when unit dies
    /// </summary>
    /// <param name="u">unit that died</param>

    public void ShowUnitDeath(Unit u, int hex)
    {
        // Invalid hexes log a warning and show nothing.
        if (UnityMain.mapper.game.State.Map.Hexgrid.IsValidHex(hex))
        {//if it was a valid hex
            Vector2 spritePosition = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
            StartCoroutine(DeathSprite(u, spritePosition));
        }
        else
            Debug.LogWarning("Could not locate hex");
    }

    /// <summary>
    /// DeathSprite - (coroutine) controls the display of the death sprite
    /// </summary>
    /// <param name="u">the unit that died</param>
    /// <param name="location">the location of that unit</param>

    public IEnumerator DeathSprite(Unit u, Vector2 location)
    {
        GameObject loadedSprite = Resources.Load("Images/MapFeedback/DeathObj") as GameObject;

        GameObject group = Instantiate(ContainerPrefab) as GameObject;
        group.transform.parent = DetachedFeedback.transform;
        // The death mark has its own container under DetachedFeedback, like hit marks.
        group.name = "Unit " + u.Commander + " Death Mark";



        GameObject deathSprite = Instantiate(loadedSprite, (Vector3)location, transform.rotation) as GameObject;
        deathSprite.transform.parent = group.transform;


        var rend = deathSprite.GetComponentInChildren<SpriteRenderer>();
        // With no SpriteRenderer, the coroutine stops at once without fading or destroying the
        // sprite.
        if (rend == null)
            yield break;

        rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, 0f);

        // Uses the same fade as PerformUnitHit and reuses the damage timings.
        while (rend.color.a < 0.9f)
        {
            rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a + Time.deltaTime / animationTimings.DamageAppear);
            yield return new WaitForSeconds(0f);

            // Checked after each yield because the sprite can be destroyed while the coroutine is
            // suspended. Unity then reports the renderer as null, and the coroutine stops.
            if (rend == null)
            {
                Destroy(deathSprite);
                yield break;
            }
        }
        yield return new WaitForSeconds(animationTimings.DamageLinger);
        while (rend.color.a > 0f)
        {
            rend.color = new Color(rend.color.r, rend.color.g, rend.color.b, rend.color.a - Time.deltaTime / animationTimings.DamageDisappear);
            yield return new WaitForSeconds(0f);

            if (rend == null)
            {
                Destroy(deathSprite);
                yield break;
            }
        }

        Destroy(deathSprite);
    }


    /// <summary>
    /// HighlightUnit - unit highlighting is currently disabled, so this does nothing
    /// </summary>
    /// <param name="unit">the unit</param>
    /// <param name="highlight">highlight/unhighlight</param>
    /// <param name="color">desired color</param>
    public void HighlightUnit(UnitInfo unit, Boolean highlight, UnityEngine.Color color)
    {
    }

    public void UnHighlightAllUnits()
    {
    }


    /// <summary>
    /// FocusOnUnit - pans the camera to the desired unit
    /// </summary>
    /// <param name="u">the unit</param>
    public void FocusOnUnit(Unit u)
    {
        // The Unit is mapped to its scene UnitInfo by ID before panning.
        inputHandler.PanToUnit(UnitInfo.GetUnitWithID(u.ID));        
        
    }

    /// <summary>
    /// FocusOnHexes - pans the camera to show the desired hexes
    /// </summary>
    /// <param name="hexes">list of hexes(which will be averaged)</param>
    public void FocusOnHexes(List<int> hexes)
    {
        // The target is the plain average of the hex pixel positions, with z left at 0. For
        // example, hexes at (0,0) and (100,50) give (50,25,0).
        Vector3 location = Vector3.zero;
        foreach (var hex in hexes)
        {
            var point = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);
            location.x += point.x;
            location.y += point.y;
        }
        // An empty list divides by zero here. Float division then yields NaN coordinates rather
        // than an exception.
        location /= hexes.Count;

        inputHandler.PanToLocation(location);
    }

    /// <summary>
    /// UnitAttacking - Controls/Instantiates the attack particle effect
    /// (Based on Unit's Unit Type (Cavalry, Artillery, etc) and the target hex
    /// </summary>
    public void UnitAttacking(Unit attackUnit, int defenderHex)
    {
        Vector2 target = UnityMain.mapper.PixelForHex(defenderHex, UnityMain.mapper.game.State.Map.Hexgrid);
        // A pixel position of exactly (0,0) counts as off-map, so no animation starts. No warning
        // is logged here, unlike in UnitBombarding.
        if (target != Vector2.zero)
        {
            StartCoroutine(attackAnimation(attackUnit, target));
            return;
        }
        else
        {
            return;
        }
    }

    private IEnumerator attackAnimation(Unit sourceUnit, Vector2 targetLocation)
    {
        List<Transform> allChildren = new List<Transform>();

        var sourceInfo = UnitInfo.GetUnitWithID(sourceUnit.ID);



        // Pips are found by name: any transform under the unit whose name contains "Pip_". Each
        // one must carry a Pip component for the loop below.
        var trans = sourceInfo.GetComponentsInChildren<Transform>();
        foreach (Transform tran in trans)
        {
            if (tran.gameObject.name.Contains("Pip_"))
                allChildren.Add(tran);
        }

        // Smoke goes under DetachedFeedback while pip attacks go under BlockingFeedback, so only
        // the attacks hold back the Continue input.
        GameObject detachedGroup = Instantiate(ContainerPrefab) as GameObject;
        detachedGroup.transform.parent = DetachedFeedback.transform;
        detachedGroup.name = sourceUnit + " Attack Smoke";


        GameObject blockingGroup = Instantiate(ContainerPrefab) as GameObject;
        blockingGroup.transform.parent = BlockingFeedback.transform;
        blockingGroup.name = sourceUnit + " Attacks";


		// A random z rotation keeps repeated smoke from looking identical.
		Quaternion fireSmokeRot = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-180f, 180f));
        GameObject fog = null;
        GameObject fogObj = null;
		// The artillery checks come first, so a type matching both branches gets cannon fog. Unit
		// types matching neither branch get no fog.
		if (sourceUnit is ArtilleryUnit || sourceUnit is CavalryArtilleryUnit)
        {
            fogObj = Resources.Load("Prefabs/CannonFog") as GameObject;
        }
        else if (sourceUnit is CavalryUnit || sourceUnit is InfantryUnit)
        {
            fogObj = Resources.Load("Prefabs/MusketFog") as GameObject;
        }
        if (fogObj != null)
        {
            fog = Instantiate(fogObj, sourceInfo.transform.position, sourceInfo.gameObject.transform.rotation) as GameObject;
            fog.transform.parent = detachedGroup.transform;
            // The vector is applied in the fog's local space, which still holds the unit's
            // rotation. The random rotation set on the next line does not change this offset.
            fog.transform.Translate(transform.up*-100f);
            fog.transform.rotation = fireSmokeRot;
            // Flags the fog with DestroyIfDonePlaying on an added MapFeedback component.
            MapFeedback fogCleanup = fog.AddComponent<MapFeedback>();
            fogCleanup.DestroyIfDonePlaying = true;
        }
        if (fog != null)
        {
            // Moves every sprite under the fog onto the "Animations" sorting layer.
            SpriteRenderer[] rends = fog.GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer rend in rends)
                rend.sortingLayerName = "Animations";
        }



        foreach (Transform tran in allChildren )
        {
            // Each pip spawns its own attack visuals into the blocking group, aimed at the target
            // pixel.
            tran.gameObject.GetComponent<Pip>().InstantiateAttacks(blockingGroup, targetLocation, sourceUnit);
        }
        // The pip calls have already been made, and the coroutine ends after one frame.
        yield return new WaitForSeconds(0f);
    }

    public void UnitBombarding(Unit bombardUnit, int defenderHex)
    {
        Vector2 target = UnityMain.mapper.PixelForHex(defenderHex, UnityMain.mapper.game.State.Map.Hexgrid);
        // Uses the same (0,0) off-map rule as UnitAttacking, but logs a warning.
        if (target != Vector2.zero)
            StartCoroutine(bombardAnimation(bombardUnit, target));
        else
            Debug.LogWarning("UnitAttacking defender not on map?!" + bombardUnit + " " + defenderHex);
    }

    private IEnumerator bombardAnimation(Unit sourceUnit, Vector2 targetLocation)
    {
        List<Transform> allChildren = new List<Transform>();

        var sourceInfo = UnitInfo.GetUnitWithID(sourceUnit.ID);
        // The unit's PipSet is turned toward the target before the bombard and turned back after
        // it.
        PipSet pipSet = sourceInfo.GetComponent<PipSet>();

        var trans = sourceInfo.GetComponentsInChildren<Transform>();
        foreach (Transform tran in trans)
        {
            if (tran.gameObject.name.Contains("Pip_"))
                allChildren.Add(tran);
        }
        Vector2 p = new Vector2(pipSet.transform.position.x, pipSet.transform.position.y);
        // The angle is taken along the vector from target to unit and rounded to whole degrees.
        // For example, a unit at (0,0) and a target at (100,0) give direction (-100,0) and an
        // angle of 180.
        Vector2 finalDirection = p - targetLocation;
        var rotation = pipSet.transform.rotation;
        // The original z angle is saved so the set can be restored at the end.
        var z = rotation.eulerAngles.z;
        var newRot = Mathf.Round(Mathf.Atan2(finalDirection.y, finalDirection.x) * Mathf.Rad2Deg);
        pipSet.SetNewRotation(newRot, 0.2f);
        // Waits the same 0.2 s passed to SetNewRotation before spawning any effects.
        yield return new WaitForSeconds(0.2f);



        GameObject detachedGroup = Instantiate(ContainerPrefab) as GameObject;
        detachedGroup.transform.parent = DetachedFeedback.transform;
        detachedGroup.name =  sourceUnit + " Bombard Smoke";

        
        GameObject blockingGroup = Instantiate(ContainerPrefab) as GameObject;
        blockingGroup.transform.parent = BlockingFeedback.transform;
        blockingGroup.name = sourceUnit + " Bombards";

        //check for existing hit smoke
        var foundHit = false;
        // Looks for a TargetHitSmoke-tagged object at this exact target position using Vector2
        // equality. If one is found, neither target smoke nor cannon fog is created, but the pip
        // bombards still are.
        var games = GameObject.FindGameObjectsWithTag("TargetHitSmoke");
        foreach (var game in games)
        {
            var pos = new Vector2(game.transform.position.x, game.transform.position.y);
            if (pos != targetLocation)
                continue;

            //found smoke
            foundHit = true;
            break;
        }


        Quaternion fireSmokeRot = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-180f, 180f));

        if (foundHit == false)
        {
            // bombardment smoke
            var hitSmoke = Resources.Load("Prefabs/TargetSmoke") as GameObject;

            if (hitSmoke != null)
            {
                var smoke = Instantiate(hitSmoke, (Vector3)targetLocation, fireSmokeRot) as GameObject;
                smoke.transform.parent = detachedGroup.transform;
                // Target smoke is spawned at half scale.
                smoke.gameObject.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
                SpriteRenderer[] rends = smoke.GetComponentsInChildren<SpriteRenderer>();
                foreach (SpriteRenderer rend in rends)
                    rend.sortingLayerName = "Animations";

                MapFeedback cleanup = smoke.AddComponent<MapFeedback>();
                cleanup.DestroyIfDonePlaying = true;
            }
        }

        fireSmokeRot = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-180f, 180f));

        if (foundHit == false)
        {
            // bombardment smoke
            var fogObj = Resources.Load("Prefabs/CannonFog") as GameObject;
            if (fogObj != null)
            {
                // Unlike attackAnimation, the fog is spawned with the random rotation already set.
                // The +100 local offset below therefore points in a random direction around the
                // unit.
                var fog = Instantiate(fogObj, sourceInfo.transform.position, fireSmokeRot) as GameObject;
                fog.transform.parent = detachedGroup.transform;
                fog.transform.Translate(transform.up * 100f);
                SpriteRenderer[] rends = fog.GetComponentsInChildren<SpriteRenderer>();
                foreach (SpriteRenderer rend in rends)
                    rend.sortingLayerName = "Animations";

                MapFeedback cleanup = fog.AddComponent<MapFeedback>();
                cleanup.DestroyIfDonePlaying = true;
            }
        }
    


        foreach (Transform tran in allChildren)
        {
            // Bombard visuals go under BlockingFeedback, so they hold back the Continue input.
            tran.gameObject.GetComponent<Pip>().InstantiateBombards(blockingGroup, targetLocation);
        }
        // Restores the angle saved before turning, then waits 0.2 s before the coroutine ends.
        pipSet.SetNewRotation(z, 0.2f);
        yield return new WaitForSeconds(0.2f);
    }
}
