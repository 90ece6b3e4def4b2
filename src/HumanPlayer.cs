/*
 * Acts as the local human player. Each game query is turned into an on-screen input request
 * through UnityMain, and the method loops until the reply is something other than Invalyd. The
 * public IPlayer methods all go through three helpers: one picks a unit from a list, one picks a
 * hex from a list, and one asks a yes/no question. The helpers share one piece of state,
 * differentUnitID. When the player clicks a unit while being asked for a hex, the hex helper
 * returns Different, and the next unit query then takes that unit without asking again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using veltatia;

public class HumanPlayer : IPlayer
{
    /// <summary>
    /// Holds a unit ID that has been clicked but not yet used, or -1 when there is none.
    /// SelectHexFromList sets it, and the next SelectUnitFromList call reads it and resets it.
    /// </summary>
    private int differentUnitID = -1;

    public string PlayerID()
    {
        return "Local";
    }

    public string PlayerType()
    {
        return "p";
    }

    /// <summary>
    /// Loops until the reply is no longer Invalyd. On Selected, selected holds one of the units
    /// whose IDs are in anAvailable; on any other reply it stays null.
    /// </summary>
    protected ControllerReply SelectUnitFromList(GameState state, List<int> anAvailable, out Unit selected, string msg)
    {
        selected = null;

		if (anAvailable == null) {
			throw new ArgumentException ("Cannot select a unit from a null list");
		}

		ControllerReply answer = ControllerReply.Invalyd;
		// Turns the ID list into Unit objects, so a click is only accepted for a unit in this
		// list.
		List<Unit> unitList = state.UnitList (anAvailable);

		while (answer == ControllerReply.Invalyd) {
			// A pending ID is used first. If it isn't in unitList (for example pending ID 5 with
			// available units 3 and 7), answer stays Invalyd. The ID is still cleared, so the next
			// pass asks the player.
			if (differentUnitID >= 0) {
				foreach (Unit u in unitList) {
					if (u.ID == differentUnitID) {
						selected = u;
						answer = ControllerReply.Selected;
						break;
					}
				}
				differentUnitID = -1;
			} else {
				// The request names the kind of input wanted, but the reply can be of any type, so
				// each type is handled below.
				UnityMain.RequestInputSelection (UnityMain.InputSelectionType.Unit);
				UnityMain.InputSelection sel = UnityMain.GetInputSelection ();
				bool notFound = true;
				// A reply that fails to convert to a number is logged and answer stays Invalyd, so
				// the loop asks again.
				switch (sel.SelectedType) {
					case UnityMain.InputSelectionType.Unit:
						try {
							int ID = Convert.ToInt32 (sel.SelectedValue);

							foreach (Unit u in unitList) {
								if (u.ID == ID) {
									selected = u;
									answer = ControllerReply.Selected;
									notFound = false;
									break;
								}
							}
							
							if (notFound) {
								Debug.Log ("Clicked on invalid unit");
							}
						} catch (Exception ex) {
							Debug.LogException (ex);
						}
						break;
					// A hex click selects the first listed unit standing on that hex. A click on a
					// hex with no listed unit leaves answer Invalyd.
					case UnityMain.InputSelectionType.Hex:
						try {
							int hexIndex = Convert.ToInt32 (sel.SelectedValue);
							foreach (Unit u in unitList) {
								if (state.Map.UnitLocation (u) == hexIndex) {
									selected = u;
									answer = ControllerReply.Selected;
									break;
								}
							}
						} catch (Exception ex) {
							Debug.LogException (ex);
						}
						break;
					case UnityMain.InputSelectionType.Commit:
						answer = ControllerReply.Finished;
						break;
					case UnityMain.InputSelectionType.Undo:
						answer = ControllerReply.Undo;
						break;
					case UnityMain.InputSelectionType.Quit:
						answer = ControllerReply.Quit;
						break;
					// Boolean and Continue replies are ignored here, and the loop asks again.
					case UnityMain.InputSelectionType.Boolean:
						break;
					case UnityMain.InputSelectionType.Continue:
						break;
					// Any reply type not handled above ends the query with an exception rather
					// than looping.
					default:
						throw new ArgumentException ("Neutral response from controller for SelectUnitFromList " + sel);
				}
				// A quit raised elsewhere in UnityMain overrides this pass's answer, even a
				// selection just made.
				if (UnityMain.UserQuit) {
					answer = ControllerReply.Quit;
				}
			}
            }
            
			return answer;
	    }

    /// <summary>
    /// Rejects a null or empty list up front, because with no valid hex this loop could never end
    /// in Selected. It returns Selected with a hex from available, or returns a control reply with
    /// selected left at -1.
    /// </summary>
    protected ControllerReply SelectHexFromList(GameState state, List<int> available, out int selected, string msg)
    {

		if (available == null) {
			throw new ArgumentException ("Cannot select a hex from a null list");
		}
		if (available.Count <= 0) {
			throw new ArgumentException ("Query should not be asked if no spaces are available");
		}
        
		selected = -1;

		ControllerReply answer = ControllerReply.Invalyd;
		while (answer == ControllerReply.Invalyd) {
			UnityMain.RequestInputSelection (UnityMain.InputSelectionType.Hex);
			UnityMain.InputSelection sel = UnityMain.GetInputSelection ();
			switch (sel.SelectedType) {
				case UnityMain.InputSelectionType.Hex:
					try {
						int hexIndex = Convert.ToInt32 (sel.SelectedValue);
						
						// Clicking a hex that holds a unit of the active faction shows the
						// Stacking tip at that hex's pixel position. This happens whether or not
						// the hex is a legal choice. The lookup reads UnityMain's game state, not
						// the state parameter.
						if(	UnityMain.mapper.game.State.Map.hexToUnit.ContainsKey(hexIndex)
							&& UnityMain.mapper.game.State.Map.hexToUnit[hexIndex].Formation.Faction == UnityMain.mapper.game.State.ActiveFaction) {
							
							var pixelLoc = UnityMain.mapper.PixelForHex(UnityMain.mapper.game.State.Map.hexToUnit[hexIndex].CurrentHex, state.Map.Hexgrid);

							UnityMain.tutorialController.ShowTip("Stacking", new Vector3(pixelLoc.x, pixelLoc.y,0), false);
						}
						
						// Only hexes in available are accepted. Any other hex leaves answer
						// Invalyd and the loop asks again.
						if (available.Contains (hexIndex)) {
							selected = hexIndex;
							answer = ControllerReply.Selected;
						} else {
						}


					} catch (Exception ex) {
						Debug.LogException (ex);
					}
					break;
				// Clicking a unit stores its ID for the next unit query and returns Different. If
				// the value doesn't convert, the earlier differentUnitID is kept but Different is
				// still returned.
				case UnityMain.InputSelectionType.Unit:
					try {
						int unitId = Convert.ToInt32 (sel.SelectedValue);
						differentUnitID = unitId;
					} catch (Exception ex) {
						Debug.LogException (ex);
					}
					answer = ControllerReply.Different;
					break;
				case UnityMain.InputSelectionType.Commit:
					answer = ControllerReply.Finished;
					break;
				case UnityMain.InputSelectionType.Undo:
					answer = ControllerReply.Undo;
					break;
				case UnityMain.InputSelectionType.Quit:
					answer = ControllerReply.Quit;
					break;
				// Boolean replies are ignored here. Continue is not listed, so it reaches the
				// default case and throws.
				case UnityMain.InputSelectionType.Boolean:
					break;
				default:
					Debug.Log ("You've selected: " + sel.SelectedType);
					throw new ArgumentException ("Neutral response from controller for SelectHexFromList");
			}
			// Same override as in SelectUnitFromList: a pending quit wins over any answer.
			if (UnityMain.UserQuit) {
				answer = ControllerReply.Quit;
			}
		}

		return answer;
	}

    /// <summary>
    /// Loops until a Boolean reply converts or a quit arrives. choice is only meaningful when the
    /// reply is Selected.
    /// </summary>
    protected ControllerReply AnswerYesNo(GameState state, out bool choice, string msg)
    {

		choice = false;
		ControllerReply answer = ControllerReply.Invalyd;
		// There are no Commit or Undo cases here, so those replies reach the default case and
		// throw.
		while (answer == ControllerReply.Invalyd) {
			UnityMain.RequestInputSelection (UnityMain.InputSelectionType.Boolean);
			UnityMain.InputSelection sel = UnityMain.GetInputSelection ();
			switch (sel.SelectedType) {
				case UnityMain.InputSelectionType.Boolean:
					try {
						// Convert.ToBoolean accepts "True" or "False" in any letter case. Other
						// text throws, is logged, and the question is asked again.
						choice = Convert.ToBoolean (sel.SelectedValue);
						answer = ControllerReply.Selected;
					} catch (Exception ex) {
						Debug.LogException (ex);
					}
					break;
				case UnityMain.InputSelectionType.Quit:
					answer = ControllerReply.Quit;
					break;
				// Unit and hex clicks are ignored while a yes/no answer is pending.
				case UnityMain.InputSelectionType.Unit:
					break;
				case UnityMain.InputSelectionType.Hex:
					break;
				default:
					throw new ArgumentException ("Neutral response from controller for AnswerYesNo " + sel);
			}
			if (UnityMain.UserQuit) {
				answer = ControllerReply.Quit;
			}
		}
		return answer;
	}


    /// <summary>
    /// Each public query below passes its prompt to one of the three helpers and returns that
    /// helper's reply unchanged.
    /// </summary>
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

    /// <summary>
    /// Opting a unit out of combat uses the same unit picker, limited to the given IDs.
    /// </summary>
    public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected)
    {
        return SelectUnitFromList(state, available, out selected, "Select unit to advance after combat: (e.g. 'select 0')");
    }

    /// <summary>
    /// The combat-initiative decision is a plain yes/no query: choice true means the initiative is
    /// used.
    /// </summary>
    public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
    {
        return AnswerYesNo(state, out choice, "A new marker is about to be drawn - would you like to invoke your combat initiative (1 -> yes, 0 -> no) ? (e.g. 'select 0' for no)");
    }

    public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected)
    {
        return SelectUnitFromList(state, available, out selected, "You are the attacker - please select units to retreat before combat: (e.g. 'select 0')");
    }
}
