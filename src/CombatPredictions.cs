/*
 * Drives the pre-combat forecast UI: clickable prediction buttons over the board, and a preview
 * panel describing the static previewUnit and its neighbours. ShowPredictionButton spawns buttons
 * that carry a unit list. Update ray-casts from the mouse to press the button under the cursor and
 * cancels it once the cursor leaves. ShowUnitPreview fills and positions the shared unitPreview
 * panel, and AddEnemyUnitPreview adds one row per opposing unit to the panel's grid. The panel is
 * parked at (1000,1000) whenever Mapper.isInitiatingCombat is false.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

using veltatia;
public class CombatPredictions: MonoBehaviour {
	public Transform PredictionButtonPrefab;
	public Transform UnitPreviewPrefab;
	public Transform EnemyUnitPreviewPrefab;

	public Transform unitPreview;
	PredictionButton savedButton;

	/// <summary>
	/// Must be set before ShowUnitPreview or AddEnemyUnitPreview runs, since both read it without a
	/// null check.
	/// </summary>
	public static Unit previewUnit;
	private static bool dirtyPreviewUnit;
	public static bool previewUnitIsActive;
	public static bool DirtyPreviewUnit {
		get {
			return dirtyPreviewUnit;
		} set{
			dirtyPreviewUnit = value;
		}
	}

	public void ShowPredictionButton(Vector3 buttonPosition, List<Unit> units) {
		Transform predictionButton = Instantiate(PredictionButtonPrefab, buttonPosition, Quaternion.identity) as Transform;
		predictionButton.GetComponent<PredictionButton>().units = units;
		// Parenting the button under this object lets DeletePredictionButtons find it and remove
		// it later.
		predictionButton.transform.parent = this.transform;

	}

	public void ShowUnitPreview(List<Unit> units){
		dirtyPreviewUnit = false;
		previewUnitIsActive = true;

		// Converts the unit's hex to pixel coordinates and overlays the panel there, then forces z
		// to 0 and scale to 1.
		Vector2 currentHex = UnityMain.mapper.PixelForHex(previewUnit.CurrentHex, UnityMain.mapper.game.State.Map.Hexgrid);
		Vector3 screenVector = new Vector3(currentHex.x, currentHex.y, 0);
		NGUIMath.OverlayPosition(unitPreview, screenVector, Camera.main);
		unitPreview.localPosition = new Vector3(unitPreview.localPosition.x, unitPreview.localPosition.y, 0.0f);
		unitPreview.localScale = Vector3.one;
		UnitPreview unitPreviewScript = unitPreview.GetComponent<UnitPreview>();
		unitPreviewScript.name.text = previewUnit.Commander;
		unitPreviewScript.SP.text = previewUnit.Strength.ToString();
		unitPreviewScript.lossSp.text = previewUnit.predictedLossesCSA.Sum().ToString();
		unitPreviewScript.lossDemoralizations.text = previewUnit.predictedLossesUSA.Sum().ToString();
		int retreatChance = 0;
		// Only cavalry and cavalry artillery get a non-zero retreat chance. It is 0 if any
		// adjacent enemy is also cavalry or cavalry artillery, and otherwise 25 + 5 × Morale, so
		// Morale 3 gives 40 %. The -1 marks that no such enemy was found.
		if(previewUnit is CavalryUnit || previewUnit is CavalryArtilleryUnit) {
			retreatChance = -1;
			foreach (Unit adjacentUnit in UnityMain.mapper.game.State.Map.UnitsAdjacent(previewUnit.CurrentHex)) {
				if(adjacentUnit.Formation.Faction != previewUnit.Formation.Faction) {
					if(adjacentUnit is CavalryUnit || adjacentUnit is CavalryArtilleryUnit) {
						retreatChance = 0;
						break;
					}
				}
			}
			if(retreatChance == -1) {
				retreatChance = 25 + 5*previewUnit.Morale;
			}
		}
		unitPreviewScript.retreatChance.text = retreatChance.ToString() + " %";
		// The shattered icon shows if either side's prediction marks the unit as shattered.
		if(!previewUnit.predictedShatteredCSA && !previewUnit.predictedShatteredUSA) {
			unitPreviewScript.isShattered.enabled = false;
		} else {
			unitPreviewScript.isShattered.enabled = true;
		}
		string factionString = "usa_";
		if(previewUnit.Formation.Faction == Formation.FactionType.CSA) {
			factionString = "csa_";
		}
		// The sprite name is a faction prefix plus the unit's Badge, so a CSA unit with Badge 2
		// gives calendar_badge_csa_2_.
		unitPreviewScript.badge.spriteName = "calendar_badge_" + factionString + previewUnit.Badge + "_";
		int allyCount = 0;
		int enemyCount = 0;
		foreach (Unit enemyUnit in UnityMain.mapper.game.State.Map.UnitsAdjacent(previewUnit.CurrentHex)) {
			if(enemyUnit.Formation.Faction != previewUnit.Formation.Faction) {
				enemyCount++;
			} else {
				allyCount++;
			}
		}
		int enemyNumber = 0;
	}

	/// <summary>
	/// Adds one opposing unit's row to the grid inside unitPreview and compares that unit with
	/// previewUnit. nrEnemies must be non-zero, because the attacking strength is divided by it.
	/// </summary>
	void AddEnemyUnitPreview(Unit enemyUnit, int enemyNumber, int nrEnemies, int nrAllies) {
		UIGrid grid = unitPreview.GetComponentInChildren<UIGrid>();
		Transform unitPreviewScript = Instantiate(EnemyUnitPreviewPrefab, Vector3.zero, Quaternion.identity) as Transform;
		grid.AddChild(unitPreviewScript);
		unitPreviewScript.localScale = Vector3.one;
		EnemyUnitPreview enemyUnitPreview = unitPreviewScript.GetComponent<EnemyUnitPreview>();
		enemyUnitPreview.name.text = enemyUnit.Commander;
		enemyUnitPreview.SP.text = enemyUnit.Strength.ToString() + " SP";
		string factionString = "usa_";
		if(enemyUnit.Formation.Faction == Formation.FactionType.CSA) {
			factionString = "csa_";
		}
		enemyUnitPreview.badge.spriteName = "calendar_badge_" + factionString + enemyUnit.Badge + "_";
		// The loss estimate is the mean of the two sides' predicted loss sums.
		enemyUnitPreview.rightLossEstimate.text = (((enemyUnit.predictedLossesCSA.Sum() + enemyUnit.predictedLossesUSA.Sum())/2)).ToString() + " SP";
		int retreatChance = 0;
		if(enemyUnit is CavalryUnit || enemyUnit is CavalryArtilleryUnit) {
			retreatChance = -1;
			foreach (Unit adjacentUnit in UnityMain.mapper.game.State.Map.UnitsAdjacent(enemyUnit.CurrentHex)) {
				if(adjacentUnit.Formation.Faction != enemyUnit.Formation.Faction) {
					if(adjacentUnit is CavalryUnit || adjacentUnit is CavalryArtilleryUnit) {
						retreatChance = 0;
						break;
					}
				}
			}
			if(retreatChance == -1) {
				retreatChance = 25 + 5*enemyUnit.Morale;
			}
		}
		enemyUnitPreview.rightChanceOfRetreat.text = retreatChance.ToString() + " %";
		int unitAttackingRemainder = 0;
		// Spreads previewUnit.AttackingStrength across the enemies: each row gets the quotient,
		// plus one when enemyNumber is at most the remainder. With strength 7 and 3 enemies, the
		// quotient is 2 and the remainder 1, so rows with enemyNumber up to 1 show 3 and the rest
		// show 2.
		if(enemyNumber <= previewUnit.AttackingStrength%nrEnemies) {
			unitAttackingRemainder = 1;
		}
		enemyUnitPreview.leftAttackingWith.text = ((previewUnit.AttackingStrength/nrEnemies)+unitAttackingRemainder).ToString();
		if(UnityMain.mapper.game.State.Map.Hexgrid.GetHexElevation(previewUnit.CurrentHex) == 0) {
			enemyUnitPreview.leftTerrain.enabled = false;
		}
		if(UnityMain.mapper.game.State.Map.Hexgrid.GetHexElevation(enemyUnit.CurrentHex) == 0) {
			enemyUnitPreview.rightTerrain.enabled = false;
		}
		// Support shown is two per adjacent allied unit.
		enemyUnitPreview.leftSuportedBy.text = (2*nrAllies).ToString();
		// About half the time the approach-fire label is set to 0; otherwise it keeps what the
		// prefab shows.
		if(UnityEngine.Random.value > 0.5f) {
			enemyUnitPreview.rightApproachFire.text = "0";
		}	
	}

	public void DeletePredictionButtons() {
		// Removes every child except the preview panel. Destroy is deferred to the end of the
		// frame, so the loop still visits all children.
		foreach(Transform child in this.transform) {
			if(child.GetComponent<UnitPreview>() == null) {
				UnityEngine.GameObject.Destroy(child.gameObject);
			}
		}
	}

	// Use this for initialization
	void Start(){
		unitPreview.parent = GameObject.Find("Main NGUI UI").transform;
	}
	// Update is called once per frame
	void Update () {
		if(!Mapper.isInitiatingCombat) {
			// The x < 1000 test makes the park-and-deactivate step run once rather than every
			// frame.
			if(unitPreview.localPosition.x < 1000) {
				unitPreview.localPosition = new Vector3(1000,1000,0);
				previewUnitIsActive = false;
			}
		}
		// With no button held, presses whichever PredictionButton the mouse ray hits on that
		// layer, up to 1000 units along +z.
		if(savedButton == null && Camera.main != null) {
			RaycastHit hit = new RaycastHit();
			Physics.Raycast(Camera.main.ScreenToWorldPoint(Input.mousePosition), Vector3.forward, out hit, 1000, 1 << LayerMask.NameToLayer("PredictionButton"));
			if(hit.collider != null) {
				PredictionButton b = hit.collider.GetComponent<PredictionButton>();
				if(b != null) {
					b.Press();
					savedButton = b;
				}
			}
		}
		if(savedButton != null) {
			RaycastHit hit = new RaycastHit();
			Physics.Raycast(Camera.main.ScreenToWorldPoint(Input.mousePosition), Vector3.forward, out hit, 1000, 1 << LayerMask.NameToLayer("PredictionButton"));
			// A held button is cancelled when the ray hits nothing or hits a collider without a
			// PredictionButton. Moving onto another button keeps the original one held.
			if(hit.collider != null) {
				PredictionButton b = hit.collider.GetComponent<PredictionButton>();
				if(b == null) {
					savedButton.CancelButtonPressed();
					savedButton = null;
				}
			} else {
				savedButton.CancelButtonPressed();
				savedButton = null;
			}
		}
	}
}
