/*
 * Fills one calendar row for a single turn. It sets the date, turn and initiative labels, then
 * adds a FormationMarker to the CSA or USA grid for each formation with units entering on that
 * turn. Units of one formation share a marker, and each unit appends its strength to the marker's
 * label. The row then widens its widget to fit both grids and asks the parent table to reposition.
 * Like Calendar, SetGameState only marks the row dirty; the work runs in Start or Update.
 */
using System.Collections.Generic;
using UnityEngine;
using veltatia;
using System.Text;

public class CalendarHour : MonoBehaviour
{

    public GameObject MarkerPrefab;
    bool dirty;
    int turn;
    GameState state;
    UIGrid csaUnitsGrid;
    UIGrid usaUnitsGrid;

    /// <summary>
    /// Calendar calls SetGameState right after Instantiate, so the flag can already be set when
    /// Start runs.
    /// </summary>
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

    public void SetGameState(GameState aState, int aTurn)
    {
        this.turn = aTurn;
        this.state = aState;
        dirty = true;
    }

    void InitWithGameState()
    {
        dirty = false;
        
        // The table may be null if the row is not under a UITable; it is checked before use at the
        // end.
        UITable table = transform.parent.GetComponent<UITable>();
        UIGrid[] grids = GetComponentsInChildren<UIGrid>();
        foreach (UIGrid g in grids) {
            // Grids are told apart by their parent's name; a grid under any other name is not
            // kept.
            if (g.transform.parent.gameObject.name == "Cal CSA Units") {
                this.csaUnitsGrid = g;
            } else if (g.transform.parent.gameObject.name == "Cal USA Units") {
                this.usaUnitsGrid = g;
            }
        }

        UILabel[] cals = GetComponentsInChildren<UILabel>();
        foreach (UILabel l in cals)
        {
            if (l.gameObject.name == "CalDate")
            {
                // Only the day comes from the turn; month and year are fixed text.
                l.text = "July " + state.DateTimeFromTurn(turn).Day + ", 1863";

            }
            else if (l.gameObject.name == "CalTime")
            {
                l.text = "Turn " + turn;
            }
            else if (l.gameObject.name == "Initiative")
            {
                // Any faction other than CSA or USA shows as None.
                Formation.FactionType initiativeFaction = state.Scenario.CombatInitiativeOnTurn(turn);

                if (initiativeFaction == Formation.FactionType.CSA)
                {
                    l.text = "Initiative: CSA";
                }
                else if (initiativeFaction == Formation.FactionType.USA)
                {
                    l.text = "Initiative: USA";
                }
                else
                {
                    l.text = "Initiative: None";
                }
            }
        }


        // kill old children
        while (usaUnitsGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(usaUnitsGrid.transform.GetChild(0).gameObject);
        }
        while (csaUnitsGrid.transform.childCount > 0)
        {
            NGUITools.Destroy(csaUnitsGrid.transform.GetChild(0).gameObject);
        }
        // add formations

        // collapse units into formations
        Dictionary<Formation, FormationMarker> formations = new Dictionary<Formation, FormationMarker>();
        foreach (Unit u in state.Units)
        {
            // Only units whose StartingTurn matches this row are shown.
            if (u.StartingTurn != turn)
            {
                continue;
            }            

            FormationMarker m = null;
            if (formations.TryGetValue(u.Formation, out m))
            {
                // A formation whose first unit has strength 5 reads "Name\n5"; a second unit of
                // strength 3 makes it "Name\n5/3".
                m.nameLabel.text = m.nameLabel.text + "/" + u.Strength;
            }
            else
            {
                GameObject newm = Instantiate(MarkerPrefab) as GameObject;
                m = newm.GetComponent<FormationMarker>();
                formations.Add(u.Formation, m);
                m.InitWithFormation(u.Formation, Formation.FactionType.Neutral);


                if (u.Formation.Faction == Formation.FactionType.CSA)
                {
                    newm.transform.parent = csaUnitsGrid.transform;
                }
                else
                {
                    newm.transform.parent = usaUnitsGrid.transform;
                }
                newm.transform.localScale = new Vector3(1, 1);

                m.nameLabel.text = m.nameLabel.text + "\n" +  u.Strength;
            }

            // The marker's Entry label shows this unit's entry locations, for a new marker and an existing one alike.
            UILabel[] loc = m.GetComponentsInChildren<UILabel>();
            foreach (UILabel n in loc) {
                if (n.gameObject.name == "Entry") {
                    StringBuilder locationList = new StringBuilder();
                           // Entry labels are appended with no separator, and the text is
                           // rewritten after each location, ending with all matches.
                           foreach (int locations in u.StartingLocations) {
                            foreach (System.Collections.Generic.KeyValuePair<int, string> Locs in state.Scenario.EntryLabels) {
                                if (locations == Locs.Key) {
                                    string AddLocs = Locs.Value;
                                    locationList.Append(AddLocs.ToString());                       
                                }
                            }
                            n.text=locationList.ToString();                                             
                        }                                
                }
            }       

        }

        usaUnitsGrid.Reposition();
        csaUnitsGrid.Reposition();

        UIWidget w = GetComponent<UIWidget>();
        // Width only grows: each grid needs its child count times its cell width, so 3 markers at
        // cellWidth 120 need at least 360.
        w.width = (int)Mathf.Max(usaUnitsGrid.transform.childCount * usaUnitsGrid.cellWidth, w.width);
        w.width = (int)Mathf.Max(csaUnitsGrid.transform.childCount * csaUnitsGrid.cellWidth, w.width);

        if (table != null)
        {
            table.Reposition();
            table.repositionNow = true;
        }
    }

}
