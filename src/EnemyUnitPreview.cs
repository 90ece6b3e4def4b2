using UnityEngine;

/// <summary>
/// One enemy row of the combat preview panel, filled by CombatPredictions.
/// </summary>
public class EnemyUnitPreview : MonoBehaviour
{
	public new UILabel name;
	public UILabel SP;
	public UISprite badge;
	public UILabel rightLossEstimate;
	public UILabel rightChanceOfRetreat;
	public UILabel leftAttackingWith;
	public UILabel leftSuportedBy;
	public UILabel rightApproachFire;
	public UISprite leftTerrain;
	public UISprite rightTerrain;
}
