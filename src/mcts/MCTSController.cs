using System;
using System.Collections.Generic;
using System.IO;

using veltatia;

namespace mcts
{
	/**
	 * An IGameController for MCTS players
	 * The difference between using this class
	 * as the IGameController for an MCTSThread
	 * and just an IGameController for one of
	 * its children is that this class never
	 * calls any UI classes.
	 */
	public partial class MCTSController : IGameController, IGameView
	{
		/// <summary>
		/// The thread using this controller
		/// This is what we call when the controller
		/// needs to make decisions/retrieve values
		/// </summary>
		private MCTSThread mcts;
		
		/// <summary>
		/// The currently-selected unit
		/// Needed to know what to set movement
		/// targets for
		/// </summary>
		private Unit selectedUnit;

		/// <summary>
		/// Creates an IGameController for the given MCTSThread
		/// </summary>
		/// <param name="mcts">Mcts.</param>
		public MCTSController(MCTSThread mcts)
		{
			this.mcts = mcts;
			this.selectedUnit = null;
		}

		/**
		 * We don't really want a GameController to save/load game
		 * state from the hard drive.
		 */
		public string ReadFileText(string filename)
		{
			// File access goes straight to disk, with no redirection for simulated games.
			return File.ReadAllText(filename);
		}

		public void WriteFileText(string filename, string contents)
		{
			File.WriteAllText(filename, contents);
		}

		/**
		 * Game ended.
		 * @param e event arguments
		 */
		public void CombatEnded(Object sender, CombatEndedEventArgs e)
		{
		}

		public void DebugLog(Object sender, DebugLogEventArgs e)
		{
			// do nothing
		}

		/// <summary>
		/// Each decision the simulated game asks for is routed to the MCTS thread. Quit ends the
		/// playout with a heuristic score. Selected hands back a move. Finished means there was
		/// nothing to choose from.
		/// </summary>
		public ControllerReply SelectMove<T>(GameState state, List<T> available, out T selected)
		{
			// The out value must be set on every path. Callers should read it only when the reply
			// is Selected.
			selected = default(T);
			ControllerReply res = ControllerReply.Invalyd;
			// The playout is scored heuristically only when the thread asks to stop early.
			// Otherwise it runs until GameOver supplies the result.
			if (this.mcts.WantToEndPlayout())
			{
				res = ControllerReply.Quit;
				float evaluation = this.mcts.GetHeuristicEvaluation(state);
				this.mcts.CompletePlayout(evaluation);
			}
			else if (available.Count > 0)
			{
				selected = this.mcts.GetNextSelection(state, available);
				res = ControllerReply.Selected;
			}
			else
			{
				res = ControllerReply.Finished;
			}
			return res;
		}

		public ControllerReply SelectUnitForMove(GameState state, List<int> available, out Unit selected)
		{
			selected = null;
			// The chosen unit is remembered so that later hex choices for movement refer to it.
			ControllerReply res = this.SelectMove<Unit>(state, state.UnitList(available), out selected);
			this.selectedUnit = selected;
			return res;
		}
		
		public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected)
		{
			return this.SelectMove<int>(state, available, out selected);
		}

		/**
		 * Select unit for bombardment
		 *
		 * @return reply code from the UI
		 */
		public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected)
		{
			return this.SelectMove<Unit>(state, state.UnitList(available), out selected);
		}


		/**
		 * Select target hex for bombardment
		 *
		 * @return reply code from the UI
		 */
		public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected)
		{
			return this.SelectMove<int>(state, available, out selected);
		}
		
		/**
		 * Select the unit for an advance
		 *
		 * @return reply code from the UI
		 */
		public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected)
		{
			return this.SelectMove<Unit>(state, state.UnitList(available), out selected);
		}


		/**
		 * Select the hex for an advance
		 *
		 * If there is nowhere to advance, the choice will factually be -1
		 *
		 * @return reply code from the UI
		 */
		public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected)
		{
			return this.SelectMove<int>(state, available, out selected);
		}


		/**
		 * Select order of play
		 */
		public ControllerReply PlayCombatInitiative(GameState state, out bool choice)
		{
			// Initiative is treated as an ordinary two-way move, so it is searched and voted on
			// like any other choice.
			List<bool> choices = new List<bool>(new bool[] { false, true });
			return this.SelectMove<bool>(state, choices, out choice);
		}
		
		/**
		 * Select a unit to be the attacker retreat unit
		 *
		 * @return reply code from the UI
		 */
		public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected)
		{
			return this.SelectMove<Unit>(state, state.UnitList(available), out selected);
		}


		/**
		 * Select the unit that should opt out of combat and retreat
		 *
		 * @param available vector of integers of available units, can be passed as select
		 *
		 * @return if selected, then the unit that needs to retreat
		 */
		public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected)
		{
			return this.SelectMove<Unit>(state, state.UnitList(available), out selected);
		}

		/**
		 * Game ended.
		 * @param e event arguments
		 */
		public virtual void GameOver(Object sender, GameOverEventArgs e)
		{

			// A game that ends without a victory type has no value to back-propagate, so it is
			// rejected.
			if (e.VictoryType == VictoryType.NoVictory)
			{
				throw new ArgumentException("invalid victory type");
			}

			// Results lie in [0, 1] from myFaction's view: win 1, draw 0.5, loss 0. UCT flipping
			// relies on 1 being the best result.
			float winValue;
			if (e.VictoryType == VictoryType.Draw)
			{
				winValue = 0.5f;
			}
			else if (e.Winner == this.mcts.myFaction)
			{
				winValue = 1.0f;
			}
			else
			{
				winValue = 0.0f;
			}
			this.mcts.CompletePlayout(winValue);
		}

		/**
		 * Start the scenario
		 * @param e event arguments
		 */
		public void ScenarioLoaded(Object sender, ScenarioLoadedEventArgs e)
		{
		}

		/**
		 * start turn
		 * @param e event arguments
		 */
		public void TurnStarted(Object sender, TurnStartedEventArgs e)
		{
		}

		/**
		 * Show the draw chit as it is being drawn
		 * @param e event arguments
		 */
		public void MarkerPulled(Object sender, MarkerPulledEventArgs e)
		{
			// Markers are drawn by the game, not chosen by a player. They are recorded in the tree
			// as moves so that the playout path stays consistent.
			this.mcts.DescendMove(e.GameState, e.Marker);
		}

		/**
		 * Show the engagement chit as it is being drawn
		 * @param e event arguments
		 */
		public void EngagementSelected(Object sender, EngagementSelectedEventArgs e)
		{
		}

		/**
		 * The active faction changed.
		 * @param e event arguments
		 */
		public void ActiveFactionChanged(Object sender, ActiveFactionChangedEventArgs e)
		{
		}

		/**
		 * Note that a unit is moving.
		 */
		public void UnitSelectedForMovement(Object sender, UnitSelectedForMovementEventArgs e)
		{
		}

		/**
		 * Unit selected for a free rally
		 * @param e event arguments
		 */
		public void UnitSelectedForRally(Object sender, UnitSelectedForRallyEventArgs e)
		{
		}

		/**
		 * Target selected for movement
		 * @param e event arguments
		 */
		public void SpaceSelectedForMovement(Object sender, SpaceSelectedForMovementEventArgs e)
		{
		}

		/**
		 * A unit has fired as it approaches
		 * @param e event arguments
		 */
		public void UnitApproachFired(Object aSender, UnitApproachFiredEventArgs e)
		{
		}

		/**
		 * A unit has attacked
		 * @param e event arguments
		 */
		public void UnitAttacked(Object aSender, UnitAttackedEventArgs e)
		{
		}
		
		/**
		 * Unit moved
		 * @param e event arguments
		 */
		public void UnitMoved(Object sender, UnitMovedEventArgs e)
		{
		}
		
		/**
		 * Target ownership changed
		 * @param e event arguments
		 */
		public void OwnershipChanged(Object sender, OwnershipChangedEventArgs e)
		{
		}


		/**
		 * Attacker selected a unit to opt out of attack
		 */
		public void UnitSelectedForAttackerOptOut(Object sender, UnitSelectedForAttackerOptOutEventArgs e)
		{
		}


		/**
		 * Unit selected for attacker retreat
		 */
		public void UnitSelectedForAttackerRetreat(Object sender, UnitSelectedForAttackerRetreatEventArgs e)
		{
		}


		/**
		 * Unit retreated
		 */
		public void UnitRetreated(Object sender, UnitRetreatedEventArgs e)
		{
		}


		/**
		 * Change next combat stage
		 */
		public void CombatStageChanged(Object sender, CombatStageChangedEventArgs e)
		{
		}


		/**
		 * Unit selected for advance
		 */
		public void UnitSelectedForAdvance(Object sender, UnitSelectedForAdvanceEventArgs e)
		{
		}


		/**
		 * Advance target selected
		 */
		public void SpaceSelectedForAdvance(Object sender, SpaceSelectedForAdvanceEventArgs e)
		{
		}


		/**
		 * Unit advanced
		 */
		public void UnitAdvanced(Object sender, UnitAdvancedEventArgs e)
		{
		}


		/**
		 * Unit selected for bombardment
		 */
		public void UnitSelectedForBombardment(Object sender, UnitSelectedForBombardmentEventArgs e)
		{
		}


		/**
		 * Target selected for bombardment
		 */
		public void SpaceSelectedForBombardment(Object sender, SpaceSelectedForBombardmentEventArgs e)
		{
		}


		/**
		 * Unit bombarded
		 */
		public void UnitBombarded(Object sender, UnitBombardedEventArgs e)
		{
		}


		/**
		 * Unit hit
		 */
		public void UnitHit(Object sender, UnitHitEventArgs e)
		{
		}


		/**
		 * Unit demoralized
		 */
		public void UnitDemoralized(Object sender, UnitDemoralizedEventArgs e)
		{
		}


		/**
		 * Unit suffered loss
		 */
		public void UnitLosses(Object sender, UnitLossesEventArgs e)
		{
		}


		/**
		 * Unit shattered
		 */
		public void UnitShattered(Object sender, UnitShatteredEventArgs e)
		{
		}


		/**
		 * Unit rallied
		 */
		public void UnitRallied(Object sender, UnitRalliedEventArgs e)
		{
		}


		/**
		 * Undo an unit selected for movement.
		 * Also undoes a space selected for movement.
		 */
		public void UndoEnterMove(Object sender, UndoEnterMoveEventArgs e)
		{
		}


		/**
		 * Tell MC to evaluate map
		 */
		public void DebugTakeScreenShot(Object sender, DebugScreenShotArgs e)
		{
		}


		/**
		 * Send the game state for another process to play, asynchronously
		 */
		public void AsyncTurn(Object sender, GameAsyncEventArgs e)
		{
		}


		/**
		 * Check victory results
		 */
		public void VictoryChecked(Object sender, VictoryCheckedEventArgs e)
		{
		}


		/**
		 * Start a new phase
		 */
		public void PhaseChanged(Object sender, PhaseChangedEventArgs e)
		{
		}


		/**
		 * Resync the AI action with a Multiplayer game
		 */
		public void Resync(Object sender, ResyncEventArgs e)
		{
		}


		/**
		 * A new day began
		 */
		public void DayStarted(Object sender, DayStartedEventArgs e)
		{
		}


		/**
		 * Read out
		 */
		public void ReadOut(Object sender, ReadOutEventArgs e)
		{
		}
	}
}
