/*
 * Adds a TryParse extension that converts a string to the enum type T only when the string exactly
 * names a defined member.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UI = UnityEngine.UI;

using Awesomium.Core;
using Awesomium.Unity;
using TMPro;
using veltatia;

public static class EnumExtensions
{
    public static bool TryParse<T>(this Enum theEnum, string valueToParse, out T returnValue)
    {
        returnValue = default(T);
        // T must be an enum type, or Enum.IsDefined throws ArgumentException.
        if (Enum.IsDefined(typeof(T), valueToParse))
        {
            System.ComponentModel.TypeConverter converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
            returnValue = (T)converter.ConvertFromString(valueToParse);
            return true;
        }
        return false;
    }
}
