/*
 * Gives lists a LastOne extension that returns the last element, or the type's default when the
 * list is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class ExtensionMethods {

	public static T LastOne<T> (this List<T> list)
	{
		if (list == null) {
			return default(T);
		}
		if (list.Count () == 0) {
			return default(T);
		}
		return (list [list.Count () - 1]);
	}

}
