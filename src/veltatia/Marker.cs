/*
 * Defines one activation marker: either a combat marker for a faction, where CombatFaction is not
 * Neutral and MarkerList builds it with no formation, or a movement marker for a formation, where
 * CombatFaction is Neutral. Equality and hashing cover all three fields, including
 * InvokedInitiative.
 */
using System;
using veltatia;
using static veltatia.Utilities;

namespace veltatia
{
	[Serializable]
	public class Marker : veltatia.SerializableObject
	{
		[FullSerializer.fsProperty]
		public Formation.FactionType CombatFaction;
		
		[FullSerializer.fsProperty]
		public Formation Formation;
		
		[FullSerializer.fsProperty]
		public bool InvokedInitiative;

		public Marker()
		{
		}
		
		internal Marker(Formation.FactionType combatFaction, Formation formation, bool invokedInitiative)
		{
			CombatFaction = combatFaction;
			Formation = formation;
			InvokedInitiative = invokedInitiative;
		}

		/// <summary>
		/// Prefers the formation's faction, so a combat marker built with a null formation reports
		/// its CombatFaction instead.
		/// </summary>
		public Formation.FactionType Faction
		{
			get
			{
				if (Formation != null)
				{
					return Formation.Faction;
				}
				else
				{
					return this.CombatFaction;
				}
			}
		}
		public override string ToString ()
		{
			if (CombatFaction != Formation.FactionType.Neutral)
			{
				return "Marker: " + CombatFaction + " combat";
			}
			else
			{
				return "Marker: " + Formation.Commander + " movement";
			}
		}
		public string ShortString()
		{
			// Combat markers built with a null formation yield null here, and MarkerList.ToString
			// skips them.
			if (Formation == null) return null;
			if (CombatFaction != Formation.FactionType.Neutral)
			{
				return CombatFaction + "-Combat";
			}
			else
			{
				return Formation.Commander;
			}
		}
		public override bool Equals (object obj)
		{
			Marker other = obj as Marker;
			// object.Equals treats two null formations as equal.
			return (other != null) && CombatFaction == other.CombatFaction && object.Equals(Formation, other.Formation) && InvokedInitiative == other.InvokedInitiative;
		}
		public override int GetHashCode ()
		{
			// Weights keep the fields apart, e.g. hash = faction + 1000·initiative +
			// 1000000·formation.
			int hash = CombatFaction.GetHashCode () + (InvokedInitiative.GetHashCode () * 1000);
			if (Formation != null)
			{
				hash += (Formation.GetHashCode () * 1000000);
			}
			return hash;
		}
	}
}
