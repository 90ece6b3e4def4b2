/*
 * Builds a column of CalendarHour rows, one per turn from the state's current turn through the
 * scenario's ending turn, under a UITable. SetGameState only marks the calendar dirty; the rebuild
 * runs on the next Update. Update also refits the rows whenever the panel's height differs from
 * lastHeight.
 */
using System.Collections.Generic;
using UnityEngine;
using veltatia;
using zaldatro;

public class Calendar : MonoBehaviour
{

    public GameObject CalHourPrefab;

    bool dirty;
    GameState state;
    internal float lastHeight;
    UITable table;

    void Start()
    {
        table = gameObject.GetComponentInChildren<UITable>();

        // make calendar fill the whole panel
        zaldatro.Utilities.JustifyInPanel(table.gameObject,table.GetComponentInParent<UIPanel>(), AxisType.Y_Only);
    }

    void Update()
    {
        if (dirty)
        {
            InitWithGameState();
        }

        // lastHeight starts at 0, so the first Update resizes; after that, only a change in panel
        // height triggers it.
        if (lastHeight != table.GetComponentInParent<UIPanel>().height)
        {
            ResizeCalendarHours();            
        }
    }

    public void SetGameState(GameState aState)
    {
        this.state = aState;
        dirty = true;
    }

    void ResizeCalendarHours()
    {
        // make calendar hours fill the whole panel
        UIPanel panel = table.GetComponentInParent<UIPanel>();
        foreach (Transform go in table.transform)
        {
            zaldatro.Utilities.ResizeToPanel(go.gameObject, panel, AxisType.Y_Only);           
        }
        table.repositionNow = true;
        // Recording the height here stops Update from resizing again on every frame.
        lastHeight = panel.height;
    }

    void InitWithGameState()
    {
        dirty = false;

        // make calendar fill the whole panel
        UIPanel panel = table.GetComponentInParent<UIPanel>();

        // kill old children
        while (table.transform.childCount > 0)
        {
            NGUITools.Destroy(table.transform.GetChild(0).gameObject);
        }

        // With Turn 3 and EndingTurn 10 this makes 8 rows; if Turn is past EndingTurn, none are
        // made.
        for (int i = state.Turn; i <= state.Scenario.EndingTurn; ++i)
        {
            GameObject newcal = Instantiate(CalHourPrefab) as GameObject;
            CalendarHour comp = newcal.GetComponent<CalendarHour>();
            comp.SetGameState(state, i);
            newcal.transform.parent = table.transform;
            newcal.transform.localScale = new Vector3(1, 1);
            newcal.gameObject.name = "CalHour" + i;
        }

        // make calendar fill the whole panel
        ResizeCalendarHours();

        // Repositions again after 0.1 s, once the new rows have run their own deferred setup in
        // Update.
        StartCoroutine(PostInit());
    }

    public System.Collections.IEnumerator PostInit() {
        yield return new WaitForSeconds(0.1f);
        table.Reposition();
    }
}
