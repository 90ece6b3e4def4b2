/*
 * A Dictionary marked Serializable that forwards the copy constructor and the serialization-info
 * constructor to the base, so it can be copied and deserialized like a Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace veltatia
{
	[Serializable]
	public class SerializableDictionari<TKey, TValue> : Dictionary<TKey, TValue>
	{
		public SerializableDictionari ()
		{
		}

		public SerializableDictionari (IDictionary<TKey, TValue> other)
			: base (other)
		{
		}

		/// <summary>
		/// Needed by the BinaryFormatter copy of GameState.
		/// </summary>
		protected SerializableDictionari (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
	}
}
