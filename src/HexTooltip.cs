using UnityEngine;
using veltatia;

/// <summary>
/// Hover text of a hex marker: its number, terrain and, for an objective, the side aiming at it.
/// </summary>
public class HexTooltip : MonoBehaviour
{
	public Tooltip tooltip;

	private string text;

	public void SetHex(int hexIndex, Hexgrid.HexType type, Formation.FactionType aspirant)
	{
		text = "Hex " + hexIndex + ": " + type;
		if (aspirant != Formation.FactionType.Neutral)
			text += "\n" + aspirant + " objective";
	}

	void OnMouseEnter()
	{
		if (tooltip != null)
			tooltip.Show(text, false);
	}

	void OnMouseExit()
	{
		if (tooltip != null)
			tooltip.Hide();
	}
}
