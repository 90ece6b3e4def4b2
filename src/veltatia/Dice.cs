using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace veltatia
{
	[Serializable]
	public class Dice
	{
		/// <summary>
		/// One Random per set name, so each calling method draws from its own sequence.
		/// </summary>
		public SerializableDictionari<string,Random> diceSets;
		private int seed = 0;
		public enum SelectNumFromType
		{
			SelectNumFromRandom,
			SelectNumFromBeginning
		}

		[ThreadStatic] public static bool useSyncRandom;
		
		internal Dice ()
		{
			Reset ();
		}
		
		internal void Reset ()
		{
			diceSets = new SerializableDictionari<string, Random> ();
		}
		
		private Random CreateOrGetDice (string setName)
		{
			if (string.IsNullOrEmpty (setName)) {
				throw new ArgumentException ("Cannot create a dice set with a null name");
			}
			Random retVal;
			lock (this) {
				if (!diceSets.ContainsKey (setName)) {
					retVal = new Random ();
					// With useSyncRandom every new set starts from Seed, so all sides draw the
					// same sequence per set name; otherwise it is seeded by time.
					if (useSyncRandom) {
						retVal = new Random (Seed);
					}
					diceSets.Add (setName, retVal);
				} else {
					retVal = diceSets [setName];
				}
			}
			return retVal;
		}
		
		internal int NextInt ()
		{
			// Frame 1 is the caller, so renaming or inlining a calling method moves it onto
			// another dice set.
			string setName = new StackTrace ().GetFrame (1).GetMethod ().Name; //we assume here that the caller's function name is used to generate a dice set
			Random random = CreateOrGetDice (setName);
			return random.Next ();
		}

		public int Seed {
			get { return seed; } 
			set { 
				seed = value; 
				// Clearing forces every set to be recreated from the new seed.
				diceSets.Clear ();
			}
		}
		
		internal virtual int Roll0_9 ()
		{
			string setName = new StackTrace ().GetFrame (1).GetMethod ().Name; //we assume here that the caller's function name is used to generate a dice set
			Random random = CreateOrGetDice (setName);
			// Modulo gives 0 to 9.
			return random.Next () % 10;
		}
		
		internal virtual T SelectRandom<T> (List<T> list)
		{
			if (list == null || list.Count <= 0) {
				throw new ArgumentException ("Cannot select from a null or empty list");
			}
			string setName = new StackTrace ().GetFrame (1).GetMethod ().Name; //we assume here that the caller's function name is used to generate a dice set
			Random random = CreateOrGetDice (setName);
			// Modulo maps onto 0..Count-1; for example Next() = 23 with 5 items picks index 3.
			int value = random.Next () % list.Count;
			return list [value];
		}
		
		internal virtual List<T> SelectNumFrom<T> (List<T> list, int num)
		{
			if (num < 0) {
				throw new ArgumentException ("Cannot select negative number of values");
			}
			if (list == null) {
				throw new ArgumentException ("Cannot select from a null list");
			}
			// num equal to Count returns every item in random order; num 0 returns an empty list.
			if (num > list.Count) {
				throw new ArgumentException ("Cannot draw more values than the total list size");
			}
			//this is a temporary copy.  As we pick a random value, we remove it from the copy (but keep track of it in our final retVal)
			//This ensures that we don't pick the same value twice.
			List<T> tempCopy = new List<T> ();
			
			List<T> retVal = new List<T> ();
			string setName = new StackTrace ().GetFrame (1).GetMethod ().Name; //we assume here that the caller's function name is used to generate a dice set
			Random random = CreateOrGetDice (setName);
			while (retVal.Count < num) {
				// Draws an index among the items not yet picked; with 5 items and 2 picked it is 0
				// to 2.
				int value = random.Next () % (list.Count - tempCopy.Count); //we select between our original list minus all the things we already put in our temp copy
				int i = 0;
				T orig = default(T);
				foreach (var item in list) {
					// Skips by Contains, so equal items in the list are treated as one, and a list
					// with duplicates can run out of unpicked items.
					if (tempCopy.Contains (item)) {
						continue;
					}
					if (i == value) {
						orig = item;
						break;
					}
					i++;
				}
				Utilities.DebugAssert (!tempCopy.Contains (orig), "Random selection is attempting to choose the same item twice");
				tempCopy.Add (orig);
				retVal.Add (orig);
			}
			Utilities.DebugAssert (retVal.Count == num, "Random selection did not generate enough values");
			return retVal;
		}
	}
}
