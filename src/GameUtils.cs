/*
 * Collects static helpers: reading and saving the serial key, naming a unit's type, formatting
 * seconds as a clock string, and extension methods that test or print sequences. The serial lookup
 * depends on the static Development flags, so those must be set before a key is read, as
 * GameInit's Awake does.
 */
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using veltatia;

public static class GameUtils {
    
    /// <summary>
    /// Takes the stored key and, only when HardcodedSerials is on, swaps it for a fixed key tied to
    /// one of four test user names. Any other name keeps the stored key, though the log line is
    /// written in either case.
    /// </summary>
    public static string GetCDKey (string username) {

		string serialKey = GetCDKey();


		if (Development.HardcodedSerials)
		{
            if (username == "devtester1")
            {
                serialKey = "SERIAL-PLACEHOLDER-1";
            }
            else if (username == "devtester2")
            {
                serialKey = "SERIAL-PLACEHOLDER-2";
            }
            else if (username == "devtester3")
            {
                serialKey = "SERIAL-PLACEHOLDER-3";
            }
            else if (username == "devtester4")
            {
                serialKey = "SERIAL-PLACEHOLDER-4";
            }
			Debug.Log("Hardcoded serial in use");
		}
		return serialKey;
	}

    /// <summary>
    /// Steam builds return the key that SaveCDKey stored in UserPrefs. Other builds ignore it and
    /// read the authorized value from the game's registry key, trying the 64-bit view first and the
    /// 32-bit one when that returns null, so the result can still be null.
    /// </summary>
    public static string GetCDKey()
    {
        string serialKey = UserPrefs.GetString("Serial");
        if (Development.SteamBuild)
        {
            return UserPrefs.GetString("Serial");
        }
        serialKey = Read64bitRegistryFrom32bitApp.RegistryWOW6432.GetRegKey64(Read64bitRegistryFrom32bitApp.RegHive.HKEY_LOCAL_MACHINE,
                                                                    "SOFTWARE\\Wow6432Node\\Torletro\\Gettysburg", "authorized");
        if (serialKey == null)
        {
            serialKey = Read64bitRegistryFrom32bitApp.RegistryWOW6432.GetRegKey32(Read64bitRegistryFrom32bitApp.RegHive.HKEY_LOCAL_MACHINE,
                                                                "SOFTWARE\\Torletro\\Gettysburg", "authorized");
        }
        return serialKey;
    }

    public static void SaveCDKey(string cdKey)
	{
		UserPrefs.SetString("Serial", cdKey);
	}

    /// <summary>
    /// Returns the name of the first type in the checked order that matches. Any other Unit type,
    /// and null, gives "Unit".
    /// </summary>
    public static string GetUnitType(Unit unit)
    {
        string unitType = "Unit";
        if (unit is ArtilleryUnit)
        {
            unitType = "Artillery";
        }
        else if (unit is CavalryUnit)
        {
            unitType = "Cavalry";
        }
        else if (unit is CavalryArtilleryUnit)
        {
            unitType = "Cavalry Artillery";
        }
        else if (unit is InfantryUnit)
        {
            unitType = "Infantry";
        }
        return unitType;
    }

    /// <summary>
    /// Splits seconds into hours, minutes and seconds and pads each to two digits, so 3725 gives
    /// "01:02:05". Hours are not wrapped at 24, so 100000 gives "27:46:40".
    /// </summary>
    public static string ToShortTime(int time)
    {
        string shortTime = string.Empty;
        int hour = 0;
        int min = 0;
        int sec = 0;
        hour = time / 3600;
        time = time % 3600;
        min = time / 60;
        time = time % 60;
        sec = time;

        if (hour < 10) { shortTime += "0"; }
        shortTime += hour.ToString() + ":";
        if (min < 10) { shortTime += "0"; }
        shortTime += min.ToString() + ":";
        if (sec < 10) { shortTime += "0"; }
        shortTime += sec.ToString();
        return shortTime;
    }
    /// <summary>
    /// Uses Count when the sequence is a collection, so nothing is enumerated. Otherwise Any reads
    /// at most one element.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
    {
        if (enumerable == null)
        {
            return true;
        }
        var collection = enumerable as ICollection<T>;
        if (collection != null)
        {
            return collection.Count < 1;
        }
        return !enumerable.Any();
    }

    /// <summary>
    /// Writes each element as [item] followed by a space, so { 1, 2 } gives "[1] [2] ". Count()
    /// walks the sequence once before the loop walks it again.
    /// </summary>
    public static string Print<T>(this IEnumerable<T> enumerable ) {
        if (enumerable == null) {
            return "null";
        } else if (enumerable.Count() == 0) {
            return "empty";
        } else {
            string ret = string.Empty;
            foreach (T t in enumerable) {
                ret+= "[" + t + "] ";
            }
            return ret;
        }
    }

    /// <summary>
    /// Gives the same output as Print for a non-generic IList, using its Count property.
    /// </summary>
    public static string PrintL(this IList enumerable ) {
        if (enumerable == null) {
            return "null";
        } else if (enumerable.Count == 0) {
            return "empty";
        } else {
            string ret = string.Empty;
            foreach (var t in enumerable) {
                ret+= "[" + t + "] ";
            }
            return ret;
        }
    }
}
