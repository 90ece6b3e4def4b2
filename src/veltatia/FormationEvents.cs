/*
 * Defines event argument classes that carry the units, spaces, factions and combat numbers of one
 * game occurrence to the view. All but the last derive from GameViewEvent, directly or through
 * UnitAttackedEventArgs. Each of those has a public parameterless constructor that leaves its
 * fields at their defaults, and an internal constructor that passes the GameState to the base and
 * copies its arguments into public fields.
 */
using System.Collections.Generic;

namespace veltatia {

	//UnitSelectedForRally
	[System.Serializable]
	public class UnitSelectedForRallyEventArgs : GameViewEvent
    {
        public Unit SelectedUnit;

        public UnitSelectedForRallyEventArgs()
            : base()
        {
        }

        internal UnitSelectedForRallyEventArgs(GameState state, Unit selectedUnit)
            : base(state)
        {
            SelectedUnit = selectedUnit;
        }
    }

	// UnitSelectedForHeal

	[System.Serializable]
	public class UnitSelectedForHealEventArgs : GameViewEvent
    {
        public Unit SelectedUnit;

        public UnitSelectedForHealEventArgs()
            : base()
        {
        }

        internal UnitSelectedForHealEventArgs(GameState state, Unit selectedUnit)
            : base(state)
        {
            SelectedUnit = selectedUnit;
        }
    }


	//SpaceSelectedForMovement

	[System.Serializable]
	public class SpaceSelectedForMovementEventArgs : GameViewEvent
    {
        public int SelectedSpace;

        public SpaceSelectedForMovementEventArgs()
            : base()
        {
        }

        internal SpaceSelectedForMovementEventArgs(GameState state, int selectedSpace)
            : base(state)
        {
            SelectedSpace = selectedSpace;
        }
    }

	// OwnershipChanged
	[System.Serializable]
	public class OwnershipChangedEventArgs : GameViewEvent
	{
		public int ObjectiveSpace;
		/// <summary>
		/// Faction now holding ObjectiveSpace, as passed in objectiveOwner.
		/// </summary>
		public Formation.FactionType ObjectiveOwner;
		
		public OwnershipChangedEventArgs()
			: base()
		{
		}
		
		internal OwnershipChangedEventArgs(GameState state, int objectiveSpace, Formation.FactionType objectiveOwner)
			: base(state)
		{
			ObjectiveSpace = objectiveSpace;
			ObjectiveOwner = objectiveOwner;
		}
	}

	//EngagementSelected

	[System.Serializable]
	public class EngagementSelectedEventArgs : GameViewEvent
    {
        public List<Unit> involved;

        /// <summary>
        /// This form leaves involved null, while the internal constructor always creates the list,
        /// so handlers should expect either.
        /// </summary>
        public EngagementSelectedEventArgs()
            : base()
        {
        }

        internal EngagementSelectedEventArgs(GameState state, Map.Engagement engage)
            : base(state)
        {
            // Builds the list of distinct units in the engagement in order of first appearance; a
            // unit that takes part in three attacks is listed once.
            involved = new List<Unit>();
            foreach (Map.Attack attk in engage)
            {
                // Duplicates are judged by List.Contains, which uses Unit's equality, and attacker
                // and defender are tested separately so a unit can enter as either.
                if (!involved.Contains(attk.Attacker)) involved.Add(attk.Attacker);
                if (!involved.Contains(attk.Defender)) involved.Add(attk.Defender);
            }
        }
    }

	// UnitMoved

	[System.Serializable]
	public class UnitMovedEventArgs : GameViewEvent
    {
        public Unit Unit;
        public Hexgrid.Path Path;

        public UnitMovedEventArgs()
            : base()
        {
        }

        internal UnitMovedEventArgs(GameState state, Unit unit, Hexgrid.Path path)
            : base(state)
        {
            this.Unit = unit;
            Path = path;
        }
    }

	//UnitBombarded
	[System.Serializable]
	public class UnitBombardedEventArgs : GameViewEvent
	{

		public Unit BombardingUnit;
		public int SpaceBombarded;
		public int Demoralizations;
		public Unit Target;

		public UnitBombardedEventArgs()
			: base()
		{
		}

		internal UnitBombardedEventArgs(GameState state, Unit bombardingUnit, int spaceBombarded, int aDemoralizations, Unit target)
			: base(state)
		{
			BombardingUnit = bombardingUnit;
			Target = target;
			SpaceBombarded = spaceBombarded;
			Demoralizations = aDemoralizations;
		}
	}

	// UnitApproachFired

	[System.Serializable]
	public class UnitApproachFiredEventArgs : UnitAttackedEventArgs
    {
        public UnitApproachFiredEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Approach fire is reported as an attack whose round is fixed at CombatRoundType.First;
        /// every other value is passed through unchanged.
        /// </summary>
        internal UnitApproachFiredEventArgs(GameState state, Unit anAttacker, Unit aTarget, int aChance, int aShots,
            int aHits, int aTargetHex, int attackingStrength)
            : base(state, anAttacker, aTarget, aChance, aShots, aHits, aTargetHex, attackingStrength, CombatRoundType.First)
        {
        }
    }

    //UnitAttacked
    [System.Serializable]
    public class UnitAttackedEventArgs : GameViewEvent
    {
        public Unit Attacker;
        public Unit Target;
        public int AttackingStrength;
        public int ChanceToHit;
        public int Shots;
        public int Hits;
        public int TargetHex;
		/// <summary>
		/// Round in which the shots were taken; the parameterless constructor leaves it at the
		/// enum's default value.
		/// </summary>
		public CombatRoundType round;

		public UnitAttackedEventArgs()
            : base()
        {
        }

        /// <summary>
        /// Parameter order differs from field order: aChance goes to ChanceToHit and
        /// attackingStrength comes after aTargetHex.
        /// </summary>
        internal UnitAttackedEventArgs(GameState state, Unit anAttacker, Unit aTarget, int aChance, int aShots,
            int aHits, int aTargetHex, int attackingStrength, CombatRoundType round)
            : base(state)
        {
            Attacker = anAttacker;
            Target = aTarget;
            AttackingStrength = attackingStrength;
            ChanceToHit = aChance;
            Shots = aShots;
            Hits = aHits;
            TargetHex = aTargetHex;
			this.round = round;
        }
    }

	/// <summary>
	/// Unlike the other classes here, derives from System.EventArgs rather than GameViewEvent,
	/// carries no GameState, is not marked Serializable and has only an internal constructor, so
	/// only code in this assembly can create it.
	/// </summary>
	public class DebugLogEventArgs : global::System.EventArgs
	{
	    public string debugging;

	    internal DebugLogEventArgs(string debugging)
	    {
	        this.debugging = debugging;
	    }
	}
}
