/*
 * Plays combat feedback on the board from static queues and flags that other code fills. Start
 * creates the queues and loads the text, arrow and hex prefabs. Each Update takes at most one item
 * from each queue (floating texts, retreat paths, approach-fire thorns, fire arrows, and arrow and
 * thorn removals) and hands it to UnityMain.mapper or to coroutines here. It also turns each
 * raised phase flag into one phase-label change and then clears the flag. Floating texts fade out
 * in FadeAfterTime, and ShowRetreatPath draws a path step by step before fading it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using veltatia;

public class CombatView : MonoBehaviour {

    //General combat display classes and lists
    public class CombatText
    {
        /// <summary>
        /// Holds a queued floating text: where it appears, how long it stays opaque and how long it
        /// takes to fade.
        /// </summary>
        public CombatText(Vector3 myPosition, string myText, float myOpacityTime, float myFadeTime)
        {
            position = myPosition;
            text = myText;
            opacitytime = myOpacityTime;
            fadetime = myFadeTime;
        }

        public Vector3 position;
        public string text;
        public float opacitytime;
        public float fadetime;
    }

    public static List<CombatText> defenderCavalryRetreatTexts;

    public static List<CombatText> damageText;

    /// <summary>
    /// Queued approach-fire marker between an attacker hex and a defender hex, with the shot count
    /// that is passed on to the mapper.
    /// </summary>
    public class ApproachFireThorns{
        public ApproachFireThorns(Formation.FactionType myAttackerFaction, int myAttackerHex, int myDefenderHex, int myShots)
        {
            attackerFaction = myAttackerFaction;
            attackerHex = myAttackerHex;
            defenderHex = myDefenderHex;
            shots = myShots;
        }

        public Formation.FactionType attackerFaction;
        public int attackerHex;
        public int defenderHex;
        public int shots;

    }

    public static List<ApproachFireThorns> approachFireThorns;

    /// <summary>
    /// Queued combat arrow; shots is stored as a float but truncated to int when the arrow is
    /// drawn.
    /// </summary>
    public class CombatFireArrow{
        public CombatFireArrow(Formation.FactionType myAttackerFaction, int myAttackerHex, int myDefenderHex, float myShots, bool approach)
        {
            attackerFaction = myAttackerFaction;
            attackerHex = myAttackerHex;
            defenderHex = myDefenderHex;
            shots = myShots;
            isApproach = approach;

        }

        public Formation.FactionType attackerFaction;
        public int attackerHex;
        public int defenderHex;
        public float shots;
        public bool isApproach;
    }

    public static List<CombatFireArrow> combatFireArrow;
    
    public static List<int> removeArrowForHex;

    public static List<int> removeThornsForHex;
    public static List<Hexgrid.Hexside> removeThornsForHexside;

    /// <summary>
    /// dirtyDCR gates the cavalry screening texts: they play only while it is set, and Update
    /// clears it as soon as that queue is empty.
    /// </summary>
    public static bool dirtyDCR;
    public static bool dirtyUndoBombardment;
    public static bool dirtyApproachFire;
    public static bool dirtyCombatPhaseFirst;
    public static bool dirtyCombatPhaseSecond;
    /// <summary>
    /// Raised whenever a damage text is shown, and lowered one second later by SetDirtyDamageText.
    /// </summary>
    public static bool dirtyDamageText;
    public static bool dirtyAdvance;

    private Object arrowPrefab;
    private Object textMeshProPrefab;
    private Object hexHighlightPrefab;

    public static List<Hexgrid.Path> retreatPaths = null;
      
    static BoardSceneController controller;

    void Awake() {

    }

    // Use this for initialization
    void Start () {
        // The static queues exist only after Start runs, so nothing may enqueue before this
        // component has started.
        defenderCavalryRetreatTexts = new List<CombatText>();
        damageText = new List<CombatText>();
        approachFireThorns = new List<ApproachFireThorns>();
        combatFireArrow = new List<CombatFireArrow>();
        removeArrowForHex = new List<int>();

        retreatPaths = new List<Hexgrid.Path>();

        removeThornsForHex = new List<int>();
        removeThornsForHexside = new List<Hexgrid.Hexside>();

        textMeshProPrefab = Resources.Load("Prefabs/White Text");
        arrowPrefab = Resources.Load("Prefabs/White Arrow");
        hexHighlightPrefab = Resources.Load("Prefabs/White Hex");

		var objects = UIHook.UIHooks;
		// Requires a hook registered as Board Controller; that controller sets every phase label
		// shown here.
		controller = objects["Board Controller"].GetComponent<BoardSceneController>();
    }

    static bool resetCombatArrows;

    public static void ResetCombatArrows() {
        // Only sets a flag; the mapper's ResetCombatArrows runs on the next Update.
        resetCombatArrows = true;
    }

	// Update is called once per frame
	void Update () {
		// Draw stuff from the queue(s)

        if (defenderCavalryRetreatTexts.Count > 0 && dirtyDCR) {
			// Shows one screening text per frame and re-applies the phase label with each one.
			controller.SetPhaseTextLabel("Cavalry Screening");
            CombatText retreatText = defenderCavalryRetreatTexts[0];
            ShowText(retreatText.position, retreatText.text, retreatText.opacitytime, retreatText.fadetime, false);
            defenderCavalryRetreatTexts.RemoveAt(0);
        } else {
            dirtyDCR = false;
        }

        if (damageText.Count > 0) {
            CombatText myDamageText = damageText[0];
            ShowText(myDamageText.position, myDamageText.text, myDamageText.opacitytime, myDamageText.fadetime, true);
            damageText.RemoveAt(0);
            dirtyDamageText = true;
            // Invoke finds SetDirtyDamageText by name one second later, so renaming that method
            // means the flag is never lowered.
            Invoke("SetDirtyDamageText", 1);
        }

        if (retreatPaths.Count > 0){
            // Each path runs in its own coroutine, so several retreat paths can animate at once.
            StartCoroutine(ShowRetreatPath(retreatPaths[0]));
            retreatPaths.RemoveAt(0);
        }
     
        if (dirtyUndoBombardment){
		    dirtyUndoBombardment = false;
            UnityMain.mapper.RemoveLastWillBombardHighlight();
        }

        if (approachFireThorns.Count > 0){
            ApproachFireThorns thorn = approachFireThorns[0];
            UnityMain.mapper.ShowApproachFireAttack(thorn.attackerFaction, thorn.attackerHex, thorn.defenderHex, thorn.shots);
            approachFireThorns.RemoveAt(0);
        }

        if (combatFireArrow.Count > 0)
        {
            CombatFireArrow arrow = combatFireArrow[0];
            UnityMain.mapper.ShowCombatArrow(arrow.attackerFaction, arrow.attackerHex, arrow.defenderHex, (int)arrow.shots, arrow.isApproach);   
            combatFireArrow.RemoveAt(0);
        }

        if (removeArrowForHex.Count > 0)
        {
            UnityMain.mapper.RemoveArrowForHex(removeArrowForHex[0]);
            removeArrowForHex.RemoveAt(0);
        }

        if (dirtyApproachFire) {
            controller.SetPhaseTextLabel("Approach Fire");
            controller.SetReadout(string.Empty, string.Empty);
            dirtyApproachFire = false;
        }

        if (dirtyCombatPhaseFirst)
        {
            controller.SetPhaseTextLabel("Combat Phase");
            dirtyCombatPhaseFirst = false;
        }

        if (dirtyCombatPhaseSecond)
        {
            controller.SetPhaseTextLabel("Combat Phase - 2nd");
            dirtyCombatPhaseSecond = false;
        }

        if (dirtyAdvance)
        {
            controller.SetPhaseTextLabel("Advance your units");
            dirtyAdvance = false;
        }

        if (removeThornsForHex.Count > 0)
        {
            UnityMain.mapper.RemoveApproachFireThornsForHex(removeThornsForHex[0]);
            removeThornsForHex.RemoveAt(0);
        }

        if (removeThornsForHexside.Count > 0)
        {
            // Thorns are removed along one hexside, identified by its two hexes.
            UnityMain.mapper.RemoveApproachFireThornsForHexside(removeThornsForHexside[0].Hex1,removeThornsForHexside[0].Hex2);
            removeThornsForHexside.RemoveAt(0);
        }

        if (resetCombatArrows) {
            resetCombatArrows = false;
            UnityMain.mapper.ResetCombatArrows();
        }
	}

    public void SetDirtyDamageText() {
        dirtyDamageText = false;
    }

    public void ShowText(Vector2 position, string text, float opacityTime, float fadeTime, bool isDamage){
        // Places the text 60 units left of and 20 units above the given point.
        Vector3 textPosition = new Vector3(position.x - 60, position.y+20, 0);
        GameObject myText = Instantiate(textMeshProPrefab, textPosition, Quaternion.identity) as GameObject;
        myText.GetComponent<TMPro.TextMeshPro>().text = text;
        StartCoroutine(FadeAfterTime(myText, opacityTime, fadeTime, isDamage));    
    }

    /// <summary>
    /// Non-damage texts stay opaque for opacityTime and then fade; damage texts start fading at
    /// once while rising 20 units per second. Alpha drops by Time.deltaTime / fadeTime each frame,
    /// so the fade lasts about fadeTime seconds. With fadeTime 2 at 60 frames per second, t grows
    /// by about 0.0083 a frame and reaches 1 after 120 frames. The colour is set to white, which
    /// drops any tint.
    /// </summary>
    public IEnumerator FadeAfterTime(GameObject mytext, float opacityTime, float fadeTime, bool isDamage) {
        if (!isDamage) {
            yield return new WaitForSeconds(opacityTime);
        } else {
            Vector3 temp = mytext.transform.position;
            temp.y += Time.deltaTime*20;
            mytext.transform.position = temp;
        }
        TMPro.TextMeshPro text = mytext.GetComponent<TMPro.TextMeshPro>();
        float alpha = text.color.a;
        for (float t = 0f; t < 1f; t += Time.deltaTime / fadeTime)
        {
            Color newColor = new Color(1f, 1f, 1f, 1f - t);
            text.color = newColor;
            if (isDamage){
                Vector3 temp = text.transform.position;
                temp.y += Time.deltaTime*20;
                text.transform.position = temp;
            }
            yield return null;
        }
        Destroy(mytext);
    }

    /// <summary>
    /// Draws one arrow every 0.8 s between consecutive hexes and highlights the last hex. It then
    /// fades the arrows one by one, each after a 1.5 s wait, and finally fades the highlight. The
    /// path needs at least one hex, because the last entry is read at Count - 1; a one-hex path
    /// shows only the highlight.
    /// </summary>
    public IEnumerator ShowRetreatPath(Hexgrid.Path path){
        List<GameObject> arrows = new List<GameObject>();
        Hexgrid hexgrid = UnityMain.mapper.game.State.Map.Hexgrid;
        for (int i = 1; i < path.Count; i++){
            yield return new WaitForSeconds(.8f);
            Vector2 position1 = UnityMain.mapper.PixelForHex(path[i - 1], hexgrid);
            Vector2 position2 = UnityMain.mapper.PixelForHex(path[i], hexgrid);
            // Each arrow sits at the midpoint between the two hexes' pixel positions.
            Vector3 position3D = new Vector3((position1.x + position2.x)/2, (position1.y + position2.y)/2, 0);
            // 60*((index + 5)%6)
            float zRotation = 60 * ((hexgrid.HexNeighborIndex(path[i - 1], path[i]) + 5) % 6);
            Quaternion rotation = Quaternion.Euler(0, 0, zRotation);
            GameObject myArrow = Instantiate(arrowPrefab, position3D, rotation) as GameObject;
            arrows.Add(myArrow);
        }

        Vector2 position = UnityMain.mapper.PixelForHex(path[path.Count - 1], hexgrid);
        Vector3 position3d = new Vector3(position.x, position.y, 0);
        GameObject hexHighlight = Instantiate(hexHighlightPrefab, position3d, Quaternion.identity) as GameObject;
        float alpha = 0f;
        for (int i = 0; i < arrows.Count; i++){
            yield return new WaitForSeconds(1.5f);
            SpriteRenderer arrow = arrows[i].GetComponent<SpriteRenderer>();
            alpha = arrow.color.a; 
            // t grows by Time.deltaTime / 2 until it reaches the arrow's starting alpha, so a
            // fully opaque arrow takes 2 s to fade.
            for (float t = 0f; t < alpha; t += Time.deltaTime / 2) {
                Color newColor = new Color(1f, 1f, 1f, alpha - t);
                arrow.color = newColor;
                yield return null;
            }
            Destroy(arrows[i]);
        }
        alpha = hexHighlight.GetComponent<SpriteRenderer>().color.a; 
        // Same fade at a fifth of the rate, so a fully opaque highlight takes 5 s.
        for (float t = 0f; t < alpha; t += Time.deltaTime / 5) {
            Color newColor = new Color(1f, 1f, 1f, alpha - t);
            hexHighlight.GetComponent<SpriteRenderer>().color = newColor;
            yield return null;
        }
        Destroy(hexHighlight);
    }
}
