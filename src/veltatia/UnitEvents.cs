/*
 * Defines further event argument classes for unit selection, retreat, advance, bombardment, hits,
 * rallies, shattering, phase and combat-stage changes, game end and undo. Several reuse a base
 * class: retreat and advance extend UnitMovedEventArgs, demoralization and losses extend
 * UnitHitEventArgs and share its Amount field, and the advance selections extend the
 * movement-selection classes. Each has a public parameterless constructor and an internal
 * constructor that passes the GameState to its base and copies the remaining arguments.
 */
using System.Collections.Generic;
using System;

namespace veltatia {

	//UnitSelectedForAttackerOptOut

	[Serializable]
	public class UnitSelectedForAttackerOptOutEventArgs : GameViewEvent {
		
		public Unit SelectedUnit;

		public UnitSelectedForAttackerOptOutEventArgs()
			: base()
		{
		}

		internal UnitSelectedForAttackerOptOutEventArgs(GameState state, Unit selectedUnit)
			: base(state)
		{
			SelectedUnit = selectedUnit;
		}
	}

	// UnitSelectedForAttackerRetreat
	
	[Serializable]
	public class UnitSelectedForAttackerRetreatEventArgs : GameViewEvent
	{
		public Unit SelectedUnit;
		
		public UnitSelectedForAttackerRetreatEventArgs()
			: base()
		{
		}

		internal UnitSelectedForAttackerRetreatEventArgs(GameState state, Unit selectedUnit)
			: base(state)
		{
			SelectedUnit = selectedUnit;
		}
	}

	// UnitRetreated
	[Serializable]
    public class UnitRetreatedEventArgs : UnitMovedEventArgs
    {
        /// <summary>
        /// Typed RetreatType, not bool; the constructor copies aIsVoluntary into it.
        /// </summary>
        public RetreatType isVoluntary;

        public UnitRetreatedEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Unit and path are stored by UnitMovedEventArgs, so a retreat can be handled as a move
        /// and then checked for isVoluntary.
        /// </summary>
        internal UnitRetreatedEventArgs(GameState state, Unit unit, Hexgrid.Path path, RetreatType aIsVoluntary)
            : base(state, unit, path)
        {
            isVoluntary = aIsVoluntary;
        }
    }


	// CombatStageChanged
	[Serializable]
	public class CombatStageChangedEventArgs : GameViewEvent
	{

		public CombatStageType OldStage;
		/// <summary>
		/// Both stages are kept so a handler can act on the transition itself rather than only on
		/// the stage now in force.
		/// </summary>
		public CombatStageType NewStage;

		public CombatStageChangedEventArgs()
			: base()
		{
		}

		internal CombatStageChangedEventArgs(GameState state, CombatStageType os, CombatStageType ns)
			: base(state)
		{
			OldStage = os;
			NewStage = ns;
		}
	}

	// UnitSelectedForAdvance

	[Serializable]
	public class UnitSelectedForAdvanceEventArgs : UnitSelectedForMovementEventArgs {
		
		public UnitSelectedForAdvanceEventArgs()
			: base()
		{
		}
		
		/// <summary>
		/// Adds no fields: selectedUnit and advanceSpaces go to the movement-selection base
		/// unchanged, so a handler reads the advance options just as it would for a movement
		/// selection.
		/// </summary>
		internal UnitSelectedForAdvanceEventArgs(GameState state, Unit selectedUnit, List<int> advanceSpaces)
			: base(state,selectedUnit,advanceSpaces)
		{
		}
	}

	// SpaceSelectedForAdvance

	[Serializable]
	public class SpaceSelectedForAdvanceEventArgs : SpaceSelectedForMovementEventArgs {
		
		public Unit advancingUnit;
		/// <summary>
		/// SelectedSpace from the base holds the chosen space; advancingUnit and StartingHex add
		/// the unit and the hex it starts from.
		/// </summary>
		public int StartingHex;
		
		public SpaceSelectedForAdvanceEventArgs() : base() { }
		
		internal SpaceSelectedForAdvanceEventArgs(GameState state, int selectedSpace, Unit unitToAdvance, int startinghex) : base(state,selectedSpace) {
			StartingHex = startinghex;
			advancingUnit = unitToAdvance;
		}
	}

	// UnitAdvanced

	[Serializable]
	public class UnitAdvancedEventArgs : UnitMovedEventArgs
	{
		public UnitAdvancedEventArgs()
			: base()
		{
		}

		/// <summary>
		/// Adds nothing to UnitMovedEventArgs; the distinct type alone tells handlers the move was
		/// an advance.
		/// </summary>
		internal UnitAdvancedEventArgs(GameState state, Unit unit, Hexgrid.Path path)
			: base(state, unit, path)
		{
		}
	}


	// UnitSelectedForBombardment

	[Serializable]
	public class UnitSelectedForBombardmentEventArgs : GameViewEvent
	{

		public Unit SelectedUnit;
		public List<int> BombardSpaces;

		public UnitSelectedForBombardmentEventArgs()
			: base()
		{
		}

		internal UnitSelectedForBombardmentEventArgs(GameState state, Unit selectedUnit, List<int> bombardSpaces)
			: base(state)
		{
			SelectedUnit = selectedUnit;
			// The list reference is stored as given, so later changes to the caller's list are
			// visible through this field.
			BombardSpaces = bombardSpaces;
		}
	}

	// SpaceSelectedForBombardment

	[Serializable]
	public class SpaceSelectedForBombardmentEventArgs : GameViewEvent
	{

		public int SelectedSpace;

		public SpaceSelectedForBombardmentEventArgs()
			: base()
		{
		}

		internal SpaceSelectedForBombardmentEventArgs(GameState state, int selectedSpace)
			: base(state)
		{
			SelectedSpace = selectedSpace;
		}
	}

	// UnitHit
	[Serializable]
	public class UnitHitEventArgs : GameViewEvent
    {
        public Unit Unit;
        public int Amount;
        /// <summary>
        /// Hex the hit is reported at, copied from the hex argument.
        /// </summary>
        public int Hex;

        public UnitHitEventArgs()
            : base()
        {
        }

        internal UnitHitEventArgs(GameState state, Unit unit, int amount, int hex)
            : base(state)
        {
            this.Unit = unit;
            Amount = amount;
            Hex = hex;
        }
    }

	//UnitDemoralized

	[Serializable]
	public class UnitDemoralizedEventArgs : UnitHitEventArgs
    {
        public UnitDemoralizedEventArgs()
            : base()
        {
        }

        /// <summary>
        /// The demoralization count is stored in the inherited Amount field, so a handler holding a
        /// UnitHitEventArgs must check the runtime type to tell demoralizations from losses.
        /// </summary>
        internal UnitDemoralizedEventArgs(GameState state, Unit unit, int demoralizations, int hex)
            : base(state, unit, demoralizations, hex)
        {
        }
    }

	// UnitLosses
	[Serializable]
	public class UnitLossesEventArgs : UnitHitEventArgs
	{ 
		public UnitLossesEventArgs()
			: base()
		{
		}
		
		/// <summary>
		/// Losses also land in Amount, as with UnitDemoralizedEventArgs; only the type
		/// distinguishes the two.
		/// </summary>
		internal UnitLossesEventArgs(GameState state, Unit unit, int losses, int hex)
			: base(state, unit, losses, hex)
		{
		}
	}

	// UnitRallied
	[Serializable]
	public class UnitRalliedEventArgs : GameViewEvent
    {
        public Unit Unit;
        public int pipsRallied;

        public UnitRalliedEventArgs() : base() {}

        internal UnitRalliedEventArgs(GameState state, Unit unit, int pipsToRally) : base(state)
        {
            // pipsRallied receives pipsToRally unchanged.
            pipsRallied = pipsToRally;
            this.Unit = unit;
        }
    }

	// UnitShattered

	[Serializable]
	public class UnitShatteredEventArgs : GameViewEvent
    {
        public Unit Unit;
        public int Hex;

        public UnitShatteredEventArgs()
            : base()
        {
        }

        internal UnitShatteredEventArgs(GameState state, Unit unit, int hex)
            : base(state)
        {
            this.Unit = unit;
            Hex = hex;
        }
    }

	[Serializable]
	public class PhaseChangedEventArgs : GameViewEvent
    {
        public PhaseType OldPhase;
        public PhaseType NewPhase;

        public PhaseChangedEventArgs()
            : base()
        {
        }

        internal PhaseChangedEventArgs(GameState state, PhaseType op, PhaseType np)
            : base(state)
        {
            // Old and new phases are passed in that order as op and np.
            OldPhase = op;
            NewPhase = np;
        }
    }

	[Serializable]
	public class GameOverEventArgs : GameViewEvent
    {
        public Formation.FactionType Winner;
        public VictoryType VictoryType;

        public GameOverEventArgs()
            : base()
        {
        }

        internal GameOverEventArgs(GameState state, Formation.FactionType winner, VictoryType victoryType)
            : base(state)
        {
            // Winner and VictoryType are copied as given.
            Winner = winner;
            VictoryType = victoryType;
        }
    }



	[Serializable]
	public class UndoEnterMoveEventArgs : GameViewEvent
    {
        public Unit Unit;

        public UndoEnterMoveEventArgs()
            : base()
        {
        }

        internal UndoEnterMoveEventArgs(GameState state, Unit selectedUnit)
            : base(state)
        {
            // The field is named Unit but filled from the selectedUnit argument.
            this.Unit = selectedUnit;
        }
    }
}
