/*
 * Runs one complete game from the command line with both sides played by random AI. It prints a
 * line for each turn, move, attack, hit, retreat, shattering and ownership change. Main builds a
 * Game, attaches one CliController as both controller and view, loads the scenario for USA and
 * marks both players as AI. It then runs the game on a separate thread and waits for it to finish
 * before printing the result. During the run, the game calls back into the controller, which
 * forwards each query to the IPlayer of the active faction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using veltatia;

namespace wbtscli {

	/// <summary>
	/// Plays a whole game between two RandomAIPlayers on the command line and prints what happens.
	/// </summary>
	public class Program {

		public static int Main(string[] args) {
			// The first argument names the scenario; with no argument, gettysburg.scn is used.
			string scenario = args.Length > 0 ? args[0] : "gettysburg.scn";
			Game game = new Game { saveOnQuit = false };
			CliController controller = new CliController();
			// The same object serves as controller and view, so both queries and events reach
			// CliController. The IGameView contract requires a view to be attached.
			game.AttachGameController(controller);
			game.AttachGameView(controller);
			try {
				// Any exception while loading ends the program with exit code 1, printing only the
				// message on standard error. In that case the game thread is never started.
				game.InitializeGame(scenario, Formation.FactionType.USA);
			} catch (Exception e) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			// Marks both sides as AI ("a") in the game's metadata, matching the RandomAIPlayers
			// the controller creates by default.
			game.State.Meta.AlphaPlayerType = "a";
			game.State.Meta.BetaPlayerType = "a";

			// As on the board, the game runs on its own thread, which is the thread whose events
			// go to this game.
			Thread thread = new Thread(() => {
				// Called on the game thread itself, before RunGame, because events go to the
				// thread that registers the listener.
				game.SetEventListener(game);
				game.RunGame();
			});
			thread.Start();
			// Join blocks Main until RunGame returns, so the state read below is the final one. An
			// exception on the game thread is not caught by Main's try.
			thread.Join();

			// Enums print by name, for example "Result: VictoryPoints, winner CSA, turn 8".
			Console.WriteLine("Result: " + game.State.Victory + ", winner " + game.State.WinnerFaction + ", turn " + game.State.Turn);
			// Returns 0 whatever the outcome, including a draw; only a failed load returns 1.
			return 0;
		}
	}

	/// <summary>
	/// Hands each query to the player of the active faction and prints the main events.
	/// </summary>
	public class CliController : IGameController, IGameView {

		/// <summary>
		/// Holds one player per faction, with entries only for USA and CSA. Queries are routed by
		/// GameState.ActiveFaction, so any other faction value would throw KeyNotFoundException at
		/// the indexer.
		/// </summary>
		private Dictionary<Formation.FactionType, IPlayer> players;

		/// <summary>
		/// Either player may be supplied. A null slot gets a new RandomAIPlayer, which is how Main
		/// fills both sides.
		/// </summary>
		public CliController(IPlayer usa = null, IPlayer csa = null) {
			players = new Dictionary<Formation.FactionType, IPlayer> {
				{ Formation.FactionType.USA, usa ?? new RandomAIPlayer() },
				{ Formation.FactionType.CSA, csa ?? new RandomAIPlayer() }
			};
		}

		/// <summary>
		/// A name that is not a file is looked up in Resources/Data beside the assembly, the way
		/// the game reads its shipped data.
		/// </summary>
		public string ReadFileText(string filename) {
			// An existing file takes precedence: Resources.Load is tried with the "Data/" prefix
			// only when filename is not a file on disk.
			UnityEngine.TextAsset data = File.Exists(filename) ? null : UnityEngine.Resources.Load<UnityEngine.TextAsset>("Data/" + filename);
			// If the resource is missing too, File.ReadAllText still runs and throws for the
			// missing file, so an unknown name surfaces as an IO exception.
			return data != null ? data.text : File.ReadAllText(filename);
		}

		public void WriteFileText(string filename, string contents) {
			// Creates the file or overwrites it. The path is used as given, relative to the
			// working directory.
			File.WriteAllText(filename, contents);
		}

		public ControllerReply Yield(GameState state) {
			// Always answers Selected and never Invalyd, which the controller contract forbids on
			// the game thread. No pause or input happens here.
			return ControllerReply.Selected;
		}

		public ControllerReply SelectUnitForMove(GameState state, List<int> available, out Unit selected) {
			// Each query goes to the active faction's player, and that player's reply and out
			// value are passed back unchanged. The same routing applies to every query below.
			return players[state.ActiveFaction].SelectUnitForMove(state, available, out selected);
		}

		public ControllerReply SelectHexForMove(GameState state, List<int> available, out int selected) {
			return players[state.ActiveFaction].SelectHexForMove(state, available, out selected);
		}

		public ControllerReply SelectUnitForBombardment(GameState state, List<int> available, out Unit selected) {
			return players[state.ActiveFaction].SelectUnitForBombardment(state, available, out selected);
		}

		public ControllerReply SelectHexForBombardment(GameState state, List<int> available, out int selected) {
			return players[state.ActiveFaction].SelectHexForBombardment(state, available, out selected);
		}

		public ControllerReply SelectUnitForAdvance(GameState state, List<int> available, out Unit selected) {
			return players[state.ActiveFaction].SelectUnitForAdvance(state, available, out selected);
		}

		public ControllerReply SelectHexForAdvance(GameState state, List<int> available, out int selected) {
			return players[state.ActiveFaction].SelectHexForAdvance(state, available, out selected);
		}

		/// <summary>
		/// Also routed by ActiveFaction, so the active side's player decides whether to play the
		/// initiative.
		/// </summary>
		public ControllerReply PlayCombatInitiative(GameState state, out bool choice) {
			return players[state.ActiveFaction].PlayCombatInitiative(state, out choice);
		}

		public ControllerReply SelectUnitForAttackerRetreat(GameState state, List<int> available, out Unit selected) {
			return players[state.ActiveFaction].SelectUnitForAttackerRetreat(state, available, out selected);
		}

		public ControllerReply SelectUnitForOptOutOfCombat(GameState state, List<int> available, out Unit selected) {
			return players[state.ActiveFaction].SelectUnitForOptOutOfCombat(state, available, out selected);
		}

		/// <summary>
		/// Only the handlers from here down to OwnershipChanged print anything; every other event
		/// is accepted and ignored.
		/// </summary>
		public void TurnStarted(object sender, TurnStartedEventArgs e) {
			Console.WriteLine("Turn " + e.Turn);
		}

		public void UnitMoved(object sender, UnitMovedEventArgs e) {
			// Shows only the path's start and end spaces. For example, a USA unit going from 104
			// to 106 prints "USA", the unit, then "moves 104 -> 106".
			Console.WriteLine(e.Unit.Formation.Faction + " " + e.Unit + " moves " + e.Path.StartingSpace + " -> " + e.Path.EndSpace);
		}

		public void UnitAttacked(object sender, UnitAttackedEventArgs e) {
			// ChanceToHit is followed by a literal "0%", which reads it in tens of percent. A
			// chance of 6 with 4 shots and 2 hits shows "4 shots at 60%, 2 hits".
			Console.WriteLine(e.Attacker + " attacks " + e.Target + " at " + e.TargetHex + ": " + e.Shots + " shots at " + e.ChanceToHit + "0%, " + e.Hits + " hits");
		}

		public void UnitHit(object sender, UnitHitEventArgs e) {
			// Amount is the hit count from the event; 3 hits at hex 212 prints "at 212 takes 3
			// hits".
			Console.WriteLine(e.Unit + " at " + e.Hex + " takes " + e.Amount + " hits");
		}

		public void UnitRetreated(object sender, UnitRetreatedEventArgs e) {
			// As with UnitMoved, only the endpoints of the retreat path are printed, not the hexes
			// between them.
			Console.WriteLine(e.Unit + " retreats " + e.Path.StartingSpace + " -> " + e.Path.EndSpace);
		}

		public void UnitShattered(object sender, UnitShatteredEventArgs e) {
			Console.WriteLine(e.Unit + " shattered at " + e.Hex);
		}

		public void OwnershipChanged(object sender, OwnershipChangedEventArgs e) {
			// The owner prints by its enum name, for example "now held by CSA".
			Console.WriteLine("Objective " + e.ObjectiveSpace + " now held by " + e.ObjectiveOwner);
		}

		/// <summary>
		/// Events with no output have empty bodies, which are still needed because IGameView
		/// requires every member.
		/// </summary>
		public void CombatEnded(object sender, CombatEndedEventArgs e) { }
		public void ScenarioLoaded(object sender, ScenarioLoadedEventArgs e) { }
		public void DayStarted(object sender, DayStartedEventArgs e) { }
		public void MarkerPulled(object sender, MarkerPulledEventArgs e) { }
		public void ActiveFactionChanged(object sender, ActiveFactionChangedEventArgs e) { }
		public void EngagementSelected(object sender, EngagementSelectedEventArgs e) { }
		public void UnitSelectedForMovement(object sender, UnitSelectedForMovementEventArgs e) { }
		public void UnitSelectedForRally(object sender, UnitSelectedForRallyEventArgs e) { }
		public void UnitSelectedForHeal(object sender, UnitSelectedForHealEventArgs e) { }
		public void SpaceSelectedForMovement(object sender, SpaceSelectedForMovementEventArgs e) { }
		public void UnitApproachFired(object sender, UnitApproachFiredEventArgs e) { }
		public void UnitSelectedForAttackerRetreat(object sender, UnitSelectedForAttackerRetreatEventArgs e) { }
		public void UnitSelectedForAttackerOptOut(object sender, UnitSelectedForAttackerOptOutEventArgs e) { }
		public void CombatStageChanged(object sender, CombatStageChangedEventArgs e) { }
		public void UnitSelectedForAdvance(object sender, UnitSelectedForAdvanceEventArgs e) { }
		public void SpaceSelectedForAdvance(object sender, SpaceSelectedForAdvanceEventArgs e) { }
		public void UnitAdvanced(object sender, UnitAdvancedEventArgs e) { }
		public void UnitSelectedForBombardment(object sender, UnitSelectedForBombardmentEventArgs e) { }
		public void SpaceSelectedForBombardment(object sender, SpaceSelectedForBombardmentEventArgs e) { }
		public void UnitBombarded(object sender, UnitBombardedEventArgs e) { }
		public void UnitDemoralized(object sender, UnitDemoralizedEventArgs e) { }
		public void UnitLosses(object sender, UnitLossesEventArgs e) { }
		public void PhaseChanged(object sender, PhaseChangedEventArgs e) { }
		public void Resync(object sender, ResyncEventArgs e) { }
		public void UnitRallied(object sender, UnitRalliedEventArgs e) { }
		public void GameOver(object sender, GameOverEventArgs e) { }
		public void UndoEnterMove(object sender, UndoEnterMoveEventArgs e) { }
		public void DebugTakeScreenShot(object sender, DebugScreenShotArgs e) { }
		public void AsyncTurn(object sender, GameAsyncEventArgs e) { }
		public void VictoryChecked(object sender, VictoryCheckedEventArgs e) { }
		public void ReadOut(object sender, ReadOutEventArgs e) { }
		public void DebugLog(object sender, DebugLogEventArgs e) { }
		public void CombatStarted(object sender, CombatStartedEventArgs e) { }
	}
}
