/*
 * Previews a bombardment from the phase's selected unit against the unit in this hex. On pointer
 * entry it looks up both units and draws a curved spline from the attacker's hex toward the
 * target. It then places a faction-tinted arrow that shows the expected demoralization. Leaving
 * the hex, or pressing the left mouse button anywhere, removes the line and arrow. A click that
 * hits this object adds the expected value to the defender's running total. The attacker and
 * defender fields link hover and click: they are filled by OnMouseEnter and read by Update, so a
 * click counts only after a hover has set them.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using veltatia;
using Vectrosity;

public class BombardmentHighlight : MonoBehaviour {

    public GameObject bombardmentPreviewPrefab;
    /// <summary>
    /// The NGUI preview instance, created in OnMouseEnter1 and destroyed in OnMouseExit1 and
    /// OnDestroy.
    /// </summary>
    GameObject bombardmentPreview;
    public GameObject highlight;
    /// <summary>
    /// Set on hover and not cleared on exit, so a later click on this object uses the last pair
    /// seen.
    /// </summary>
    public Unit attacker;
    public Unit defender;

    [SerializeField]
    AttackArrow attackArrowPrefab;

    [SerializeField]
    Material movementMat;
    [SerializeField]
    Texture2D[] endCapText;
    /// <summary>
    /// The spline and arrow currently on screen; both are torn down before each click is handled
    /// and on exit.
    /// </summary>
    VectorLine vl;
    AttackArrow arrow;

    public float offsetX = 350;
    public float offsetY = 400;

    void Update() {
        if (Input.GetMouseButtonDown(0)) {
            Ray r = Camera.main.ScreenPointToRay(Input.mousePosition);
            // 2D raycast from the camera ray's origin along its direction, reaching 1000 units.
            RaycastHit2D hit = Physics2D.Raycast(r.origin, r.direction, 1000);

            // Clearing happens on every left click, before the hit test, so clicking empty map
            // also removes the preview.
            VectorLine.Destroy(ref vl);
            if (arrow != null) {
                Destroy(arrow.gameObject);
            }

            if (hit.collider == null) {
                return;
            }

            // Each qualifying click adds the value again, so clicking the same hex twice counts it
            // twice.
            if (hit.collider.gameObject == gameObject && attacker != null && defender != null) {
                int expected = ExpectedDemoralization(attacker, defender);
                defender.ExpectedDemoralizationsFromBombardment += expected;
            }
        }
    }

    void OnMouseEnter() {
        // The hex is found from this object's own world position, not from the mouse.
        int hex = UnityMain.mapper.HexIndexFromPoint(new Vector2(transform.position.x, transform.position.y));
        if (!UnityMain.mapper.game.State.Map.hexToUnit.ContainsKey(hex)) {
            return; // no one there
        }

        Unit target = UnityMain.mapper.game.State.Map.hexToUnit[hex];
        Unit sel = UnityMain.mapper.game.State.PhaseSelectedUnit();

        // The selected unit must have a hex on the map, because its hex is the start of the line.
        if (sel == null || !UnityMain.mapper.game.State.Map.unitToHex.ContainsKey(sel)) {
            return;
        }

        int h0 = UnityMain.mapper.game.State.Map.unitToHex[sel];

        attacker = sel;
        defender = target;

        List<int> unitSelected = (List<int>)UnityMain.mapper.game.State.Phase["unitsSelected"];
        // The line is drawn only when the list is empty or the selected unit differs from
        // unitSelected.LastOne().
        if (unitSelected.Count == 0 || sel.ID != unitSelected.LastOne()) {

            // draw directional line, adapted from MovementHighlight
            int numControlPoints = 4;
            int numPartsPerWhole = 5;
            Vector3[] points = new Vector3[numControlPoints];
            points[0] = UnityMain.mapper.PixelForHex(h0, UnityMain.mapper.game.State.Map.Hexgrid);
            points[3] = UnityMain.mapper.PixelForHex(hex, UnityMain.mapper.game.State.Map.Hexgrid);

            // Shortens the line at both ends: with the attacker hex at (0,0) and the target at
            // (100,0), p0 becomes (15,0) and p3 becomes (70,0).
            Vector3 p0 = (points[3] * 0.15f) + (points[0] * 0.85f);
            Vector3 p3 = (points[3] * 0.7f) + (points[0] * 0.3f); // These are X % of the distance from the center of p0 to the center of p3

            points[0] = p0;
            points[3] = p3;

            // The unit perpendicular to the line; for p0-p3 = (-55,0,0), crossing with forward
            // gives (0,55,0), normalized to (0,1,0).
            Vector3 offset = Vector3.Cross((points[0] - points[3]), Vector3.forward).normalized;
            // Flips the perpendicular so the curve bows toward +y; for a vertical line y is 0 and
            // the cross product's sign stands.
            if (offset.y < 0) {
                offset = offset * -1;
            }

            // Inner control points sit at the thirds and are pushed 35 units sideways; in the
            // example points[1] is (33,35).
            points[1] = points[0] * 0.66f + points[3] * 0.33f + offset * 35f; // a bit to the right of the end point
            points[2] = points[0] * 0.33f + points[3] * 0.66f + offset * 35f;
            points[3] = points[3] + offset * 5;

            // 4 control points times 5 parts gives 20 spline segments, held in 21 vertices.
            vl = new VectorLine("moveLine", new Vector3[numControlPoints * numPartsPerWhole + 1], movementMat, 13f, LineType.Continuous);
            vl.MakeSpline(points, numControlPoints * numPartsPerWhole);
            vl.continuousTexture = true;
            vl.joins = Joins.Weld;
            vl.Draw3D();
            if (vl.vectorObject != null) {
                vl.vectorObject.layer = LayerMask.NameToLayer("Map");
            }

            // The arrow's heading comes from the last spline segment; the arrow sits 30 units
            // beyond the end point.
            Vector3 diff = (points[3] - points[2]).normalized;

            float faceit = Utils.AngleSigned(diff, Vector3.up, -Vector3.forward);
            Quaternion toFlip = Quaternion.Euler(0, 0, faceit);

            // Without a prefab the line stays drawn but no arrow is made.
            if (attackArrowPrefab == null) {
                return;
            }

            arrow = Instantiate(attackArrowPrefab, points[3] + diff * 30, toFlip) as AttackArrow;

            arrow.gameObject.layer = LayerMask.NameToLayer("Map");

            // USA attackers get a blue tint and all others a red one, both at alpha 180/255.
            if (sel.Formation.Faction == Formation.FactionType.USA) {
                arrow.SetColor(new Color(23f / 255f, 84f / 255f, 129f / 255f, 180f / 255f));
            } else {
                arrow.SetColor(new Color(143f / 255f, 49f / 255f, 50f / 255f, 180f / 255f));
            }

            arrow.SetAttack(ExpectedDemoralization(attacker, defender));
        }
    }

    void OnMouseExit() {
        highlight.SetActive(false);

        VectorLine.Destroy(ref vl);
        if (arrow != null) {
            Destroy(arrow.gameObject);
        }
    }


    /// <summary>
    /// Opens the NGUI preview panel for the hovered hex, filling it from the selected unit and the
    /// target.
    /// </summary>
    void OnMouseEnter1() {
        Unit sel = UnityMain.mapper.game.State.PhaseSelectedUnit();
        List<int> unitSelected = (List<int>)UnityMain.mapper.game.State.Phase["unitsSelected"];
        if (sel != null) {
            if (unitSelected.Count == 0 || sel.ID != unitSelected.LastOne()) {
                highlight.SetActive(true);
                bombardmentPreview = Instantiate(bombardmentPreviewPrefab, Vector3.zero, Quaternion.identity) as GameObject;
                bombardmentPreview.transform.parent = GameObject.Find("Board Scene Controller/Main NGUI UI").transform;
                // The panel goes to the side away from the pointer: x is 230 when the mouse is in
                // the left half of the screen, -230 otherwise.
                Vector3 newPoint = new Vector3(Input.mousePosition.x < 0.5 * Screen.width ? 230 : -230, -250f, 0f);
                bombardmentPreview.transform.localPosition = newPoint;
                bombardmentPreview.transform.localScale = Vector3.one;
                int hex = UnityMain.mapper.HexIndexFromPoint(new Vector2(transform.position.x, transform.position.y));

                Unit target = UnityMain.mapper.game.State.Map.hexToUnit[hex];

                attacker = sel;
                defender = target;

                UpdateBombardmentPreview(sel, target);
            }
        }
    }

    /// <summary>
    /// Strength loss is Round(attacker.Strength × (chance + 1) / 10), capped at the defender's
    /// strength. Chance is the base hit chance plus the distance modifier. For strength 7 and
    /// chance 2: 7 × 3 / 10 = 2.1, which rounds to 2. A null starting-hex list returns 0.
    /// </summary>
    int ExpectedDemoralization(Unit attacker, Unit defender) {
        int attackerHex = attacker.CurrentHex;
        int dist = 0;
        List<int> startingHexList = UnityMain.mapper.game.State.Map.GetStartingHexList(attacker);
        if (startingHexList == null) {
            return 0;
        }

        // An attacker with CurrentHex -1 is measured from its first starting hex.
        if (attackerHex == -1 && startingHexList.Count > 0) {
            attackerHex = UnityMain.mapper.game.State.Map.GetStartingHexList(attacker)[0];
        }
        if (startingHexList.Count > 0) {
            dist = UnityMain.mapper.game.State.Map.Hexgrid.DistanceBetweenHexes(attackerHex, defender.CurrentHex);
        } else {
            // An empty starting-hex list fixes the distance at 1 instead of measuring it.
            dist = 1; // cut off attack
        }

        int factionInitiativeBonusMod = 0;
        int attackerBaseChance = UnityMain.mapper.game.State.Map.DetermineChanceToHit(attacker, defender, AttackType.Bombardment);

        int distBonusMod = Rules.Instance.GetBombardmentModifier(dist, attackerBaseChance);
        int finalAttackerChance = attackerBaseChance + distBonusMod + factionInitiativeBonusMod;
        int strReductionOnAttacker = Mathf.RoundToInt((float)attacker.Strength * (finalAttackerChance + 1) / 10); //0-10 % of starting SP reduced in bombardment 

        if (strReductionOnAttacker > defender.Strength) {
            strReductionOnAttacker = defender.Strength; // temp due to system not taking into account that strReduction can equal total SP
        }

        return strReductionOnAttacker;
    }

    /// <summary>
    /// Requires bombardmentPreview to exist, so it is only called after OnMouseEnter1 has
    /// instantiated it. Hides the background of the side that is not attacking.
    /// </summary>
    void UpdateBombardmentPreview(Unit attacker, Unit defender) {
        string attackerFlagName;
        string defenderFlagName;

        if (attacker.Formation.Faction == Formation.FactionType.CSA) {
            bombardmentPreview.transform.FindChild("Background/BackgroundUSA").gameObject.SetActive(false);
            attackerFlagName = "csa";
            defenderFlagName = "usa";
        } else {
            bombardmentPreview.transform.FindChild("Background/BackgroundCSA").gameObject.SetActive(false);
            attackerFlagName = "usa";
            defenderFlagName = "csa";
        }

        // calculate expected results:
        int distance = UnityMain.mapper.game.State.Map.Hexgrid.DistanceBetweenHexes(attacker.CurrentHex, defender.CurrentHex);
        int effect = ExpectedDemoralization(attacker, defender);

        // apply values:
        TextMeshPro attackerLabel = bombardmentPreview.transform.FindChild("Background/Attacker").GetComponent<TextMeshPro>();
        TextMeshPro defenderLabel = bombardmentPreview.transform.FindChild("Background/Defender").GetComponent<TextMeshPro>();
        TextMeshPro rangeLabel = bombardmentPreview.transform.FindChild("Background/Range").GetComponent<TextMeshPro>();
        TextMeshPro effectLabel = bombardmentPreview.transform.FindChild("Background/Estimated Loss").GetComponent<TextMeshPro>();
        TextMeshPro totalEffectLabel = bombardmentPreview.transform.FindChild("Background/Estimated Total Loss").GetComponent<TextMeshPro>();


        attackerLabel.text = attacker.Commander + "  " + attacker.Strength.ToString() + "SP";
        defenderLabel.text = defender.Commander + "  " + defender.Strength.ToString() + "SP";
        rangeLabel.text = "Range = " + distance;
        effectLabel.text = "Estimated Total Loss to Morale: " + effect.ToString();
        // Shows the total built up by earlier clicks in Update.
        totalEffectLabel.text = "In addition to " + defender.ExpectedDemoralizationsFromBombardment.ToString() + "SP from other units";


        UISprite attackerBadge = bombardmentPreview.transform.FindChild("Background/Attacker Badge").GetComponent<UISprite>();
        UISprite defenderBadge = bombardmentPreview.transform.FindChild("Background/Defender Badge").GetComponent<UISprite>();
    
        // Sprite names combine the side's flag name with the unit's Badge.
        attackerBadge.spriteName = "calendar_badge_" + attackerFlagName + "_" + attacker.Badge + "_";
        defenderBadge.spriteName = "calendar_badge_" + defenderFlagName + "_" + defender.Badge + "_";
    }

    void OnMouseExit1() {
        highlight.SetActive(false);
        Destroy(bombardmentPreview);
    }

    public void BombardedHexSelected() {
        Debug.LogError("sdfsdf");
    }

    /// <summary>
    /// The preview is parented under the NGUI root, not under this object, so it must be destroyed
    /// here explicitly.
    /// </summary>
    void OnDestroy() {
        Destroy(bombardmentPreview);
    }
}
