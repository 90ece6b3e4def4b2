/*
 * Fills the start-of-game victory panel from the current game state. It works out both sides'
 * victory point totals and the number of objectives the CSA holds. It then writes the scenario
 * name, description, turn range and victory conditions into child TextMeshPro labels, each picked
 * out by its GameObject name.
 */
using TMPro;
using UnityEngine;
using veltatia;
using veltatia.orders;

public class GameStart : VictoryConditions
{
    public TextMeshPro victoryConditionsTitle;

    [SerializeField] private GameObject separator;

    /// <summary>
    /// Reads state and victoryCheck from the base class, so both must be set before this runs.
    /// Child labels whose names match none of the cases are left unchanged.
    /// </summary>
    internal override void InitWithGameState()
    {
        var vpUsa = state.EvaluateVictoryPoints(Formation.FactionType.CSA);
        var vpCsa = state.EvaluateVictoryPoints(Formation.FactionType.USA);
        // Each objective the USA holds adds 10 to the USA total shown; e.g. 2 held objectives add
        // 20.
        vpUsa += state.Map.GetHeldObjectives(Formation.FactionType.USA).Count*10;

        var heldCsa = state.Map.GetHeldObjectives(Formation.FactionType.CSA).Count;
        var countCsa = 0;
        foreach (Map.Objective obj in state.Map.Objectives)
        {
            if (obj.Aspirant == Formation.FactionType.CSA) ++countCsa;
        }
        var scen = state.Scenario;
        // Labels are matched by exact object name, so a renamed child in the scene silently loses
        // its text.
        foreach (TextMeshPro t in gameObject.GetComponentsInChildren<TextMeshPro>())
        {
            if (t.gameObject.name == "ScenarioName")
            {
                t.text = state.Meta.ScenarioName;
            }
            else if (t.gameObject.name == "ScenarioDescription")
            {
                t.text = state.Meta.ScenarioDescription;
            }
            else if (t.gameObject.name == "Time")
            {
                t.text = "Turn " + state.Turn + " to " + scen.EndingTurn;
            }
            else if (t.gameObject.name == "VictoryConditions")
            {
                t.text = "Turn " + victoryCheck.Turn + " Victory Conditions";
            }
            else if (t.gameObject.name == "SpoilerAlert")
            {
                t.text = "Attention: victory status is evaluated at the end of turn " + victoryCheck.Turn + ".";
            }
            else if (t.gameObject.name == "CSAVictory")
            {
                t.text = "CSA Victory: conquer 2 objective hexes. Currently holds " + heldCsa + " objectives.";
            }
            else if (t.gameObject.name == "USAVictory")
            {
                // Each side's total is counted from the other side's losses, as in VictoryPointsText.
                t.text = "USA Victory: have more VPs than CSA. Currently " + vpUsa + " USA vs " + vpCsa + " CSA.";
            }
        }
        // Sets the title to the same wording as the VictoryConditions label. The separator object
        // is shown only once all the text is in place.
        victoryConditionsTitle.text = "Turn " + victoryCheck.Turn + " Victory Conditions";
        separator.SetActive(true);
    }
}
