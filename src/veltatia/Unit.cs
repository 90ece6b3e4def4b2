using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using veltatia;
using System.Linq;
using System.Xml.Serialization;
using FullSerializer;
using UnityEngine;


namespace veltatia
{
	// The basic type of military units. These are specialized by the Cavalry and Infantry classes.
	[Serializable]
	[XmlInclude(typeof(CavalryUnit))]
	[XmlInclude(typeof(InfantryUnit))]
	[XmlInclude(typeof(CavalryArtilleryUnit))]
	[XmlInclude(typeof(ArtilleryUnit))]
	public class Unit : IActionHandler
	{
		[fsProperty]               protected	string			commander;									// Used for history
		[fsIgnore] public		 	 int			DamageOnRetreat;									// What hit (if any) is inflicted on retreat
		[fsProperty]               protected	Formation		formation;									// Link to this unit's Formation info
		[fsProperty]			   protected    int 			formationID;								// Alt way to save link to formation.  Will
		// need to resolve to formation upon restore
		[fsProperty]               protected	int				startingTurn;								// Historical turn for entry into play
		[fsProperty]               protected	List<int>		startingLocations;							// Historical locations for entry into play
		[fsProperty]               protected	int				startingStrength;							// Historical strength
		[fsProperty]			   public       int				strength;									// Strength rating
		[fsProperty]               public	    bool			justRallied = false;						// just activitated by rally
		[NonSerialized]
		protected	bool			marked			= false;					// Marked for current operations (drawn with highlight)
		[fsProperty]               protected	int				movement;									// Movement allowance
		[fsProperty]               protected	int				morale;										// Morale level
		[fsProperty]  public 		 int 			demoralizations;							// current level of demoralization
		[NonSerialized]
		protected	float			expectedDemoralizations;					// possible demoralization odds. calculated at start of combat. not persisted to save file
		protected	float			expectedDemoralizationsFromBombardment;		// possible demoralization odds from bombardment. calculated at start of combat. not persisted to save file
		[fsProperty]               protected	List<int>		hostileHexes;								// List of hexes exerting ZOC on unit
		[NonSerialized]
		public		string			debugStatus = "Not Initialized";			// Human readable status of this object
		[fsProperty]               private		int				hits;										// current pips of hit, if not demoralized.
		[fsProperty]               protected	bool			wasTurn;									// True if this was the unit's map location at start of turn
		[fsProperty]               protected	bool			active;										// True if unit is "active"
		[DefaultValue(false)]
		[fsProperty]
		[DataMember(EmitDefaultValue = false)]
		public		bool			fearsArtillery;								// True if unit has the "fears artillery" trait
		[fsProperty]               protected	bool			rested			= true;						// True if unit has not moved this turn
		[fsProperty]               protected	int				id				= -1;								// Sequential ID assigned at game setup
		[fsProperty]               public	    bool			initiatedCombatFirst = false;				// true if unit initiated combat during the active player's first round of combat
		[fsProperty]               public	    bool			initiatedCombatSecond = false;				// true if unit initiated combat during the active player's second round of combat
		[fsProperty]                protected    bool            optedOutOfCombat = false;                   // true if unit has opted out of combat this turn
		[fsProperty]               public	    bool			secondRound = false;						// true if unit fought in combat during the second round
		[fsProperty]               private		bool			hasAdvanced = false;						// true if the unit has advanced following combat
		[fsProperty]               private		int				currentHex = -1;							// current unit location
		[fsProperty]               public	    int				deathHex = 0;								// last round at which the unit died

		[fsProperty]               public		 List<int>		predictedLossesApproachUSA;					// USA's predicted losses for CSA units attacking across river
		[fsProperty]               public		 List<int>		predictedDemoralizationsApproachUSA;		// USA's predicted demoralizations for CSA units attacking across river
		[fsProperty]               public		 List<int>		predictedLossesApproachCSA;					// CSA's predicted losses for USA units attacking across river
		[fsProperty]               public		 List<int>		predictedDemoralizationsApproachCSA;		// CSA's predicted demoralizations for USA units attacking across river
		[fsProperty]               public		 List<int>		predictedLossesUSA;							// Multiple damage rounds in a single declared attack. Guns may fire more than composition. 
		[fsProperty]               public		 List<int>		predictedDemoralizationsUSA;				//  If unit got a 0 in the sequence, then do not subsequently roll.
		[fsProperty]               public		 List<int>		predictedLossesCSA;							
		[fsProperty]               public		 List<int>		predictedDemoralizationsCSA;
		[fsProperty]               public		 List<int>		actualLossesApproach;						// actual losses for units attacking across a river
		[fsProperty]               public		 List<int>		actualDemoralizationsApproach;				// actual demoralizations for units attacking across a river
		[fsProperty]               public		 List<int>		actualLossesCombat;							// actual losses for combat
		[fsProperty]               public		 List<int>		actualDemoralizationsCombat;				// actual demoralizations for combat

		// convenience fields need to check if shattered by predicted damage at start of combat check box when calculating attack odds
		[fsProperty]               public		 bool        predictedShatteredCSA	= false;			// for CSA when attacking
		[fsProperty]               public		 bool		 predictedShatteredUSA	= false;			// for USA when attacking

		[ThreadStatic] private static bool moraleTipCheck;

		public Unit()
		{
			predictedLossesCSA						= new List<int> ();
			predictedDemoralizationsCSA				= new List<int> ();
			predictedLossesUSA						= new List<int> ();
			predictedDemoralizationsUSA				= new List<int> ();
			actualLossesApproach					= new List<int> ();
			actualDemoralizationsApproach			= new List<int> ();
			actualLossesCombat						= new List<int> ();
			actualDemoralizationsCombat				= new List<int> ();
			commander 								= String.Empty;
			startingStrength 						= 1;				// at least one strength point to play in first turn
			Strength 								= startingStrength;
			active									= false;
			id 										= -1;
			secondRound 							= false;
			initiatedCombatFirst					= false;
			initiatedCombatSecond					= false;
			hasAdvanced								= false;
			CurrentHex 								= -1;
			ResetDamages ();
		}

		[ThreadStatic] static bool checkDemoralizationTip;

		public string Badge
		{
			get { 
				if (formation == null) {
					return (null);
				} else {
					return (this.Formation.Badge);
				}
			}
		}

		[fsIgnore]
		public string Commander
		{
			get { return (commander); }
			set { commander = value; }
		}
			
		[fsIgnore]
		public Formation Formation
		{
			get { return (formation); }
			set { formation = value; }
		}

		[fsIgnore]
		public int FormationID
		{
			get { return (formationID); }
			set { formationID = value; }
		}

		[fsIgnore]
		public int StartingTurn
		{
			get { return (startingTurn); }
			set { startingTurn = value; }
		}

		[fsIgnore]
		public List<int> StartingLocations
		{
			get { return (startingLocations); }
			set { startingLocations = value; }
		}

		[fsIgnore]
		public int StartingStrength
		{
			get {
				// Off the main thread the raw value is returned before any Unity or game state is
				// read.
				if (System.Threading.Thread.CurrentThread != UnityMain.MainThread) {
					return(startingStrength);
				}
				// Until the game and its player types are set up, no AI bonus is applied.
				if( UnityMain.mapper == null || UnityMain.mapper.game == null || UnityMain.mapper.game.State == null ||
					UnityMain.mapper.game.State.Meta == null || UnityMain.mapper.game.State.Meta.BetaPlayerType == null) {
					return(startingStrength);
				}

				Boolean ai = (( Formation.Faction == Formation.FactionType.CSA 
					&& UnityMain.mapper.game.State.Meta.BetaPlayerType == "a")
					|| (Formation.Faction == Formation.FactionType.USA
						&& UnityMain.mapper.game.State.Meta.AlphaPlayerType == "a" ));


				// AI-controlled sides get a bonus of AiDifficulty times a third of the base,
				// floored, capped at 8. Example: base 5, difficulty 2 gives 5 + 2*1 = 7; base 6,
				// difficulty 2 gives 6 + 2*2 = 10, capped to 8.
				if (ai)
					return Mathf.Min(startingStrength + (GameSetup.Instance().AiDifficulty) * Mathf.FloorToInt(startingStrength * 0.34f),8);
				else
					return (startingStrength);
			}
			set { startingStrength = value; }
		}

		[fsIgnore]
		public int Strength 
		{ 
			get				{ return(strength); } 
			set				{ strength = value;	} 
		}

		[SerializeField]
		public int AttackingStrength
		{
			// Demoralized pips do not fight, so strength 5 with 2 demoralizations attacks at 3.
			get { return strength - demoralizations; }
		}

		[fsIgnore]
		public bool Marked
		{ 
			get				{ return(marked); } 
			set				{ marked = value;	} 
		}

		[fsIgnore]
		public int Movement
		{ 
			get				{ return(movement); } 
			set				{ movement = value;	} 
		}
		[fsIgnore]
		public int Morale
		{ 
			get				{ return(morale); } 
			set				{ morale = value;	} 
		}

		[fsIgnore]
		public int Demoralizations
		{ 
			get				{ return(demoralizations); } 
			set				{ demoralizations = value;	} 
		}

		[fsIgnore]
		public float ExpectedDemoralizations
		{ 
			get				{ return(expectedDemoralizations); } 
			set				{ expectedDemoralizations = value;	} 
		}

		[fsIgnore]
		public float ExpectedDemoralizationsFromBombardment
		{ 
			get				{ return(expectedDemoralizationsFromBombardment); } 
			set				{ expectedDemoralizationsFromBombardment = value;	} 
		}

		[fsIgnore]
		public List<int> HostileHexes
		{
			get { return hostileHexes; }
			set { hostileHexes = value; }
		}

		[fsIgnore]
		public int Hits
		{
			get { return hits; }
			set { this.hits = value; }
		}

		[fsIgnore]
		public bool WasTurn
		{
			get { return wasTurn; }
			set { wasTurn = value; }
		}

		[fsIgnore]
		public bool Rested
		{
			get { return rested; }
			set { rested = value; }
		}

		[fsIgnore]
		public bool Active
		{
			get { return active; }
			set { active = value; }
		}

		[fsIgnore]
		public bool FearsArtillery
		{
			get { return fearsArtillery; }
			set { fearsArtillery = value; }
		}

		public bool IsShattered
		{
			// A unit is shattered once demoralizations reach or exceed strength, even if strength
			// is still above zero.
			get { return (AttackingStrength <= 0); }
		}

		[fsIgnore]
		public int ID
		{
			get { return id; }
			set { id = value; }
		}

		[fsIgnore]
		public bool OptedOutOfCombat
		{
			get { return optedOutOfCombat; }
			set { optedOutOfCombat = value; }
		}

		[fsIgnore]
		public int CurrentHex
		{
			get { return currentHex; }
			set { currentHex = value; }
		}

		public bool HasAdvanced
		{ 
			get { return hasAdvanced; }
			set { hasAdvanced = value; }
		}

		public void ResetDamages(){
			predictedLossesApproachCSA				= new List<int> ();
			predictedLossesApproachUSA				= new List<int> ();
			predictedDemoralizationsApproachCSA		= new List<int> ();
			predictedDemoralizationsApproachUSA		= new List<int> ();
			// Both factions share a single list object here, so a loss predicted for one faction
			// also shows up in the other's list.
			predictedLossesCSA = predictedLossesUSA	= new List<int> ();
			predictedDemoralizationsCSA				= new List<int> ();
			predictedDemoralizationsUSA				= new List<int> ();
			actualLossesApproach					= new List<int> ();
			actualDemoralizationsApproach			= new List<int> ();
			actualLossesCombat						= new List<int> ();
			actualDemoralizationsCombat				= new List<int> ();
		}

		/// <summary>Clones this unit</summary>
		/// <param name="other">Source for clone</param>
		public void CloneUnit(Unit other)
		{
			this.commander							= other.commander;
			this.formation							= other.formation;
			this.strength							= other.strength;
			// This copies the raw field, so the AI adjustment is applied only by the getter.
			this.startingStrength					= other.startingStrength;
			this.fearsArtillery						= other.fearsArtillery;
			this.hits								= other.hits;
			this.demoralizations					= other.demoralizations;
			this.morale								= other.morale;
			this.movement							= other.movement;
			this.justRallied						= other.justRallied;				
			this.active								= other.active;
			this.id									= other.id;
			this.secondRound						= other.secondRound;
			this.initiatedCombatFirst				= other.initiatedCombatFirst;
			this.initiatedCombatSecond				= other.initiatedCombatSecond;
			this.hasAdvanced						= other.hasAdvanced;
			this.optedOutOfCombat					= other.optedOutOfCombat;
			this.currentHex 						= other.currentHex;

			// The lists are copied element by element so edits to the clone's lists do not reach
			// the source; formation is shared by reference.
			if (other.hostileHexes != null) {
				this.hostileHexes = new List<int>();
				foreach (int h in other.hostileHexes)
				{
					this.hostileHexes.Add(h);
				}
			}
			if (other.startingLocations != null) {
				this.startingLocations = new List<int>();
				foreach (int l in other.startingLocations)
				{
					this.startingLocations.Add(l);
				}
			}
		}


		// Perform equality check
		//
		// Parameter:
		//
		// - `obj`: Object to compare to (should be a Unit)
		//
		// Results:
		//
		// - Returns True if `obj` is a Unit, and it is the same as `this` Unit; False otherwise
		public override bool Equals(object obj)
		{
			if (obj == null) { return (false); }
			Unit other = obj as Unit;
			if (other == null) {
				return false;
			} else {
				// Equality and the hash depend only on id, so every unit still at the default id
				// of -1 compares equal to the others.
				return (this.id == other.id);
			}
		}

		// Hash code support for considering two Units equal
		//
		// Parameters:
		//
		// - (None)
		//
		// Results:
		//
		// - Returns integer hash code
		public override int GetHashCode()
		{
			return (id);
		}

		// Initialize this unit from another unit of the same class, with a guarantee that it has the same ID
		//
		// Parameters:
		//
		//   - `anID`: Desired ID
		//   - `commander`: Commanding officer name
		//   - `formation`: Name of the unit formation (a player might have the same one twice in a game?)
		//   - `startingTurn`: First historical turn for unit entry
		//   - `startingLocations`: Hex ID list of possible starting locations for this unit
		//   - `startingStrength`: Strength of the unit
		//   - `morale`: Morale bonus of unit
		//   - `movement`: Movement allowance of unit
		//
		// Results:
		//
		// - No return value
		public void Init(int anID, string commander, Formation formation, int startingTurn, List<int> startingLocations, int startingStrength, int morale, int movement)
		{
			Utilities.DebugAssert (this.id < 0, "id should not be changed");
			Utilities.DebugAssert (anID >= 0, "id should be ≥ 0");
			this.id = anID;
			Init (commander, formation, startingTurn, startingLocations, startingStrength, morale, movement);
		}

		// Initialize this unit from another unit of the same class, with a guarantee that it has the same ID
		//
		// Parameters:
		//
		//   - `anID`: Desired ID
		//   - `commander`: Commanding officer name
		//   - `formation`: Name of the unit formation (a player might have the same one twice in a game?)
		//   - `startingTurn`: First historical turn for unit entry
		//   - `startingLocations`: Hex ID list of possible starting locations for this unit
		//   - `startingStrength`: Strength of the unit
		//   - `morale`: Morale bonus of unit
		//   - `movement`: Movement allowance of unit
		//   - `strength`: Current strength of unit, in case unit is in a transient (or the tutorial) state
		//   - `demoralizations`: Current demoralizations of unit, in case unit is in a transient (or the tutorial) state
		//
		// Results:
		//
		// - No return value
		public void Init(int anID, string commander, Formation formation, int startingTurn, List<int> startingLocations, int startingStrength, int morale, int movement, int strength, int demoralizations)
		{
			Utilities.DebugAssert (this.id < 0, "id should not be changed");
			Utilities.DebugAssert (anID >= 0, "id should be ≥ 0");

			this.id = anID;
			Init (commander, formation, startingTurn, startingLocations, startingStrength, morale, movement);
			// The passed strength is subtracted from the starting strength, acting as pips already
			// lost rather than setting an absolute value. Example: starting strength 6 with
			// strength 2 leaves 4.
			this.Strength-= strength;
			this.demoralizations = demoralizations;
		}

		// Initialize this unit from another unit of the same class
		//
		// Parameters:
		//
		//   - `commander`: Commanding officer name
		//   - `formation`: Name of the unit formation (a player might have the same one twice in a game?)
		//   - `startingTurn`: First historical turn for unit entry
		//   - `startingLocations`: Hex ID list of possible starting locations for this unit
		//   - `startingStrength`: Strength of the unit
		//   - `morale`: Morale bonus of unit
		//   - `movement`: Movement allowance of unit
		//
		// Results:
		//
		// - No return value
		public void Init(string commander, Formation formation, int startingTurn, List<int> startingLocations, int startingStrength, int morale, int movement)
		{
			if(String.IsNullOrEmpty(commander))
				throw new ArgumentException("Cannot initialize a unit with null or empty commander name");
			if(formation == null)
				throw new ArgumentException("Cannot initialize a unit with null formation");
			if(startingLocations == null || startingLocations.Count <= 0)
				throw new ArgumentException("Cannot initialize a unit with null or zero starting locations");
			if(startingStrength < 1)
				throw new ArgumentException("Cannot initialize a unit with strength less than one");
			if(movement < 0)
				throw new ArgumentException("Cannot initialize a unit with movement less than zero");

			this.commander 							= commander;
			this.formation 							= formation;
			this.formationID						= formation.ID;
			this.startingTurn						= startingTurn;
			this.startingLocations					= startingLocations;
			this.startingStrength					= startingStrength;
			// Current strength is taken from the property, so an AI side starts at the boosted
			// value.
			this.Strength							= this.StartingStrength;
			this.morale								= morale;
			this.movement							= movement;
			this.debugStatus						= this.ToString();
		}


		// Create a HitAction intended to be added to this `Unit`
		//
		// Parameters:
		//
		//   - `hitsToAdd`: Additional hits to apply to this unit
		//
		// Results:
		//
		// - Returns the `HitAction` applied to this unit
		public HitAction AddHits(int hitsToAdd)
		{
			if(hitsToAdd <= 0)
				throw new ArgumentException("Cannot add negative or zero hits");

			HitAction anAction = new HitAction(this, hitsToAdd);
			DoAction(anAction);
			return(anAction);
		}

		// Apply an action against this unit, with the assumption the action was already constructed
		//
		// Parameters:
		//
		//   - `anAction`: `Action` to apply
		//
		// Results:
		//
		// - No return value
		public void DoAction(Action anAction)
		{
			// CurrentAction is set while the handler runs and cleared afterwards; if a handler
			// throws, it stays set.
			Action.CurrentAction = anAction;
			// Dispatch compares exact types, so a subclass of one of these actions falls through
			// to the exception.
			if(anAction.GetType() == typeof(DamageAction))
				DoDamageAction((DamageAction)anAction);
			else if(anAction.GetType() == typeof(ConvertToLossAction))
				DoConvertToLossAction((ConvertToLossAction)anAction);
			else if(anAction.GetType() == typeof(DemoralizeAction))
				DoDemoralizeAction((DemoralizeAction)anAction);
			else if(anAction.GetType() == typeof(HitAction))
				DoHitAction((HitAction)anAction);
			else if(anAction.GetType() == typeof(RallyAction))
				DoRallyAction((RallyAction)anAction);
			else
				throw new ArgumentException("Unit class cannot handle this kind of action");
			Action.CurrentAction = null;
			this.debugStatus = this.ToString();
		}

		public void DoConvertToLossAction(ConvertToLossAction anAction)
		{
			// With this override set, retreat conversions change nothing and raise no events.
			if(BuildNumber.OverrideRetreatDamage)
				return;
			if ( Commander == "Davis" )
			{
				Debug.Log("B1: " + this.Strength );
			} 
			this.Strength -= anAction.Pips;
			// One pip moves from demoralized to lost: strength and demoralizations drop together,
			// so AttackingStrength does not change.
			this.demoralizations -= anAction.Pips;
			if (Game.EventListener != null)
			{
				// NOTE: Hack to trigger replay to know that demoralizations are converted to losses
				Game.EventListener.UnitLossesEvent(Game.EventListener, new UnitLossesEventArgs(Game.EventListener.State, this, -anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
				Game.EventListener.UnitRalliedEvent(Game.EventListener, new UnitRalliedEventArgs(Game.EventListener.State, this, anAction.Pips));
			}

		}

		public void DoDamageAction(DamageAction anAction)
		{
			this.Strength -= anAction.Pips;
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitLossesEvent(Game.EventListener, new UnitLossesEventArgs(Game.EventListener.State, this, -anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
			}
		}

		public void DoDemoralizeAction(DemoralizeAction anAction)
		{
			// The tutorial tip is shown only once per thread, because the flag is thread-static and
			// is never reset here.
			if (!checkDemoralizationTip && UnityMain.mapper != null) {
				checkDemoralizationTip = true;
				Vector3 hex;
				// deathHex 0 means the unit has not died, so the tip is placed at the current hex.
				if( this.deathHex == 0 ) {
					hex = UnityMain.mapper.PixelForHex(this.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				}
				else {
					hex = UnityMain.mapper.PixelForHex(this.deathHex, UnityMain.mapper.game.State.Map.Hexgrid);
				}

				if (UnityMain.tutorialController != null) {
					UnityMain.tutorialController.ShowTip("Demoralization", new UnityEngine.Vector3(hex.x, hex.y, 0), false);
				}
			}

			this.demoralizations += anAction.Pips;
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitDemoralizedEvent(Game.EventListener, new UnitDemoralizedEventArgs(Game.EventListener.State, this, anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
			}
		}

		public void DoHitAction(HitAction anAction)
		{
			int hitsToAdd = anAction.HitCount;
			// Hits are capped at AttackingStrength, but the event still reports the requested
			// count. Example: 2 hits, 3 added, attacking strength 4 leaves hits at 4 and reports
			// 3.
			if ( hits + hitsToAdd >= this.AttackingStrength )
				hits = this.AttackingStrength;
			else
				hits += hitsToAdd;
		
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitHitEvent(Game.EventListener, new UnitHitEventArgs(Game.EventListener.State, this, hitsToAdd, Game.EventListener.State.Map.UnitLocation(this)));
			}
		}

		// one demoralization at a time that this unit has.  (previously healing until AttackingStrength )
		public bool Heal( ) 
		{
			// A shattered unit cannot heal; otherwise one demoralization is removed per call.
			if (this.IsShattered) return false;
			if (this.demoralizations <= 0) return false;

			this.demoralizations--;
			return true;
		}

		public void DoRallyAction(RallyAction anAction)
		{
			demoralizations -= anAction.Pips;
			// Only a rally that reactivates the unit sets justRallied, which UndoRallyAction uses
			// to decide whether to deactivate again.
			if (active == false) {
				active = true;
				justRallied = true;
			} // someone healed This unit back to active, so by definition, this unit HAS just rallied
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitRalliedEvent(Game.EventListener, new UnitRalliedEventArgs(Game.EventListener.State, this, anAction.Pips));
			}
		}

		public void ExecuteTransientAction(TransientAction anAction)
		{
			throw new ArgumentException("Cannot handle transient action: " + anAction);
		}

		// The resolution of combat hits without actually taking damage. 
		// Used first in each round to predict end
		// conditions for double advancing (after a first round had occurred)
		// Returns "Did this unit take damage?"
		// Determine losses for each pip of damage based on this.  Also demoralize each pip.  
		// Store in that Unit's prediction lists.  (for both 0,1 and 1,1 combat) The prediction
		// list will be consumed later to update position left to right
		// Note: what is returned by the die -> attack result is
		// now pre-sequenced
		public bool PredictionResolveCombatHits(Dice dice, Formation.FactionType attacker, bool isApproach)
		{
			List<int> predictedLosses 		   = this.PredictedLosses(isApproach);
			List<int> predictedDemoralizations = this.PredictedDemoralizations(isApproach);
			int a = 0;

			if (this.hits <= 0)
			{
				return(false);
			}

			// A failed morale check turns one hit into a predicted loss, and the remaining hits
			// become predicted demoralizations.
			if (!this.MoraleCheck(dice.Roll0_9()))
			{
				predictedLosses.Add(1);		
				this.hits--;
			} else {
				predictedLosses.Add(0);
			}
			// This is what would be left after every predicted loss and demoralization plus the
			// pending hits; at zero or below, the hits are trimmed to exactly what shatters the
			// unit.
			a = this.AttackingStrength - predictedLosses.Sum() - predictedDemoralizations.Sum() - this.hits;
			if ( a <= 0 ) {
				// Example: attacking strength 4, predicted sums 1 and 1, 3 hits gives a = -1, so
				// hits become 2 and the unit is flagged as predicted shattered.
				this.hits = this.AttackingStrength - predictedLosses.Sum() - predictedDemoralizations.Sum();
				if ( attacker == Formation.FactionType.CSA )
				{
					this.predictedShatteredCSA = true;
				}else{
					this.predictedShatteredUSA = true;
				}
			}
			// A 0 is appended when there are no hits, so the loss and demoralization lists stay
			// the same length, one entry per round.
			predictedDemoralizations.Add(this.hits);
			if ( this.hits > 0 )
			{ 
				this.hits = 0; 
			}
			// True if any loss is predicted or the predicted totals reach AttackingStrength.
			return (predictedLosses.Sum() > 0) || ((predictedDemoralizations.Sum() + predictedLosses.Sum()) >= this.AttackingStrength);
		}


		// resolve the second round of combat, turning off damage of losses
		public ActionList ResolveCombatHitsSecondRound(Dice dice, Formation.FactionType attacker)  {
			
			ActionList actions = new ActionList ();

			if (this.hits <= 0)
			{
				return(actions);
			}

			// This roll only consumes a hit; the DamageAction built here is never applied or
			// added, so the returned list is always empty.
			if (!this.MoraleCheck(dice.Roll0_9()))
			{
				DamageAction a = new DamageAction(this, 1);

				this.hits--;
			}

			if (this.hits > 0)
			{
				this.hits = 0;
			}
			return(actions);
		}




		public List<int> PredictedLosses(bool isApproach) 
		{
			// The list is picked by this unit's own faction and by approach versus normal combat;
			// Formation must not be null.
			return (isApproach) ? 
				(this.Formation.Faction == Formation.FactionType.CSA) ? predictedLossesApproachCSA : predictedLossesApproachUSA :
				(this.Formation.Faction == Formation.FactionType.CSA) ? predictedLossesCSA         : predictedLossesUSA;
		}

		public List<int> PredictedDemoralizations(bool isApproach) 
		{
			return (isApproach) ? 
				(this.Formation.Faction == Formation.FactionType.CSA) ? predictedDemoralizationsApproachCSA : predictedDemoralizationsApproachUSA :
				(this.Formation.Faction == Formation.FactionType.CSA) ? predictedDemoralizationsCSA         : predictedDemoralizationsUSA;
		}
		public ActionList ResolveCombatHits(Dice dice, Formation.FactionType attacker, bool isApproach)
		{
			ActionList actions = new ActionList();
			List<int> predictedLosses 		   = this.PredictedLosses(isApproach);
			List<int> predictedDemoralizations = this.PredictedDemoralizations(isApproach);
			
			//
			// Note: Removed morale check!  Moved up to per unit level in combat resolution. 
			//

			if (predictedLosses.Count > 0) 
			{
				// Each call consumes the front entry of each prediction list, in the order
				// PredictionResolveCombatHits appended them.
				if (predictedLosses[0] != 0)
				{
					DamageAction a = new DamageAction(this, predictedLosses[0]);
					if (isApproach) {
						actualLossesApproach.Add(predictedLosses[0]);
					}else{
						actualLossesCombat.Add(predictedLosses[0]);
					}
					// The entry is removed before DoAction so that the list reflects the consumed
					// round.
					predictedLosses.RemoveAt(0);
					actions.Add(a);
					this.DoAction(a);
				} else {
					predictedLosses.RemoveAt(0);
				}
			}
			if (predictedDemoralizations.Count > 0) 
			{
				if (predictedDemoralizations[0] > 0)
				{					
					DemoralizeAction b = new DemoralizeAction(this, predictedDemoralizations[0]);
					if (isApproach) {
						actualDemoralizationsApproach.Add(predictedDemoralizations[0]);
					}else{
						actualDemoralizationsCombat.Add(predictedDemoralizations[0]);
					}
					actions.Add(b);
					this.DoAction(b);
				}
				predictedDemoralizations.RemoveAt(0);
			}

			return(actions);
		}


		// Resolve bombardment hits
		//
		// Parameters:
		//
		//   - `dice`: Dice to roll during resolution
		//
		// Results:
		//
		// - Returns the `DemoralizeAction` taken, or null if none

		public DemoralizeAction ResolveBombardmentHits(Dice dice)
		{
			if (this.hits <= 0)
			{
				return null;
			}

			DemoralizeAction anAction = null;
			// Units that fear artillery take every hit as demoralization with no roll, and the ||
			// skips the dice call.
			if (this.fearsArtillery || !this.MoraleCheck(dice.Roll0_9())) // If fears, then no morale check
			{
				anAction = new DemoralizeAction(this, this.hits);
				this.DoAction(anAction);
			}

			// Hits are cleared whether or not the check passed, so a passed check simply discards
			// them.
			this.hits = 0;
			return anAction;
		}

		/// <summary>
		/// Resolve one friendly retreat hit.
		/// This is different from bombardment hits, as hits occur immediately to units doing friendly retreats through the unit.
		/// </summary>
		/// <returns>what demoralize action was taken, if any</returns>
		public DemoralizeAction ResolveFriendlyRetreatHit()
		{
			// if is necessary when applying 2 friendly retreat hits if the unit was
			// shattered after the first hit is applied.
			if (this.hits <= 0)
			{
				return null;
			}
				// Friendly retreat hits always demoralize, with no morale check.
				DemoralizeAction anAction = new DemoralizeAction(this, this.hits);
				this.DoAction(anAction);

			this.hits = 0;
			return anAction;
		}


		/// <summary>
		/// Returns the number of pips to rally (heal), not bottoming out
		/// at 0 (should have at least 1 pip still if fewer than 3 are needed to rally).
		/// </summary>
		public int PipsToRally()
		{
			int pips = 1;
			if (this.Morale == 1)
			{
				pips = 2;
			}
			else if (this.Morale > 1)
			{
				pips = 3;
			}

			// Rally never removes the last demoralization. Example: Morale 2 with 3
			// demoralizations gives 2; with 1 or 0 demoralizations the result is 0 or negative.
			if (pips > this.Demoralizations - 1)
			{
				pips = this.Demoralizations - 1;
			}
			return pips;
		}

		/// <summary>
		/// Shatters a unit immediately, marking the number of pips as the remaining hits. These can be queried later for 
		/// determining victory, etc. 
		/// (this was hacked in
		/// this form to account for legacy implementations of game sequence, instead of a complete rewrite.)
		/// </summary>
		public DemoralizeAction ShatterImmediately()
		{
			if ( this.commander == "Davis") Debug.Log("Demo action: Davis " + this.hits + " demo shat.");
			// Demoralizing by the full AttackingStrength brings it to 0, which is the shattered
			// state.
			DemoralizeAction demAction = new DemoralizeAction(this, this.AttackingStrength);
			DoAction(demAction);
			return demAction;
		}

		// Resolve Zone-of-Control pips due to passing adjacent enemy units/hold fast.
		//
		// Parameters:
		//
		//   - `hits`: Number of hits to resolve
		//
		// Results:
		//
		// - Returns the `Action`s taken to effect this game rule
		public ActionList ResolveZOCRetreatHit(int hits)
		{
			ActionList actions	= new ActionList();
			int convertLossToHits    = 0;	// Hits to convert to losses, using demoralizations
			int addHits				= 0;	// Just directly add as losses

			int un_demoralizations = this.demoralizations;
			// Hits are first absorbed by existing demoralizations, turning them into losses, and
			// only the excess becomes fresh damage. Example: 2 demoralizations and 3 hits give 2
			// conversions and 1 damage.
			while(hits > 0)
			{
				if(un_demoralizations > 0)
				{
					convertLossToHits++;
					un_demoralizations--;	// For next iteration
					hits--;					// For this iteration
				}
				else
				{
					addHits++;
					hits--;					// For this iteration
				}
			}

			// The conversion runs before the damage, so the events come in that order.
			if(convertLossToHits > 0)
			{
				ConvertToLossAction a = new ConvertToLossAction(this, convertLossToHits);
				this.DoAction(a);
				actions.Add(a);
			}

			if(addHits > 0)
			{
				DamageAction b = new DamageAction(this, addHits);
				this.DoAction(b);
				actions.Add(b);
			}
			
			return(actions);
		}

		// Resolve shatter pips due to passing adjacent enemy units/hold fast.
		public DamageAction ResolveShatterHit()
		{
			DamageAction a = new DamageAction(this, 1);
			this.DoAction(a);

			return(a);
		}
			

		// Rewind an action against this unit
		//
		// Parameters:
		//
		//   - `anAction`: `Action` to rewind
		//
		// Results:
		//
		// - No return value
		public void UndoAction(Action anAction)
		{
			Action.CurrentAction = anAction;
			if(anAction.GetType() == typeof(DamageAction))
				UndoDamageAction((DamageAction)anAction);
			else if(anAction.GetType() == typeof(ConvertToLossAction))
				UndoConvertToLossAction((ConvertToLossAction)anAction);
			else if(anAction.GetType() == typeof(DemoralizeAction))
				UndoDemoralizeAction((DemoralizeAction)anAction);
			else if(anAction.GetType() == typeof(HitAction))
				UndoHitAction((HitAction)anAction);
			else if(anAction.GetType() == typeof(RallyAction))
				UndoRallyAction((RallyAction)anAction);
			else
				throw new ArgumentException("Unit class cannot handle this kind of action");
			Action.CurrentAction = null;
		}

		public void UndoConvertToLossAction(ConvertToLossAction anAction)
		{
			// The fields are written directly here, while the Do side went through Strength; undo
			// also ignores OverrideRetreatDamage.
			this.strength += anAction.Pips;
			this.demoralizations += anAction.Pips;
			if (Game.EventListener != null)
			{
				// NOTE: Hack to trigger replay to know that demoralizations are converted to losses
				Game.EventListener.UnitLossesEvent(Game.EventListener, new UnitLossesEventArgs(Game.EventListener.State, this, anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
				Game.EventListener.UnitRalliedEvent(Game.EventListener, new UnitRalliedEventArgs(Game.EventListener.State, this, -anAction.Pips));
			}
		}

		public void UndoDamageAction(DamageAction anAction)
		{
			this.strength += anAction.Pips;
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitLossesEvent(Game.EventListener, new UnitLossesEventArgs(Game.EventListener.State, this, anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
			}
		}

		// Rewind hit action against unit
		//
		// Parameters:
		//
		//   - `anAction`: Hit action to undo
		//
		// Results:
		//
		// - No return value
		public void UndoHitAction(HitAction anAction)
		{
			int hitsToRemove = anAction.HitCount;
			// Undo clamps at 0 because DoHitAction may have capped the hits, so the amount removed
			// can be more than was added.
			if (this.hits <= hitsToRemove)
			{
				this.hits = 0;
			} else {
				this.hits -= hitsToRemove;
			}
		}


		public void UndoDemoralizeAction(DemoralizeAction anAction)
		{
			this.demoralizations -= anAction.Pips;
			if (Game.EventListener != null)
			{
				Game.EventListener.UnitDemoralizedEvent(Game.EventListener, new UnitDemoralizedEventArgs(Game.EventListener.State, this, -anAction.Pips, Game.EventListener.State.Map.UnitLocation(this)));
			}
		}


		// Rewind rally action against unit
		//
		// Parameters:
		//
		//   - `anAction`: Rally action to undo
		//
		// Results:
		//
		// - No return value
		public void UndoRallyAction(RallyAction anAction)
		{
			demoralizations += anAction.Pips;
			// The unit is only deactivated again when this rally was the one that activated it.
			if ( this.justRallied ) {
				active = false;
				justRallied = false;
			}

			if (Game.EventListener != null)
			{
				Game.EventListener.UnitRalliedEvent(Game.EventListener, new UnitRalliedEventArgs(Game.EventListener.State, this, -anAction.Pips));
			}
		}

		public void Activate()
		{
			active				= true;
		}

		public void Deactivate()
		{
			active				= false;
		}

		// Is a single step of stacking legal?
		public virtual bool IsMoveStepLegal (GameState aState, Map map, Hexgrid hexgrid, Hexgrid.Hexside step, int startHex, bool isAdvancing)
		{
			// River hexsides are never crossed, not even when advancing.
			if (hexgrid.isRiverHexside (step)) {
				return false;
			}

			// you may not enter a hex with enemy zoc at night. you may enter a non-enemy hex with enemy zoc at night.
			if (aState.TurnType == HourType.Night) {
				if (map.FactionExertsZOC (this.Formation.EnemyFaction, step.Hex2)) {
					return false;
				}
			}

			if (!isAdvancing) {
				// ZOC is checked for both ends of the step and for the start of the whole path.
				bool startingHexWasZOC = map.FactionExertsZOC (this.Formation.EnemyFaction, startHex);
				bool firstHexWasZOC = map.FactionExertsZOC (this.Formation.EnemyFaction, step.Hex1);
				bool secondHexIsZOC = map.FactionExertsZOC (this.Formation.EnemyFaction, step.Hex2);

				// you may not move into a hex with enemy ZOC unless you started the move in one
				// you may not move out of a hex with enemy ZOC unless you started the move in that hex
				// you may move between hexes with enemy ZOC provided you started in one of the two
				if (secondHexIsZOC) {
					if (startingHexWasZOC || firstHexWasZOC) {
						return false;
					}
				}

				if (firstHexWasZOC && (startHex != step.Hex1)) {
					return false;
				}

			}
			if (this.fearsArtillery) 
			{
				// Units that fear artillery may not step next to enemy artillery that exerts ZOC
				// on the destination.
				foreach (Unit unit in map.UnitsExertingZOC(step.Hex2))
				{
					if ((unit is ArtilleryUnit) || (unit is CavalryArtilleryUnit))
					{
						if (this.Formation.Faction != unit.Formation.Faction)
						{
						return false;
						}
					}
				}
			}
			return true;
		}



		public bool IsMoveLegal(GameState aState, Hexgrid hexgrid, Hexgrid.Path path, bool advancing)
		{
			// Should be a legal path
			if (!advancing && hexgrid.CostPath(path) > movement) {
				return(false);
			}

			List<Hexgrid.Hexside> steps = hexgrid.HexsidesFromPath(path);
			int startHex = path.StartingSpace;
			
			// Loop over hexgrid.HexsidesFromPath():
			// - If any hex is off the map, invalid
			// - If any hex edge is or has a river edge, river may not be crossed: invalid
			// - If any hex has hostile units, bail, invalid
			foreach (Hexgrid.Hexside step in steps) 
			{
				if (!IsMoveStepLegal(aState, aState.Map, hexgrid, step, startHex, advancing))
				{
					return false;
				}
			}
			return true;
		}

		// Perform morale check for unit
		//
		// Parameters:
		//
		//   - `aRoll0_9`: Die roll (0..9) for the morale check
		//
		// Results:
		//
		// - Returns true for morale check pass; false on failure
		public bool MoraleCheck(int aRoll0_9)
		{
			Utilities.DebugAssert( (aRoll0_9 >= 0) && (aRoll0_9 <= 9),  "Die face should be 0..9");
			if (!moraleTipCheck && UnityMain.mapper != null) {
				moraleTipCheck = true;
				Vector3 hex;
				if( this.deathHex == 0 ) {
					hex = UnityMain.mapper.PixelForHex(this.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
				}
				else {
					hex = UnityMain.mapper.PixelForHex(this.deathHex, UnityMain.mapper.game.State.Map.Hexgrid);
				}
				if (UnityMain.tutorialController != null) {
					UnityMain.tutorialController.ShowTip("Morale", new UnityEngine.Vector3(hex.x, hex.y, 0), false);
				}
			}
	
			// A 0 always passes and a 9 always fails; otherwise the roll passes when it is below
			// BaseMorale plus morale.
			return (aRoll0_9 == 0) || ((aRoll0_9 < Rules.Instance.BaseMorale + this.morale) && (aRoll0_9 != 9));
		}

		// Perform morale check for firing artillery strength point
		//
		// Parameters:
		//
		//   - `aRoll0_9`: Die roll (0..9) for the check
		//   - `aChance`: starting chance of firing
		// Results:
		//
		// - Returns true for morale check pass; false on failure
		public bool FireStrengthPoint(int aRoll0_9, int aChance)
		{
			if (aChance <= 0)
				return false;

			// Same rule as MoraleCheck except for a chance of 0 or less, which never fires, not
			// even on a 0.
			return (aRoll0_9 == 0) || ((aRoll0_9 < aChance) && (aRoll0_9 != 9));
		}

		// Convert unit to string rep
		//
		// Parameters:
		//
		//   - (None)
		//
		// Results:
		//
		// - Returns `String` for this `Unit`
		public override string ToString()
		{
			return (this.Commander);
		}

		public virtual float activeVictoryPoints() {
			return 0;
		}
		public virtual float shatterVictoryPoints() {
			return 0;
		}
	}
}
