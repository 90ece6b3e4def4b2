/*
 * Provides one shared set of rule values read from an XML file: bombardment modifiers by range,
 * terrain effects, per-unit-type point values, named combat rules and several scalar settings.
 * Instance creates the object lazily and empty, so Load has to run before any value means
 * anything. Load clears and refills each table from the document. The lookup methods return
 * defaults for keys the file did not supply, never throwing for a missing key.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using static veltatia.Utilities;

namespace veltatia
{
	public class Rules
	{
		public SerializableDictionari<int, int> bombardmentModifiers;
		public SerializableDictionari<string, TerrainRule> terrainRules;
		public SerializableDictionari<string, int> shatterDMValue;
		public SerializableDictionari<string, int> DMValue;
		public SerializableDictionari<string, int> strengthLossValue;
		public SerializableDictionari<string, int> combatRules;
		private int approachingFireModifier;
		private int attackFromHigherElevationModifier;
		private int attackFromLowerElevationModifier;
		private int rallyToFactionDistance;
		private int rallyToFormationDistance;
		private int retreatPathLength;
		private int baseMorale;

		/// <summary>
		/// Only allocates the empty tables; the scalar settings stay 0 until Load runs.
		/// </summary>
		private Rules()
		{
			this.bombardmentModifiers = new SerializableDictionari<int, int>();
			this.terrainRules = new SerializableDictionari<string, TerrainRule>();
			this.shatterDMValue = new SerializableDictionari<string, int>();
			this.DMValue = new SerializableDictionari<string, int>();
			this.strengthLossValue = new SerializableDictionari<string, int>();
			this.combatRules = new SerializableDictionari<string, int>();
		}

		private Rules(String filename) :this()
		{
			this.Load(filename);
		}

		public int ApproachingFireModifier {
			get {
				return approachingFireModifier;
			}
			set {
				approachingFireModifier = value;
			}
		}

		public int AttackFromHigherElevationModifier {
			get {
				return attackFromHigherElevationModifier;
			}
			set {
				attackFromHigherElevationModifier = value;
			}
		}

		public int AttackFromLowerElevationModifier {
			get {
				return attackFromLowerElevationModifier;
			}
			set {
				attackFromLowerElevationModifier = value;
			}
		}

		public int RallyToFactionDistance {
			get {
				return rallyToFactionDistance;
			}
			set {
				rallyToFactionDistance = value;
			}
		}

		public int RallyToFormationDistance {
			get {
				return rallyToFormationDistance;
			}
			set {
				rallyToFormationDistance = value;
			}
		}

		public int RetreatPathLength {
			get {
				return retreatPathLength;
			}
			set {
				retreatPathLength = value;
			}
		}
		
		public int BaseMorale {
			get {
				return baseMorale;
			}
			set {
				baseMorale = value;
			}
		}

		private static Rules instance = null;
		private static readonly object locker = new object();
		/// <summary>
		/// The inner null check under the lock keeps two threads that both saw null from each
		/// creating an instance.
		/// </summary>
		public static Rules Instance
		{
			get {
				if (instance == null)	//Double-check Locking
				{
					lock(locker)
					{
						if (instance == null)
						{
							instance = new Rules();
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Reads the file through FileIO and parses it. Each value is fetched with
		/// Utilities.GetElementOrThrow and converted by XElement's explicit casts, which throw
		/// FormatException on text that does not parse. Because each table is cleared just before
		/// it is refilled, a failure partway leaves the earlier tables already reloaded and the
		/// later ones still holding old values.
		/// </summary>
		public void Load(String filename) 
		{
			String contents = FileIO.Instance.ReadFile(filename);
			XDocument doc = XDocument.Parse(contents);
			XElement root = doc.Root;

			// Descendants finds BombardmentModifier elements at any depth under the root, each
			// giving a Range key and a Modifier value.
			var modifiers = from modifier in root.Descendants("BombardmentModifier") select modifier;
			this.bombardmentModifiers.Clear();
			foreach (XElement modifier in modifiers)
			{
				int range = (int)Utilities.GetElementOrThrow(modifier, "Range");
				int mod = (int)Utilities.GetElementOrThrow(modifier, "Modifier");
				this.bombardmentModifiers.Add(range, mod);
			}
			
			this.approachingFireModifier = (int)Utilities.GetElementOrThrow(root,"ApproachingFireModifier");
			
			attackFromHigherElevationModifier = (int)Utilities.GetElementOrThrow(root, "AttackFromHigherElevationModifier");
			
			attackFromLowerElevationModifier = (int)Utilities.GetElementOrThrow(root, "AttackFromLowerElevationModifier");
			
			baseMorale = (int)Utilities.GetElementOrThrow(root,"BaseMorale");
			
			rallyToFactionDistance = (int)Utilities.GetElementOrThrow(root, "RallyToFactionDistance");
			
			rallyToFormationDistance = (int)Utilities.GetElementOrThrow(root, "RallyToFormationDistance");
			
			retreatPathLength = (int)Utilities.GetElementOrThrow(root, "RetreatPathLength");

			
			this.terrainRules.Clear();
			XElement terrainRulesElement = Utilities.GetElementOrThrow(root, "TerrainModifiers");
			foreach (XElement terrainRuleElement in terrainRulesElement.Elements())
			{
				// The child element's own name is the terrain key that GetTerrainModifier looks
				// up.
				string terrainType = terrainRuleElement.Name.ToString();
				float movement = (float)Utilities.GetElementOrThrow(terrainRuleElement, "MovementCost");
				int combat = (int)Utilities.GetElementOrThrow(terrainRuleElement, "CombatToHit");
				int los = (int)Utilities.GetElementOrThrow(terrainRuleElement, "BlockLOS");
			    // Only a BlockLOS value of exactly 1 makes the terrain block line of sight.
			    TerrainRule aRule = new TerrainRule(movement, combat, los == 1);
				this.terrainRules.Add(terrainType, aRule);
			}
			
			this.shatterDMValue.Clear();
			this.DMValue.Clear();
			this.strengthLossValue.Clear();
			XElement VPValues = Utilities.GetElementOrThrow(root, "VPValues");
			// Each child is named by a unit type and fills all three point tables under that name.
			foreach (XElement terrainRuleElement in VPValues.Elements())
			{
				string unitType = terrainRuleElement.Name.ToString();
				int shatter = (int)Utilities.GetElementOrThrow(terrainRuleElement,"ShatterDMValue");
				int dm = (int)Utilities.GetElementOrThrow(terrainRuleElement,"DMValue");
				int strengthLoss = (int)Utilities.GetElementOrThrow(terrainRuleElement, "StrengthValue");
				this.shatterDMValue.Add(unitType, shatter);
				this.DMValue.Add(unitType, dm);
				this.strengthLossValue.Add(unitType, strengthLoss);
			}

			
			this.combatRules.Clear();
			XElement combatRulesElement = Utilities.GetElementOrThrow(root, "CombatRules");
			// Each child's element name becomes the key for GetCombatModifier.
			foreach (XElement rule in combatRulesElement.Elements())
			{
				string ruleName = rule.Name.ToString();
				int val = (int)Utilities.GetElementOrThrow(rule, "Value");
				this.combatRules.Add(ruleName, val);
			}
		}

		/// <summary>
		/// The modifier is 0 when the range has no entry. When its magnitude reaches currentChance,
		/// it grows by the excess plus one: a modifier of -5 against a chance of 4 becomes -5 + (5
		/// − 4 + 1) = -3, and 6 against 4 becomes 6 + 3 = 9.
		/// </summary>
		public int GetBombardmentModifier(int range, int currentChance)
		{
			int result = 0;
			if (this.bombardmentModifiers.TryGetValue(range, out result))
			{
				result = this.bombardmentModifiers[range];
			}
			//Block it out if the modifier is bigger than the current chance
			if (Math.Abs(result) >= currentChance)
			{
				result += (Math.Abs(result) - currentChance)+1;
			}
			return result;
		}

		public class TerrainRule
		{
			public float MovementCost;
			public int CombatToHit;
			public bool BlockLOS;
			public TerrainRule(float movement, int combat, bool losBlocker)
			{
				this.MovementCost = movement;
				this.CombatToHit = combat;
				this.BlockLOS = losBlocker;
			}
		}

		/// <summary>
		/// Unknown terrain gets a movement cost of float.MaxValue, a to-hit of 0 and no
		/// line-of-sight block.
		/// </summary>
		public TerrainRule GetTerrainModifier(string terrainType)
		{
			TerrainRule result = null;
			if (! this.terrainRules.TryGetValue(terrainType, out result))
			{
				return new TerrainRule(float.MaxValue, 0, false);
			}else
			{
				return result;
			}
		}

		/// <summary>
		/// This and the next three lookups return 0 for a key the file did not define.
		/// </summary>
		public int GetShatterDMValue(String unitType)
		{
			int result = 0;
			if (!this.shatterDMValue.TryGetValue(unitType, out result))
			{
				return 0;
			}else
			{
				return result;
			}
		}
		public int GetDMValue(String unitType)
		{
			int result = 0;
			if (!this.DMValue.TryGetValue(unitType, out result))
			{
				return 0;
			}else
			{
				return result;
			}
		}
		public int GetStrengthLossValue(String unitType)
		{
			int result = 0;
			if (!this.strengthLossValue.TryGetValue(unitType, out result))
			{
				return 0;
			}else
			{
				return result;
			}
		}

		public int GetCombatModifier(string modifier){
			int result = 0;
			if (!this.combatRules.TryGetValue(modifier, out result))
			{
				return 0;
			}else
			{
				return result;
			}
		}
	}
}
