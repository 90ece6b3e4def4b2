/*
 * Records one unit firing on another: the shooter, the target, the chance to hit, the shots fired,
 * the hits scored and the combat round. The target is stored only as an ID and a hex, and is
 * looked up in a given GameState when needed. EqualsAction compares every stored field once the
 * base comparison passes.
 */
using System;

namespace veltatia
{
	/// <summary>
	/// A fire of the unit at a target, kept for the views; the hits themselves are recorded
	/// separately as HitActions. TargetHex is where the target stood when fired on.
	/// </summary>
	[Serializable]
	public class AttackAction : Action
	{
		/// <summary>
		/// Stays -1 on an instance built by the parameterless constructor until deserialization
		/// fills it in.
		/// </summary>
		[FullSerializer.fsProperty]
		int targetID = -1;
		[FullSerializer.fsProperty]
		int targetHex;
		[FullSerializer.fsProperty]
		int chanceToHit;
		[FullSerializer.fsProperty]
		int shots;
		[FullSerializer.fsProperty]
		int hits;
		[FullSerializer.fsProperty]
		CombatRoundType round;

		public AttackAction ()
		{
		}

		public AttackAction (Unit anAttacker, Unit aTarget, int aChanceToHit, int aShots, int aHits, CombatRoundType aRound)
		{
			unit = anAttacker;
			unitID = anAttacker.ID;
			targetID = aTarget.ID;
			// Captured when the action is built, so it keeps the firing position even if the
			// target moves or retreats later.
			targetHex = aTarget.CurrentHex;
			chanceToHit = aChanceToHit;
			shots = aShots;
			hits = aHits;
			round = aRound;
		}

		public int ChanceToHit { 
			get { return chanceToHit;} 
		}

		public int Shots { 
			get { return shots;} 
		}

		public int Hits { 
			get { return hits;} 
		}

		public int TargetHex { 
			get { return targetHex;} 
		}

		public CombatRoundType Round { 
			get { return round;} 
		}

		/// <summary>
		/// Looks the target up by ID in the state passed in rather than holding a Unit reference,
		/// so the same action can be read against any GameState.
		/// </summary>
		public Unit TargetInGameState (GameState state)
		{
			return state.UnitWithID (targetID);
		}

		public override string ToString ()
		{
			// Example: for target hex 12, with 2 hits from 4 shots at chance 5, the base text is
			// followed by the unit and "at 12: 2/4 @5".
			return base.ToString () + " " + unit + " at " + targetHex + ": " + hits + "/" + shots + " @" + chanceToHit;
		}

		public override bool EqualsAction (Action otherAction)
		{
			// Fields are compared only after the base comparison succeeds. The round is one of
			// those fields, so two otherwise identical fires in different rounds are unequal.
			if (base.EqualsAction (otherAction)) {
				AttackAction a = (AttackAction)otherAction;
				return unitID == a.unitID && targetID == a.targetID && targetHex == a.targetHex && chanceToHit == a.chanceToHit
					&& shots == a.shots && hits == a.hits && round == a.round;
			} else
				return false;
		}
	}
}
