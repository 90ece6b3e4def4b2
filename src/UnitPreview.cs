using UnityEngine;

/// <summary>
/// Labels of the combat preview panel, filled by CombatPredictions.ShowUnitPreview.
/// </summary>
public class UnitPreview : MonoBehaviour
{
	public new UILabel name;
	public UILabel SP;
	public UILabel lossSp;
	public UILabel lossDemoralizations;
	public UILabel retreatChance;
	public UISprite isShattered;
	public UISprite badge;
}
