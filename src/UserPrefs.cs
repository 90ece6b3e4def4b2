/*
 * Keeps preferences in one Hashtable that is loaded on first use from a file under
 * persistentDataPath, where it is stored as JSON compressed by StringCompresser. Every setter, and
 * DeleteKey when the key has a value, writes the whole table back at once.
 */
using System.Collections;
using System.IO;
using UnityEngine;

public static class UserPrefs
{
	private static Hashtable _prefs = null;
	private static string filePath = (Application.persistentDataPath + "/userprefs.txt");

	// Checks if a pref file exists
	public static bool Exists()
	{
		return File.Exists(filePath);
	}

	// Checks if a key exists
	public static bool HasKey(string key)
	{
		InitUserPrefs();
		return (_prefs[key] != null);
	}

	// Deletes a key and value from storage
	public static void DeleteKey(string key)
	{
		InitUserPrefs();
			
		if(_prefs[key] != null)
		{
			// The key stays in the table with a null value, which HasKey and the getters treat as
			// absent.
			_prefs[key] = null;
			WriteUserPrefs();
		}
	}

	// Deletes the pref file from the hard drive
	public static void DeleteAll()
	{
		// Clearing the cache makes the next access reload from disk, which now finds no file.
		_prefs = null;
		DeleteUserPrefs();
	}

	// GET

	public static string GetString(string key, string defaultValue = "")
	{
		InitUserPrefs();
		object obj = _prefs[key];
		return (obj == null)? defaultValue: System.Convert.ToString(obj);
	}

	public static int GetInt(string key, int defaultValue = 0)
	{
		InitUserPrefs();
		object obj = _prefs[key];
		// Convert accepts other stored types too, e.g. a stored string "3" reads back as 3.
		return (obj == null)? defaultValue: System.Convert.ToInt32(obj);
	}

	public static float GetFloat(string key, float defaultValue = 0.0f)
	{
		InitUserPrefs();
		object obj = _prefs[key];
		return (obj == null)? defaultValue: System.Convert.ToSingle(obj);
	}

	// PUT

	public static void SetString (string key, string value)
	{
		InitUserPrefs();

		_prefs[key] = value;
		WriteUserPrefs();
	}

	public static void SetInt(string key, int value)
	{
		InitUserPrefs();

		_prefs[key] = value;
		WriteUserPrefs();
	}

	public static void SetFloat(string key, float value)
	{
		InitUserPrefs();

		_prefs[key] = value;
		WriteUserPrefs();
	}

	// FILE FUNCTIONS

	private static void WriteUserPrefs()
	{
		TeoPrefs.FileIO.WriteContent(filePath, StringCompresser.Compress(JSON.JsonEncode(_prefs)));
	}

	private static void DeleteUserPrefs()
	{
		TeoPrefs.FileIO.DeleteFile(filePath);
	}

	/// <summary>
	/// Loads the table only once; empty file content yields a new empty table, anything else is
	/// decompressed and JSON-decoded.
	/// </summary>
	private static void InitUserPrefs()
	{
		if(_prefs == null)
		{
			string fileContent = TeoPrefs.FileIO.GetFileContent(filePath, true); 

			if(fileContent.Length == 0)
			{
				_prefs = new Hashtable();
			}
			else
			{
				_prefs = JSON.JsonDecode(StringCompresser.Decompress(fileContent)) as Hashtable;
			}
		}
	}
	
}
