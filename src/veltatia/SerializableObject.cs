using System;
using System.Collections.Generic;
using FullSerializer;

namespace veltatia
{
	/// <summary>
	/// Base of the serializable model objects, and a wrapper for the phase state's scratch
	/// values. ToString is left to object, which subclasses rely on.
	/// </summary>
	[Serializable]
	public class SerializableObject
	{
		[fsProperty]
		public int myInt;
		[fsProperty]
		public bool myBool;
		[fsProperty]
		public List<Map.Advance> myAdvances;
		[fsProperty]
		public List<Map.Engagement> myEngagements;
		[fsProperty]
		public Map.Engagement myEngagement;
		[fsProperty]
		public List<Map.Attack> myAttacks;

		public SerializableObject ()
		{
		}

		public SerializableObject (int anInt)
		{
			myInt = anInt;
		}

		public SerializableObject (bool aBool)
		{
			myBool = aBool;
		}

		public SerializableObject (Map.Engagement anEngagement)
		{
			myEngagement = anEngagement;
		}

		public SerializableObject (List<Map.Attack> anAttacks)
		{
			myAttacks = anAttacks;
		}

		public SerializableObject (List<Map.Advance> anAdvances)
		{
			myAdvances = anAdvances;
		}
	}
}
