using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hover button over a combat target made by CombatPredictions (its parent). Pressing it shows the
/// combat preview of its first unit; cancelling parks the preview offscreen.
/// </summary>
public class PredictionButton : MonoBehaviour
{
	public List<veltatia.Unit> units;

	public void Press()
	{
		if (units == null || units.Count == 0)
			return;
		CombatPredictions.previewUnit = units[0];
		GetComponentInParent<CombatPredictions>().ShowUnitPreview(units);
	}

	public void CancelButtonPressed()
	{
		GetComponentInParent<CombatPredictions>().unitPreview.localPosition = new Vector3(1000, 1000, 0);
		CombatPredictions.previewUnitIsActive = false;
	}
}
