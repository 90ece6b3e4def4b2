/*
 * Draws the turn record calendar: the markers still pending, the markers already pulled, the
 * marker now active for each side, and map badges for reinforcements arriving this turn.
 * InitWithGameState runs from Start or Update whenever the record is dirty. It finds the active
 * slots and four grids by object name, empties the grids and fills them with fresh copies of
 * MarkerPrefab. InitChitsWithGameState is a separate entry point that fills only the pending
 * grids, sets the turn text and redraws the reinforcement badges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using veltatia;

public class TurnRecord : MonoBehaviour
{
    /// <summary>
    /// Holds the map sprites created by the last badge pass so the next pass can destroy them.
    /// </summary>
    List <GameObject> reinforcementBadgeSprites;
    public GameObject MarkerPrefab;
    public TMPro.TextMeshPro turnRecord;
    private GameState state;
    private Marker activeMarker;
    private FormationMarker csaActive;
    private FormationMarker usaActive;
    private UIGrid csaPendingGrid;
    private UIGrid usaPendingGrid;
    private UIGrid csaDoneGrid;
    private UIGrid usaDoneGrid;
    /// <summary>
    /// Starts true so the first Start builds the calendar even before any state is set. With a null
    /// state, that first build only hides the active slots and empties the grids.
    /// </summary>
    private bool dirty = true;

    void Awake(){
        reinforcementBadgeSprites=new List <GameObject>();
    }
// Use this for initialization
    void Start()
    {
        if (dirty)
        {
            InitWithGameState();
        }
    }

    void Update()
    {
        if (dirty)
        {
            InitWithGameState();
        }
    }

    public void SetGameState(GameState aState, Marker anActiveMarker)
    {
        state = aState;
        activeMarker = anActiveMarker;
        dirty = true;
    }

    public void InitWithGameState()
    {
        Debug.Log("TurnRecord INIT");
        dirty = false;

        // Slots are found by object name on every rebuild. If no child carries one of the names,
        // that field stays null or keeps its earlier value.
        foreach (var formationMarker in GetComponentsInChildren<FormationMarker>())
        {
            if (formationMarker.gameObject.name == "CSA Active")
            {
                csaActive = formationMarker;
            }
            else if (formationMarker.gameObject.name == "USA Active")
            {
                usaActive = formationMarker;
            }
        }

        // The active marker shows in the slot for its formation's faction, and the other slot is
        // hidden. A null marker, a marker without a formation, or any other faction hides both
        // slots.
        if (activeMarker != null && activeMarker.Formation != null && activeMarker.Formation.Faction == Formation.FactionType.CSA)
        {
            csaActive.gameObject.SetActive(true);
            csaActive.InitWithFormation(activeMarker.Formation, activeMarker.CombatFaction);
            usaActive.gameObject.SetActive(false);
        }
        else if (activeMarker != null && activeMarker.Formation != null && activeMarker.Formation.Faction == Formation.FactionType.USA)
        {
            usaActive.gameObject.SetActive(true);
            usaActive.InitWithFormation(activeMarker.Formation, activeMarker.CombatFaction);
            csaActive.gameObject.SetActive(false);
        }
        else
        {
            usaActive.gameObject.SetActive(false);
            csaActive.gameObject.SetActive(false);
        }

        // Grids are identified by the name of their parent object, not by their own name.
        foreach (var grid in GetComponentsInChildren<UIGrid>())
        {
            if (grid.transform.parent.gameObject.name == "CSA Pending")
            {
                csaPendingGrid = grid;
            }
            else if (grid.transform.parent.gameObject.name == "USA Pending")
            {
                usaPendingGrid = grid;
            }
            else if (grid.transform.parent.gameObject.name == "CSA Done")
            {
                csaDoneGrid = grid;
            }
            else if (grid.transform.parent.gameObject.name == "USA Done")
            {
                usaDoneGrid = grid;
            }
        }

        //Clear out any formation markers that were in place in the calendar
        while (csaPendingGrid.transform.childCount > 0)
        {
            // Child 0 is removed until none remain. The loop ends only if each destroy takes the
            // child out of the grid at once; a destroy deferred to the end of the frame would
            // leave childCount unchanged.
            NGUITools.Destroy(csaPendingGrid.transform.GetChild(0).gameObject);
        }

        while (usaPendingGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(usaPendingGrid.transform.GetChild(0).gameObject);
        }

        while (csaDoneGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(csaDoneGrid.transform.GetChild(0).gameObject);
        }

        while (usaDoneGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(usaDoneGrid.transform.GetChild(0).gameObject);
        }

        // The grids are emptied before this check, so a null state leaves an empty calendar.
        if (state == null)
        {
            return;
        }

        foreach (var marker in state.Markers.PulledMarkers)
        {
            // The active marker is skipped here because it is already shown in its side's active
            // slot.
            if (marker.Equals(activeMarker))
            {
                continue;
            }

            var markerObject = Instantiate(MarkerPrefab) as GameObject;
            var markerComponent = markerObject.GetComponent<FormationMarker>();
            markerComponent.InitWithFormation(marker.Formation, marker.CombatFaction);
            // Any faction other than CSA goes to the USA grid.
            if (marker.Faction == Formation.FactionType.CSA)
            {
                markerObject.transform.parent = csaDoneGrid.transform;
            }
            else
            {
                markerObject.transform.parent = usaDoneGrid.transform;
            }
            // Assigning transform.parent keeps the world scale, so the local scale is reset to
            // match the grid.
            markerObject.transform.localScale = Vector3.one;

        }

        // Reposition lays out the new children in grid order once all of them are attached.
        usaDoneGrid.Reposition();
        csaDoneGrid.Reposition();

        // Every unpulled marker goes to a pending grid, with no exception for the active marker.
        foreach (var marker in state.Markers.UnpulledMarkers)
        {
            GameObject markerObject = (GameObject)Instantiate(MarkerPrefab);
            var markerComponent = markerObject.GetComponent<FormationMarker>();
            markerComponent.InitWithFormation(marker.Formation, marker.CombatFaction);
            if (marker.Faction == Formation.FactionType.CSA)
            {
                markerObject.transform.parent = csaPendingGrid.transform;
            }
            else
            {
                markerObject.transform.parent = usaPendingGrid.transform;
            }
            markerObject.transform.localScale = Vector3.one;
        }

        usaPendingGrid.Reposition();
        csaPendingGrid.Reposition();

    }

    public void InitChitsWithGameState(GameState myState)
    {
        state = myState;
        string day="1st ";
        // The day text follows fixed turn thresholds: up to turn 11 gives 1st, 12 through 22 give
        // 2nd, and 23 onward gives 3rd. For example, turn 23 reads July 3rd Hours 23.
        if (state.Turn>11)
        {
            day="2nd ";
        }
        if (state.Turn>22)
        {
            day="3rd";
        }

        turnRecord.text="July "+day+" Hours "+state.Turn;

        // Only the pending grids are looked up and cleared here; the done grids and the active
        // slots keep their contents.
        foreach (var grid in GetComponentsInChildren<UIGrid>())
        {
            if (grid.transform.parent.gameObject.name == "CSA Pending")
            {
                csaPendingGrid = grid;
            }
            else if (grid.transform.parent.gameObject.name == "USA Pending")
            {
                usaPendingGrid = grid;
            }
        }

        while (csaPendingGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(csaPendingGrid.transform.GetChild(0).gameObject);
        }

        while (usaPendingGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(usaPendingGrid.transform.GetChild(0).gameObject);
        }

        if (state == null)
        {
            Debug.LogError(" null state");
            return;
        }

        foreach (var marker in state.Markers.UnpulledMarkers)
        {
            GameObject markerObject = (GameObject)Instantiate(MarkerPrefab);
            var markerComponent = markerObject.GetComponent<FormationMarker>();
            markerComponent.InitWithFormation(marker.Formation, marker.CombatFaction);
            if (marker.Faction == Formation.FactionType.CSA)
            {
                markerObject.transform.parent = csaPendingGrid.transform;
            }
            else
            {
                markerObject.transform.parent = usaPendingGrid.transform;
            }
            markerObject.transform.localScale = Vector3.one;
      
        }

        // Pulled markers also go to the pending grids here, after the unpulled ones, so this view
        // lists the markers of both lists together.
        foreach (var marker in state.Markers.PulledMarkers)
        {

            GameObject markerObject = (GameObject)Instantiate(MarkerPrefab);
            var markerComponent = markerObject.GetComponent<FormationMarker>();
            markerComponent.InitWithFormation(marker.Formation, marker.CombatFaction);
            if (marker.Faction == Formation.FactionType.CSA)
            {
                markerObject.transform.parent = csaPendingGrid.transform;
            }
            else
            {
                markerObject.transform.parent = usaPendingGrid.transform;
            }
            markerObject.transform.localScale = Vector3.one;

        }
        ShowReinforcementBadges(myState);
        usaPendingGrid.Reposition();
        csaPendingGrid.Reposition();
    }

    private void ShowReinforcementBadges(GameState myState)
    {
        //First wipe out any existing badges
        foreach (GameObject go in reinforcementBadgeSprites){
            // The badges from the previous call are destroyed and the list emptied, so badges do
            // not pile up from turn to turn.
            Destroy(go);

        }
        reinforcementBadgeSprites.Clear();

        // Maps a hex number to the distinct badge sprite names of units starting there this turn.
        var list = new Dictionary<int,List<string>>();

        //First build a list of the hexes and the badge sprites they will have.
        foreach (var unit in myState.Units)
        {


            // Only units whose StartingTurn equals the current turn contribute. A unit with
            // several starting hexes adds its badge to each of them.
            if (unit.StartingTurn==myState.Turn){
                foreach (int startingHex in unit.StartingLocations)
                {

                    string badgeName="calendar_badge_";
                    if (unit.Formation.Faction == Formation.FactionType.CSA)
                    {
                        // The name is built from the side and the unit's Badge, so two units of
                        // the same side and badge on one hex share a single entry. A CSA unit with
                        // Badge b yields calendar_badge_csa_b_.
                        badgeName=badgeName+"csa_"+unit.Badge+"_";
                    }
                    else
                    {
                        badgeName=badgeName+"usa_"+unit.Badge+"_";
                    }
                    if (!list.ContainsKey(startingHex))
                    {
                        List<string> newKey= new List<string>();
                        newKey.Add(badgeName);
                        list.Add(startingHex,newKey);
                    }
                    else
                    {
                        if (!list[startingHex].Contains(badgeName))
                        {
                            list[startingHex].Add(badgeName);
                        }

                    }
                }

            }
           
        }

        //Make sure we don't do this on the navigation scenario
        if (myState.Scenario.Name=="PickettsCharge" || myState.Scenario.Name == "BestThreeHoursUSA")
        {
            // No badges are drawn for these two scenarios, though the earlier ones were already
            // destroyed above.
            return;
        }

        //For each key in the dictionary, get the info to create a sprite in unity
        foreach (var pair in list)
        {
            int hex=pair.Key;
            List<string> badges = pair.Value;
            ShowReinforcementBadgesForHex(hex, badges);
        }
    }

    private void ShowReinforcementBadgesForHex(int hex, List<string> badges)
    {
        // The hex is converted to a map pixel position through the shared mapper, and the badges
        // are laid out around that point.
        Vector2 unitPosition = UnityMain.mapper.PixelForHex(hex,UnityMain.mapper.game.State.Map.Hexgrid);
        Vector3 position = new Vector3();
        GameObject sprite = null;
        // With one badge, it sits on the hex point. With two, they sit 30 units left and right of
        // it. With three, two sit 20 units below and one 20 units above. For a point at (100, 50),
        // three badges land at (70, 30), (130, 30) and (100, 70).
        switch (badges.Count)
        {
            case 1:
                position=new Vector3(unitPosition.x,unitPosition.y,0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position,Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[0]);
                break;

            case 2:
                position=new Vector3(unitPosition.x-30f,unitPosition.y,0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position,Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[0]);
                position = new Vector3(unitPosition.x+30f, unitPosition.y, 0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position, Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[1]);
                break;

            case 3:
                position = new Vector3(unitPosition.x - 30f, unitPosition.y-20f, 0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position, Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[0]);
                position = new Vector3(unitPosition.x + 30f, unitPosition.y-20f, 0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position, Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[1]);
                position = new Vector3(unitPosition.x, unitPosition.y+20f, 0f);
                sprite = (GameObject)Instantiate(Resources.Load("Prefabs/ReinforcementSprite"), position, Quaternion.identity);
                reinforcementBadgeSprites.Add(sprite);
                sprite.GetComponent<SpriteRenderer>().sprite=Resources.Load<Sprite>("Images/Badges/"+badges[2]);
                break;

            default:
                // A hex with four or more badges logs an error and gets no badge at all.
                Debug.LogError("Number of badges is not in 1 - 3 range");
                break;
        }

    }

}
