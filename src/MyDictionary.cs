/*
 * Lets a generic key/value map be stored by Unity as a serialized list of DictionaryItem pairs.
 * InitializeMyDictionary or the constructor copies a Dictionary in, and GetDictionary builds a new
 * Dictionary from the list each time it is called.
 */
using UnityEngine;
using System.Collections.Generic;

public class MyDictionary <T, O> : MonoBehaviour
{
	[SerializeField]
	private List<DictionaryItem<T,O>> _dictionary = new List<DictionaryItem<T,O>>();

	public MyDictionary( Dictionary<T, O> myDictionary )
	{
		foreach ( KeyValuePair<T, O> item in myDictionary ) {
			_dictionary.Add(new DictionaryItem<T,O>(item.Key, item.Value ) );
         }
	}

	private void Add( DictionaryItem<T, O> item )
	{
		_dictionary.Add( item );
	}

	public void InitializeMyDictionary( Dictionary<T, O> myDictionary )
	{
		foreach ( KeyValuePair<T, O> item in myDictionary ) {
			_dictionary.Add(new DictionaryItem<T,O>(item.Key, item.Value ) );
         }
	}
	/// <summary>
	/// Dictionary.Add throws ArgumentException if the list holds the same key twice. That can
	/// happen when InitializeMyDictionary is called more than once with overlapping keys.
	/// </summary>
	public Dictionary<T, O> GetDictionary()
	{
		Dictionary<T, O> myDict = new Dictionary< T, O>();
		foreach ( DictionaryItem<T, O> item in _dictionary ) {
			myDict.Add( item.Key, item.Value );
		}

		return myDict;
	}
}

[System.Serializable]
public class DictionaryItem <T, O>
{
	[SerializeField]
	private T _key;
	[SerializeField]
	private O _value;

	public DictionaryItem( T key, O value ) { _key = key; _value = value; }

	public T Key { get { return this._key; } }
	public O Value { get { return this._value; } }
}
