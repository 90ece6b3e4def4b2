/*
 * Defines the event argument types that the game raises to views and other listeners.
 * GameAsyncEventArgs, VictoryCheckedEventArgs, ReadOutEventArgs and CombatStartedEventArgs derive
 * directly from EventArgs, while the abstract GameViewEvent holds a GameState that its subclasses
 * fill through their base constructor. Each subclass only stores the values passed to its internal
 * constructor in public fields, without copying lists or validating arguments. Most types also
 * have a public parameterless constructor that leaves every field at its default.
 */
using System;
using System.Collections.Generic;

namespace veltatia
{
	/// <summary>
	/// Events thrown from Game to external classes like a GameView.
	/// </summary>

	#region async

	[Serializable()]
	public class GameAsyncEventArgs : EventArgs
	{
		public string FileName;
		public GameState GameState;
		public GameMeta GameMeta; //just game meta for things like select

		public GameAsyncEventArgs ()
		{
		}

		internal GameAsyncEventArgs (GameState aState)
		{
			GameState = aState;
			// aState must not be null, and its Meta supplies both the save name and the GameMeta,
			// so the two always refer to the same meta object.
			FileName = aState.Meta.SaveName;
			GameMeta = aState.Meta;
		}
	}

	[Serializable()]
	public class VictoryCheckedEventArgs : EventArgs
	{
		public GameState GameState;
		public VictoryCheck VictoryCheck;

		public VictoryCheckedEventArgs ()
		{
		}

		/// <summary>
		/// Stores the state and the victory check as given, without copying.
		/// </summary>
		internal VictoryCheckedEventArgs (GameState aState, VictoryCheck aCheck)
		{
			GameState = aState;
			VictoryCheck = aCheck;
		}
	}

	[Serializable()]
	public class ReadOutEventArgs : EventArgs
	{
		public string Msg;

		/// <summary>
		/// Has only this internal constructor, so code outside the assembly cannot create a
		/// read-out event.
		/// </summary>
		internal ReadOutEventArgs (string msg)
		{
			Msg = msg;
		}
	}
	#endregion

	[Serializable()]
	public class CombatStartedEventArgs : EventArgs
	{
		public CombatStartedEventArgs ()
		{
		}
	}

	[Serializable()]
	public abstract class GameViewEvent : EventArgs
	{
		public GameState GameState;

		public GameViewEvent ()
		{
		}

		internal GameViewEvent (GameState state)
		{
			GameState = state;
		}
	}

	[Serializable()]
	public class DebugScreenShotArgs : GameViewEvent
	{
		public string Filename;
		public Game Game;

		public DebugScreenShotArgs ()
		{
		}

		internal DebugScreenShotArgs (Game aGame, string aName)
			: base (aGame.State)
		{
			Game = aGame;
			Filename = aName;
		}
	}

	[Serializable()]
	public class ResyncEventArgs : GameViewEvent
	{
		public ResyncEventArgs ()
		{
		}

		internal ResyncEventArgs (GameState state)
			: base (state)
		{
		}
	}
	
	[Serializable()]
	public class ScenarioLoadedEventArgs : GameViewEvent
	{
		public string Name;
		public string MapName;
		public bool isSingleplayer;
		
		public ScenarioLoadedEventArgs ()
		{
		}
		
		/// <summary>
		/// isSP defaults to true, so callers that omit it mark the scenario as single-player.
		/// </summary>
		internal ScenarioLoadedEventArgs (GameState state, string name, string mapName, bool isSP = true)
			: base (state)
		{
			Name = name;
			MapName = mapName;
			isSingleplayer = isSP;
		}
	}
	
	[Serializable()]
	public class CombatEndedEventArgs : GameViewEvent
	{
		public List<int> Available;
		
		/// <summary>
		/// There is no parameterless constructor; Available keeps a reference to the caller's list
		/// of unit IDs.
		/// </summary>
		internal CombatEndedEventArgs (GameState state, List<int> myUnits)
			: base (state)
		{
			Available = myUnits;
		}
	}

	[Serializable()]
	public class TurnStartedEventArgs : GameViewEvent
	{
		public int Turn;
		public bool IsNewDaY;

		public TurnStartedEventArgs ()
		{
		}
		
		internal TurnStartedEventArgs (GameState state, int turn, bool newDay, NewTurnAction act)
			: base (state)
		{
			Turn = turn;
			IsNewDaY = newDay;
		}
	}
	
	[Serializable()]
	public class DayStartedEventArgs : GameViewEvent
	{
		public int Turn;
		
		public DayStartedEventArgs ()
		{
		}
		
		internal DayStartedEventArgs (GameState state, int turn, NewTurnAction act)
			: base (state)
		{
			// Only the turn number is kept.
			Turn = turn;
		}
	}

	[Serializable()]
	public class MarkerPulledEventArgs : GameViewEvent
	{
		public Marker Marker;

		public MarkerPulledEventArgs ()
		{
		}
		internal MarkerPulledEventArgs (GameState state, Marker marker)
			: base (state)
		{
			Marker = marker;
		}
	}

	[Serializable()]
	public class ActiveFactionChangedEventArgs : GameViewEvent
	{
		public Formation.FactionType ActiveFaction;

		public ActiveFactionChangedEventArgs ()
		{
		}
		internal ActiveFactionChangedEventArgs (GameState state, Formation.FactionType activeFaction)
			: base (state)
		{
			ActiveFaction = activeFaction;
		}
	}

	[Serializable()]
	public class UnitSelectedForMovementEventArgs : GameViewEvent
	{
		public Unit SelectedUnit;
		public List<int> MoveSpaces;

		public UnitSelectedForMovementEventArgs ()
		{
		}

		/// <summary>
		/// MoveSpaces keeps a reference to the caller's list of hex numbers, which the view reads.
		/// </summary>
		internal UnitSelectedForMovementEventArgs (GameState state, Unit selectedUnit, List<int> moveSpaces)
			: base (state)
		{
			SelectedUnit = selectedUnit;
			MoveSpaces = moveSpaces;
		}
	}
}
