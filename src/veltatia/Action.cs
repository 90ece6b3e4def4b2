using System;
using FullSerializer;

namespace veltatia
{
	/// <summary>
	/// Base of every recorded action. Units are held by ID, so an action applies to any copy of
	/// the game state through UnitInGameState.
	/// </summary>
	[Serializable]
	public abstract class Action
	{
		[ThreadStatic]
		public static Action CurrentAction;
		public static bool testMode;

		[fsIgnore]
		[NonSerialized]
		public Unit unit;
		[fsProperty]
		protected int unitID = -1;
		[fsProperty]
		protected Formation.FactionType faction;

		public Action ()
		{
		}

		public int UnitID { 
			get { return unitID;} 
		}

		public Formation.FactionType Faction { 
			get { return faction;} 
		}

		public Unit UnitInGameState (GameState state)
		{
			return state.UnitWithID (unitID);
		}

		public virtual void DebugLog ()
		{
			Console.WriteLine (ToString ());
		}

		public virtual bool IsUndoableByPlayer ()
		{
			return false;
		}

		public override string ToString ()
		{
			return GetType ().Name + "(" + Formation.FactionToShortString (faction) + ")";
		}

		/// <summary>
		/// Only the runtime types are compared here; each subclass compares its own fields.
		/// </summary>
		public virtual bool EqualsAction (Action otherAction)
		{
			return otherAction != null && otherAction.GetType () == GetType ();
		}

		/// <summary>
		/// Automatic consequences recorded after the player's action, undone together with it.
		/// </summary>
		public static bool IsSuffixAction (Action anAction)
		{
			return anAction is ChangeOwnershipAction || anAction is ExitAction;
		}

		/// <summary>
		/// Actions recorded just before the player's action, undone together with it.
		/// </summary>
		public static bool IsPrefixAction (Action anAction)
		{
			return anAction is EnterAction;
		}
	}
}
