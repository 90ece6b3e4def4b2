using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Links a unit's board object to its model unit. Setting UnitID registers the object so
/// GetUnitWithID finds it; destroying the object removes it again.
/// </summary>
public class UnitInfo : MonoBehaviour
{
	private static Dictionary<int, UnitInfo> units = new Dictionary<int, UnitInfo>();

	private int unitID = -1;
	public veltatia.Unit data;

	public int UnitID
	{
		get { return unitID; }
		set
		{
			Unregister();
			unitID = value;
			units[unitID] = this;
		}
	}

	/// <summary>
	/// Null when no live object carries the id.
	/// </summary>
	public static UnitInfo GetUnitWithID(int id)
	{
		UnitInfo info;
		if (units.TryGetValue(id, out info) && info != null)
			return info;
		return null;
	}

	private void Unregister()
	{
		UnitInfo registered;
		if (units.TryGetValue(unitID, out registered) && registered == this)
			units.Remove(unitID);
	}

	void OnDestroy()
	{
		Unregister();
	}
}
