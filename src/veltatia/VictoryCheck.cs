using System;
using System.Collections.Generic;
using FullSerializer;

namespace veltatia
{
	/// <summary>
	/// The victory conditions a scenario checks at the end of one turn. An objective hex value
	/// adds that many victory points per objective a side holds.
	/// </summary>
	[Serializable]
	public class VictoryCheck
	{
		[fsProperty]
		int turn;
		[fsProperty]
		int csaObjectiveHexValue;
		[fsProperty]
		int usaObjectiveHexValue;
		[fsProperty]
		List<VictoryCondition> conditions = new List<VictoryCondition> ();

		public VictoryCheck ()
		{
		}

		public VictoryCheck (int aTurn, int aCSAObjectiveValue, int aUSAObjectiveValue)
		{
			turn = aTurn;
			csaObjectiveHexValue = aCSAObjectiveValue;
			usaObjectiveHexValue = aUSAObjectiveValue;
		}

		public int Turn {
			get { return turn; }
		}

		public int USAObjectiveHexValue {
			get { return usaObjectiveHexValue; }
		}

		[fsIgnore]
		public List<VictoryCondition> Conditions {
			get { return conditions; }
			set { conditions = value; }
		}

		public void AddCondition (Formation.FactionType faction, VictoryType victory, int objectivesRequired, int maxEnemyObjectivesAllowed, string groupRequired, float vpRatioRequired)
		{
			conditions.Add (new VictoryCondition (faction, victory, objectivesRequired, maxEnemyObjectivesAllowed, groupRequired, vpRatioRequired));
		}

		/// <summary>
		/// Returns the first condition that holds in the state, or null. A condition holds when
		/// its faction has at least ObjectivesRequired objectives, the enemy at most
		/// MaxEnemyObjectivesAllowed, the faction all objectives of GroupRequired (if named) and
		/// a victory point ratio over the enemy of at least VPRatioRequired (if above 0).
		/// </summary>
		public VictoryCondition Evaluate (GameState state, bool flag)
		{
			foreach (VictoryCondition condition in conditions) {
				Formation.FactionType enemy = Formation.FactionOpposedTo (condition.Faction);
				int held = HeldObjectives (state, condition.Faction, null);
				int enemyHeld = HeldObjectives (state, enemy, null);
				if (held < condition.ObjectivesRequired || enemyHeld > condition.MaxEnemyObjectivesAllowed) {
					continue;
				}
				if (!string.IsNullOrEmpty (condition.GroupRequired)
					&& HeldObjectives (state, condition.Faction, condition.GroupRequired) < state.Scenario.GetGroupTotal (condition.GroupRequired)) {
					continue;
				}
				if (condition.VPRatioRequired > 0) {
					float vp = state.EvaluateVictoryPoints (enemy) + held * ObjectiveHexValue (condition.Faction);
					float enemyVP = state.EvaluateVictoryPoints (condition.Faction) + enemyHeld * ObjectiveHexValue (enemy);
					if (vp < condition.VPRatioRequired * enemyVP) {
						continue;
					}
				}
				return condition;
			}
			return null;
		}

		int ObjectiveHexValue (Formation.FactionType faction)
		{
			return faction == Formation.FactionType.USA ? usaObjectiveHexValue : csaObjectiveHexValue;
		}

		static int HeldObjectives (GameState state, Formation.FactionType faction, string group)
		{
			int count = 0;
			foreach (Map.Objective objective in state.Map.Objectives) {
				if (objective.Owner == faction && objective.ActiveTurn <= state.Turn && (group == null || objective.GroupName == group)) {
					count++;
				}
			}
			return count;
		}

		[Serializable]
		public class VictoryCondition
		{
			[fsProperty]
			public Formation.FactionType Faction;
			[fsProperty]
			public VictoryType Victory;
			[fsProperty]
			public int ObjectivesRequired;
			[fsProperty]
			public int MaxEnemyObjectivesAllowed;
			[fsProperty]
			public string GroupRequired;
			[fsProperty]
			public float VPRatioRequired;

			public VictoryCondition ()
			{
			}

			public VictoryCondition (Formation.FactionType faction, VictoryType victory, int objectivesRequired, int maxEnemyObjectivesAllowed, string groupRequired, float vpRatioRequired)
			{
				Faction = faction;
				Victory = victory;
				ObjectivesRequired = objectivesRequired;
				MaxEnemyObjectivesAllowed = maxEnemyObjectivesAllowed;
				GroupRequired = groupRequired;
				VPRatioRequired = vpRatioRequired;
			}

			public override string ToString ()
			{
				return Faction + " " + Victory;
			}
		}
	}
}
