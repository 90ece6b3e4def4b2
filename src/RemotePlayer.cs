/*
 * Implements IPlayer for a side whose choices are made elsewhere. Every query answers
 * ControllerReply.Async instead of a choice and fills its out parameter with a placeholder. All
 * queries but SelectUnitForAttackerRetreat also switch UnityMain's input selection to Async mode
 * with no target before returning. The public unit and hex queries pass to two protected helpers
 * and add a prompt text.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using veltatia;

/// <summary>
/// This player controller states that a remote player will be responsible
/// for making the requests.
/// </summary>
public class RemotePlayer: IPlayer
{
  public RemotePlayer()
  {
  }

  /// <summary>
  /// Null until SetPlayerID is called; PlayerID returns whatever was set last.
  /// </summary>
  string playerID;
  public void SetPlayerID(string anID)
  {
    playerID = anID;
  }

  public string PlayerID()
  {
    return playerID;
  }

  public string PlayerType()
  {
    // Fixed type code r, the value QuickGame stores as BetaPlayerType.
    return "r";
  }

  protected ControllerReply SelectUnitFromList(GameState state, List<int> available, out Unit selected, string msg)
  {
    selected = null;
    // A null list throws, but an empty one is accepted and still answers Async with a null unit.
    if (available == null) {
      throw new ArgumentException("Cannot select a unit from a null list");
    }
    UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Async, false);
    return ControllerReply.Async;
  }

  protected ControllerReply SelectHexFromList(GameState state, List<int> available, out int selected, string msg)
  {
    if (available == null) {
      throw new ArgumentException("Cannot select a hex from a null list");
    }
    // Hex queries are stricter than unit queries: a null list and an empty list both throw before
    // the placeholder -1 is set.
    if (available.Count <= 0) {
      throw new ArgumentException("Query should not be asked if no spaces are available");
    }
    selected = -1;
    UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Async, false);
    return ControllerReply.Async;
  }

  protected ControllerReply AnswerYesNo(GameState state, out bool choice, string msg)
  {
    choice = false;
    UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Async, false);
    return ControllerReply.Async;
  }
  
  public ControllerReply SelectUnitForMove(GameState state, List<int> available, out Unit selected)
  {
    return SelectUnitFromList(state, available, out selected, "Select unit to move: (e.g. 'select 0')");
  }

  public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected)
  {
    return SelectHexFromList(state, available, out selected, "Select destination:: (e.g. 'select 0')");
  }

  public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected)
  {
    return SelectUnitFromList(state, available, out selected, "Select artillery unit with which to bombard: (e.g. 'select 0')");
  }

  public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected)
  {
    return SelectHexFromList(state, available, out selected, "Select bombardment target: (e.g. 'select 0')");
  }

  public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected)
  {
    return SelectUnitFromList(state, available, out selected, "Select unit to advance after combat: (e.g. 'select 0')");
  }

  public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected)
  {
    return SelectHexFromList(state, available, out selected, "Select destination: (e.g. 'select 0')");
  }

  public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected)
  {
    // Opting out of combat reuses the unit helper and its null-list check.
    return SelectUnitFromList(state, available, out selected, "Select unit to advance after combat: (e.g. 'select 0')");
  }

  public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
  {
    choice = false;
    UnityMain.SetInputSelection(null, UnityMain.InputSelectionType.Async, false);
    return ControllerReply.Async;
  }

  public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected)
  {
    // Unlike the other queries, this one neither checks the list nor changes the input selection.
    selected = null;
    return ControllerReply.Async;
  }
}
