/*
 * Models the cup of activation markers for one turn as two lists, unpulled markers waiting to be
 * drawn and pulled ones already played, plus the faction that holds initiative. Init fills the cup
 * from the scenario and reorders it with the dice. PullRandomMarker only picks the next marker;
 * PullMarker then moves a match from unpulled to pulled, and UnpullMarker moves one back.
 * InvokeInitiative flags the initiative faction's combat marker and clears initiative, and
 * UnpullMarker restores initiative when a flagged marker returns. SetInitiativeDictionary must run
 * before Init on a non-night turn, because Init reads the table through GetInitiativeFaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using veltatia;
using static veltatia.Utilities;

namespace veltatia
{
	[Serializable]
	public class MarkerList
	{
		[FullSerializer.fsProperty]
		private List<Marker> pulledMarkers;
		
		[FullSerializer.fsProperty]
		private List<Marker> unpulledMarkers;
		
		/// <summary>
		/// Table from turn number to the faction holding initiative that turn; the copy constructor
		/// shares it rather than copying it.
		/// </summary>
		public SerializableDictionari<int, Formation.FactionType> initiatives;
		
		[FullSerializer.fsProperty]
		private Formation.FactionType initiative;

		public MarkerList ()
		{ 
			this.Reset();
		}

		/// <summary>
		/// The lists are new but hold the same Marker instances, so flagging a marker through
		/// InvokeInitiative on one list also changes it in the other.
		/// </summary>
		internal MarkerList (MarkerList aList) 
		{
			pulledMarkers = new List<Marker>(aList.pulledMarkers);
			unpulledMarkers = new List<Marker>(aList.unpulledMarkers);
			initiative = aList.initiative;
			initiatives = aList.initiatives;
		}

		public List<Marker> PulledMarkers
		{
			get {
				return this.pulledMarkers;
			}
			set {
				pulledMarkers = value;
			}
		}
		
		public List<Marker> UnpulledMarkers
		{
			get {
				return unpulledMarkers;
			}
			set {
				unpulledMarkers = value;
			}
		}
		
		/// <summary>
		/// Lists the faction of each unpulled combat marker, in cup order; InvokeInitiative uses it
		/// to check that a combat marker is still in the cup.
		/// </summary>
		public List<Formation.FactionType> CombatMarkers
		{
			get {
				List<Formation.FactionType> markers = new List<Formation.FactionType>();
				foreach (Marker marker in unpulledMarkers)
				{
					if (marker.CombatFaction != Formation.FactionType.Neutral)
					{
						markers.Add(marker.CombatFaction);
					}
				}
				return markers;
			}
		}
		
		/// <summary>
		/// Each unpulled movement marker contributes its formation.
		/// </summary>
		public List<Formation>	MovementMarkers
		{
			get {
				List<Formation> markers = new List<Formation>();
				foreach (Marker marker in unpulledMarkers)
				{
					if (marker.CombatFaction == Formation.FactionType.Neutral)
					{
						markers.Add(marker.Formation);
					}
				}
				return markers;
			}
		}

		public Formation.FactionType Initiative
		{
			get {
				return initiative;
			}
			set { this.initiative = value;
			}
		}

		/// <summary>
		/// Compares only initiative and the count of unpulled markers, so two cups with different
		/// markers but equal counts count as equal.
		/// </summary>
		public bool EqualsMarkerList(MarkerList aList)
		{
			if (this.initiative != aList.initiative)
			{
				return false;
			}
			if (this.RemainingMarkerCount != aList.RemainingMarkerCount)
			{
				return false;
			}
			return true;
		}

		public int RemainingMarkerCount
		{
			get {
				return unpulledMarkers.Count;
			}
		}

		/// <summary>
		/// Leaves the initiatives table untouched, so it survives across turns.
		/// </summary>
		private void Reset()
		{
			pulledMarkers = new List<Marker>();
			unpulledMarkers = new List<Marker>();
			initiative = Formation.FactionType.Neutral;
		}

		internal void ResetToAllPulled()
		{
			this.Reset();
		}
		
		internal void Init (Scenario scenario, int turn, Dice aDice)
		{
			Reset();
			// Night turns get no combat markers and no initiative; movement markers are still
			// added below.
			if (scenario.NightTurns.Contains(turn))
			{
				this.initiative = Formation.FactionType.Neutral;
			}
			else
			{
				// && binds tighter than ||, so combat markers are skipped only for the two named
				// scenarios on turn 1 or earlier: "gettysburg" turn 1 gets none, turn 2 gets both,
				// and any other scenario always gets both.
				if (scenario.Name != "gettysburg" && scenario.Name != "gettysburgFirstDay" || turn > 1)
				{
					//if there are combat activations possible, add combat markers
					Marker combatMarkerUSA = new Marker(Formation.FactionType.USA, null, false); unpulledMarkers.Add(combatMarkerUSA);
					Marker combatMarkerCSA = new Marker(Formation.FactionType.CSA, null, false); unpulledMarkers.Add(combatMarkerCSA);
				}
				this.initiative = this.GetInitiativeFaction(turn);
				
			}
			
			// Only formations whose StartingTurn is at or before this turn get a movement marker.
			foreach (Formation formation in scenario.Formations)
			{
				if (formation.StartingTurn <= turn)
				{
					Marker marker = new Marker(Formation.FactionType.Neutral,formation, false); unpulledMarkers.Add(marker);
				}
			}
			// Replaces the cup with what the dice return when asked for all of its markers;
			// PullRandomMarker takes markers from the end of this order.
			unpulledMarkers = aDice.SelectNumFrom<Marker>(unpulledMarkers, unpulledMarkers.Count);
		}
		
		/// <summary>
		/// Sets InvokedInitiative on every unpulled combat marker of the initiative faction and
		/// returns the last one found, without removing it from the cup. Throws when no faction
		/// holds initiative or that faction's combat marker has already been pulled.
		/// </summary>
		internal Marker InvokeInitiative()
		{
			if (this.initiative == Formation.FactionType.Neutral)
			{
				throw new System.InvalidOperationException("Cannot Invoke Initiative this turn (no faction has initiative)");
			}
			
			if (!(CombatMarkers.Contains(this.initiative)))
			{
				throw new System.InvalidOperationException("Cannot Invoke Initiative, this faction combat has already been played");
			}
			
			Marker combatMarker = null;
			foreach (Marker marker in unpulledMarkers)
			{
				if (marker.CombatFaction == initiative)
				{
					combatMarker = marker;
					combatMarker.InvokedInitiative = true;
				}
			}
			this.initiative = Formation.FactionType.Neutral;
			return combatMarker;
		}

		/// <summary>
		/// Returns the last unpulled marker without removing it. If that is the combat marker of
		/// the faction still holding initiative and more than one marker remains, the
		/// second-to-last is returned instead. For example, with the cup [A, B, USA-combat] and USA
		/// holding initiative, it returns B.
		/// </summary>
		internal Marker PullRandomMarker()
		{
			int remainingMarkerCount = this.RemainingMarkerCount;
			if (remainingMarkerCount <= 0)
			{
				throw new System.InvalidOperationException("Cannot Pull marker - no markers left to pull");
			}
			
			Marker result = unpulledMarkers.LastOne();
			
			if ( (this.initiative != Formation.FactionType.Neutral) && (initiative == result.CombatFaction) && ((unpulledMarkers.Count) > 1) )
			{
				result = unpulledMarkers[unpulledMarkers.Count-2];
			}
			return result;
		}

		/// <summary>
		/// Matches on faction and formation only, not Marker.Equals, so InvokedInitiative is
		/// ignored; the first match moves, and an absent marker throws.
		/// </summary>
		internal void PullMarker(Marker aMarker)
		{
			Marker match = null;
			foreach (Marker existingMarker in unpulledMarkers)
			{
				if (existingMarker.CombatFaction == aMarker.CombatFaction &&
				    existingMarker.Formation == aMarker.Formation)
				{
					match = existingMarker;
					break;
				}
			}
			if (match == null)
			{
				throw new System.InvalidOperationException("Cannot Pull marker - no match for " + aMarker);
			}
			unpulledMarkers.Remove(match);
			pulledMarkers.Add(match);
		}

		/// <summary>
		/// Contains uses Marker.Equals, so InvokedInitiative must also match; if nothing matches,
		/// the call does nothing.
		/// </summary>
		internal void RemovePulledMarker(Marker marker)
		{
			if (!unpulledMarkers.Contains(marker))
			{
				return;
				}
			    unpulledMarkers.Remove(marker);
				pulledMarkers.Add(marker);
		}
		
		/// <summary>
		/// Appending puts the marker at the end of the cup, so it becomes the next one
		/// PullRandomMarker considers. The first matching pulled marker is dropped; if there is
		/// none, only the add happens. The InvokedInitiative flag is left set.
		/// </summary>
		internal void UnpullMarker(Marker aMarker)
		{
			unpulledMarkers.Add(aMarker);
			Marker match = null;
			foreach (Marker existingMarker in pulledMarkers)
			{
				if (existingMarker.CombatFaction == aMarker.CombatFaction &&
				    existingMarker.Formation == aMarker.Formation)
				{
					match = existingMarker;
					break;
				}
			}
			if (match != null)
			{
				pulledMarkers.Remove(match);
			}
			if (aMarker.InvokedInitiative)
			{
				initiative = aMarker.CombatFaction;
			}
		}

		/// <summary>
		/// Same effect as AddUnpulledMarker.
		/// </summary>
		internal void AddMarker(Marker m)
		{
			this.unpulledMarkers.Add(m);
		}

		internal void AddPulledMarker(Marker m)
		{
			this.pulledMarkers.Add(m);
		}
		
		internal void AddUnpulledMarker(Marker m)
		{
			this.unpulledMarkers.Add(m);
		}

		internal void SetInitiativeDictionary (SerializableDictionari<int, Formation.FactionType> combatInitiatives)
		{
		    this.initiatives = combatInitiatives;
		}

		/// <summary>
		/// Returns Neutral for any turn missing from the table.
		/// </summary>
		internal Formation.FactionType GetInitiativeFaction (int turn)
		{
			Formation.FactionType result = Formation.FactionType.Neutral;
			if (initiatives.ContainsKey (turn))
			{
				result = initiatives [turn];
			}
			return result;
		}

		/// <summary>
		/// Lists only markers with a formation, in cup order; combat markers built by Init have
		/// none and are omitted.
		/// </summary>
		public override string ToString ()
		{
			string result = "Cup(";
			foreach (Marker marker in unpulledMarkers)
			{
				if (marker.ShortString() == null) continue;
				result += marker.ShortString() + " ";
			}
			result += ")";
			return result;
		}
	}
}
