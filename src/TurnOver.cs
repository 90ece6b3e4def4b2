/*
 * Fills a turn-over panel from a game state and a just-pulled marker. SetGameState stores both and
 * marks the panel dirty, and the next Start or Update rebuilds it once. The pulled marker goes
 * into the first wheel slot and the other seven slots are filled at random from the remaining
 * markers. The turn, side and hours-remaining labels are then set, and the wheel tween and a chit
 * sound are played.
 */
using System.Collections.Generic;
using UnityEngine;
using veltatia;

public class TurnOver : MonoBehaviour
{
    private bool dirty = false;
    private GameState gameState;
    private Marker pulledMarker;

// Use this for initialization
    private void Start()
    {
        if (dirty)
        {
            InitWithGameState();
        }
    }

    private void Update()
    {
        if (dirty)
        {
            InitWithGameState();
        }
    }

    public void SetGameState(GameState aGameState, Marker aPulledMarker)
    {
         gameState = aGameState;
        pulledMarker = aPulledMarker;
        dirty = true;
    }

    private void InitWithGameState()
    {
        dirty = false;

        var markerParent = transform.Find("TO Window/TO Wheel Frame/TO Wheel Axis");
        var pulledUnit = markerParent.Find("TurnOverUnit1").GetComponent<FormationMarker>(); 
        pulledUnit.InitWithFormation(pulledMarker.Formation, pulledMarker.CombatFaction);

        var placeholderMarkers = new List<FormationMarker>();
        for (var i = 2; i <= 8; i++)
        {
            var marker = markerParent.Find("TurnOverUnit" + i).GetComponent<FormationMarker>();
            placeholderMarkers.Add(marker);
        }


        var movementMarkers = gameState.Markers.MovementMarkers;
        var combatMarkers = gameState.Markers.CombatMarkers;

        var random = new System.Random();
        var total = gameState.Markers.RemainingMarkerCount;
        var currentCount = total;
        // The loop stops when all seven slots are filled or when no markers remain, which also
        // keeps the modulo below from dividing by zero. currentCount is not reduced, so each slot
        // draws independently and one marker can fill several slots.
        while (placeholderMarkers.Count > 0 && currentCount > 0)
        {
            var choice = random.Next() % currentCount;
            var marker = placeholderMarkers[0];
            placeholderMarkers.RemoveAt(0);
            // Indices cover the movement markers first, then the combat markers. With 5 movement
            // markers, a choice of 6 selects combatMarkers[1], which fills the slot with a faction
            // and no formation.
            if (choice < movementMarkers.Count)
            {
                var formation = movementMarkers[choice];
                marker.InitWithFormation(formation, formation.Faction);
            }
            else
            {
                choice -= movementMarkers.Count;
                var faction = combatMarkers[choice];
                marker.InitWithFormation(null, faction);
            }
        }

        var timeLabel = transform.Find("TO Window/TOTime").GetComponent<UILabel>();
        timeLabel.text = "Turn " + gameState.Turn;

        var dateLabel = transform.Find("TO Window/TODate").GetComponent<UILabel>();
        dateLabel.text = "July\n1863";

        var sideLabel = transform.Find("TO Window/TOSide").GetComponent<UILabel>();
        sideLabel.text = gameState.ActiveFaction.ToString() + " Side";

        var hoursRemainingLabel = transform.Find("TO Window/HoursRemaining").GetComponent<TMPro.TextMeshPro>();
        int thisDayEndingTurn = gameState.Scenario.EndingTurn;

        //The below is used in case the scenario is the main game. For a generic gettysburg scenario, I'm using the
        //else block to fetch the ending turn from the scenarios json file. 
        if (gameState.Scenario.Name=="gettysburg")
        {
            // In this scenario the day sets the ending turn: on day 1 at turn 7 the label reads 4
            // Hours Remaining. Other days keep the scenario's EndingTurn.
            if (gameState.Day==1)
            {
                thisDayEndingTurn=11;
            }
            else if (gameState.Day==2)
            {
                thisDayEndingTurn=22;
            }
        }
        else
        {
            thisDayEndingTurn=gameState.Scenario.EndingTurn;
        }
        int hoursRemaining=thisDayEndingTurn-gameState.Turn;
        hoursRemainingLabel.text = hoursRemaining+" Hours Remaining";

        var tweener = markerParent.GetComponent<UITweener>();
        tweener.enabled = true;
        // The tween is reset before playing so the wheel animation replays from its start on every
        // rebuild.
        tweener.ResetToBeginning();
        tweener.PlayForward();

        // A neutral combat faction plays the movement chit sound; any other faction plays the
        // combat chit sound.
        if (pulledMarker.CombatFaction == Formation.FactionType.Neutral)
        {
            ZALVINIAAudio.instance.Play_MovementChit();
        }
        else
        {
            ZALVINIAAudio.instance.Play_CombatChit();
        }


    }
}
