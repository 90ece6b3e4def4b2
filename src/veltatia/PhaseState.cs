/*
 * Holds the current phase and query together with a keyed scratch store that the steps of a phase
 * use to pass values along. The indexer routes each write, by its runtime type, into one of five
 * dictionaries, wrapping ints, bools, single engagements and attack lists in SerializableObject.
 * Reads search the dictionaries in a fixed order and return the first hit, and assigning null
 * removes the key from all of them. NewPhase resets the phase to CombatInitiative and empties the
 * store, and the copy constructor duplicates it for a separate state.
 */
using System.Xml.Linq;
using System.Collections.Generic;
using System;
using FullSerializer;
using veltatia;
using static veltatia.Utilities;

namespace veltatia
{
	[Serializable]
	public class PhaseState
	{
		[fsProperty]
		private PhaseType phase;
		
		[fsProperty]
		private QueryType query;

		private SerializableDictionari<string, Dialog> storedDialogs;

		[fsProperty]
		public SerializableDictionari<string, SerializableObject> storedVariables;

		[fsProperty]
		public SerializableDictionari<string, List<int>> storedIntegerLists;
		
		[fsProperty]
		public SerializableDictionari<string, SerializableObject> storedAdvanceLists;

		[fsProperty]
		public SerializableDictionari<string, SerializableObject> storedEngagementLists;
		internal PhaseState ()
		{
			this.NewPhase();
		}

		/// <summary>
		/// Integer lists get fresh List copies per key, but SerializableObject wrappers are shared
		/// by both states. Assigning an advance or engagement list to a key held in both therefore
		/// updates the wrapper they share.
		/// </summary>
		internal PhaseState (PhaseState other)
		{
			phase = other.phase;
			query = other.query;
			storedDialogs = new SerializableDictionari<string, Dialog>(other.storedDialogs);
			storedVariables = new SerializableDictionari<string, SerializableObject>(other.storedVariables);
			storedIntegerLists = copyDictionary<int>(other.storedIntegerLists);
			storedAdvanceLists = copyDictionary(other.storedAdvanceLists);
			storedEngagementLists = copyDictionary(other.storedEngagementLists);
		}

		public PhaseType Phase
		{
			get {
				return this.phase;
			}
			set {
				this.phase = value;
			}
		}

		public QueryType Query
		{
			get {
				return this.query;
			}
			set {
				this.query = value;
			}
		}

		/// <summary>
		/// Searches dialogs, variables, integer lists, advance lists, then engagement lists, and
		/// the first dictionary holding the key wins. Advance lists come back as their
		/// SerializableObject wrapper, and engagement lists as the bare list. Wrapped ints and
		/// bools come back as SerializableObject, not as the raw value, and a missing key returns
		/// null.
		/// </summary>
		private Object PullFromStore(String key)
		{
			if (storedDialogs.ContainsKey(key))
			{
				return storedDialogs[key];
			}
			if (storedVariables.ContainsKey(key))
			{
				return storedVariables[key];
			}
			if (storedIntegerLists.ContainsKey(key))
			{
				return storedIntegerLists[key];
			}
			if (storedAdvanceLists.ContainsKey(key))
			{
				return storedAdvanceLists[key];
			}
			if (storedEngagementLists.ContainsKey(key))
			{
				return storedEngagementLists[key].myEngagements;
			}
			return null;
		}

		/// <summary>
		/// A write never clears the key from the other dictionaries, so one key can live in several
		/// of them; reads then return whichever comes first in PullFromStore's order.
		/// </summary>
		private void PushToStore(String key, Object value)
		{
			if (value != null)
			{
				// Units, alone or in a list, are rejected with ArgumentException before any store
				// is touched.
				if (value is List<Unit>){
					throw new ArgumentException();
				}
				if (value is Unit)
				{
				    throw new ArgumentException();
				}
				if (value is List<int>)
				{
					storedIntegerLists[key] = ((List<int>)value);
				}
				else if(value is List<Map.Advance>)
				{
					// An existing wrapper is updated in place, so readers holding it see the new
					// list; myBool is set to true either way.
					if(storedAdvanceLists.ContainsKey(key)){
						storedAdvanceLists[key].myAdvances = ((List<Map.Advance>)value);
					}
					else{
						SerializableObject advanceObject = new SerializableObject(((List<Map.Advance>)value));
						storedAdvanceLists.Add(key,advanceObject);
					}
					storedAdvanceLists[key].myBool = true;
				}
				else if(value is List<Map.Engagement>)
				{
					// Updates an existing entry, or adds a new wrapper when the key is not stored yet.
					if(!storedEngagementLists.ContainsKey(key)){
						// The wrapper starts from the bool constructor, then receives the list.
						storedEngagementLists.Add(key, new SerializableObject(false));
					}
					storedEngagementLists[key].myEngagements = (List<Map.Engagement>)value;
				}
				else if (value is Dialog)
				{
					storedDialogs[key] = ((Dialog)value);
				}
				else if (value is int)
				{
					//wrap ints for now until serialization works
					int inter = (int)value;
					storedVariables[key] = new SerializableObject(inter);
				}
				else if (value is Map.Engagement)
				{
					//wrap for now until serialization works
					Map.Engagement inter = (Map.Engagement)value;
					storedVariables[key] = new SerializableObject(inter);
				}
				else if (value is bool)
				{
					//wrap bools
					bool inter = (bool)value;
					storedVariables[key] = new SerializableObject(inter);
				}
				else if (value is List<Map.Attack>)
				{
					//wrap attack lists
					List<Map.Attack> inter = (List<Map.Attack>)value;
					storedVariables[key] = new SerializableObject(inter);
				}
				else
				{
					// Any other type must already be a SerializableObject, or the cast throws
					// InvalidCastException.
					storedVariables[key] = ((SerializableObject)value);
				}
			}
			else //clear
			{
				// A null value removes the key from every dictionary that holds it.
				if (storedDialogs.ContainsKey(key))
				{
					storedDialogs.Remove(key);
				}
				if (storedVariables.ContainsKey(key))
				{
					storedVariables.Remove(key);
				}
				
				if (storedIntegerLists.ContainsKey(key))
				{
					storedIntegerLists.Remove(key);
				}
				if (storedAdvanceLists.ContainsKey(key))
				{
					storedAdvanceLists.Remove(key);
				}
				if (storedEngagementLists.ContainsKey(key))
				{
					storedEngagementLists.Remove(key);
				}
			}
		}

		internal Object this[String key]
		{
			get {
				Object result = PullFromStore(key);
				return result;
			}
			set {
				PushToStore(key, value);
			}
		}

		/// <summary>
		/// Each value list is copied, but the elements themselves are not.
		/// </summary>
		private static SerializableDictionari<String, List<T>> copyDictionary<T>(
			SerializableDictionari<String, List<T>> dict)
		{
			SerializableDictionari<String, List<T>> d = new SerializableDictionari<String, List<T>>();
			foreach (KeyValuePair<String, List<T>> pair in dict)
			{
				d.Add(pair.Key, new List<T>(pair.Value));
			}
			return d;
		}

		/// <summary>
		/// Copies only the entries; both dictionaries point at the same wrapper objects.
		/// </summary>
		private static SerializableDictionari<String, SerializableObject> copyDictionary(
			SerializableDictionari<String, SerializableObject> dict)
		{
			SerializableDictionari<String, SerializableObject> d = new SerializableDictionari<String, SerializableObject>();
			foreach (KeyValuePair<String, SerializableObject> pair in dict)
			{
				d.Add(pair.Key, pair.Value);
			}
			return d;
		}

		private static SerializableDictionari<String, Dialog> copyDictionary(
			SerializableDictionari<String, Dialog> dict)
		{
			SerializableDictionari<String, Dialog> d = new SerializableDictionari<String, Dialog>();
			foreach (KeyValuePair<String, Dialog> pair in dict)
			{
				d.Add(pair.Key, pair.Value);
			}
			return d;
		}

		/// <summary>
		/// Sets the phase to CombatInitiative and swaps in empty stores; the query is left as it
		/// was.
		/// </summary>
		internal void NewPhase()
		{
			this.SetPhase(PhaseType.CombatInitiative);
			this.storedDialogs = new SerializableDictionari<String, Dialog>();
			this.storedVariables = new SerializableDictionari<String, SerializableObject>();
			this.storedIntegerLists = new SerializableDictionari<String, List<int>>();
			this.storedAdvanceLists = new SerializableDictionari<String, SerializableObject>();
			this.storedEngagementLists = new SerializableDictionari<String, SerializableObject>();
		}

		internal void SetPhase(PhaseType newPhaseType)
		{
			this.Phase = newPhaseType;
		}
		
		/// <summary>
		/// Only storedVariables appear; dialogs and list stores are left out.
		/// </summary>
		public override string ToString ()
		{
			string result = Phase.ToString() + "(";
			foreach (KeyValuePair<string, SerializableObject> pair in storedVariables)
			{
				result += pair.Key.ToString() + "->" + pair.Value.ToString() + " ";
			}
			result += ")";
			return result;
		}
	}
}
