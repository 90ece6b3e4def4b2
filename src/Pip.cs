/*
 * Draws a unit marker from six child parts (body, head, badge, demoralized body and head, and a
 * preview overlay), each with a SpriteRenderer and a UISprite, and spawns fire effects from the
 * marker's position. Awake caches both components for every part. One of SetRendererType,
 * SetType(unit, Atlas) or SetType(unit) then picks sprites by unit type and tints them with the
 * formation's faction color; the SpriteRenderer paths switch the UISprites off, and the Atlas
 * SetType does the reverse. SetDemoralized swaps between the normal and demoralized parts on the
 * renderer side. The Instantiate methods read the demoralized flag and the shared ApproachFires
 * count when they launch shots.
 */
using System;
using System.Collections.Generic;
using veltatia;
using UnityEngine;

public class Pip : MonoBehaviour
{
    /// <summary>
    /// Renderers for the six child parts, filled in Awake; one stays null when its child has no
    /// SpriteRenderer, and SetDemoralized checks for that.
    /// </summary>
    SpriteRenderer bodyRenderer;
    SpriteRenderer demoralizedBodyRenderer;
    SpriteRenderer headboardRenderer;
    SpriteRenderer demoralizedHeadRenderer;
    SpriteRenderer badgeRenderer;
    SpriteRenderer CP_demoralizedRenderer;

    /// <summary>
    /// UISprite widgets on the same six children; each setup path switches off the set of
    /// components it does not use.
    /// </summary>
    UISprite body;
    UISprite demoralizedBody;
    UISprite headboard;
    UISprite demoralizedHead;
    UISprite badge;
    UISprite CP_demoralized;

    /// <summary>
    /// Committed demoralized state: temporary SetDemoralized calls leave it alone, and every
    /// spawned fire effect copies it.
    /// </summary>
    public bool demoralized;
    /// <summary>
    /// Number of upcoming shots still to be marked as approach fire; each spawned effect uses up
    /// one while the count is above zero.
    /// </summary>
    public int ApproachFires;
    // Use this for initialization
    void Awake()
    {
        // Each child must exist under these exact names, because FindChild returns null for a
        // missing child and the following .gameObject access would then throw; GetComponent
        // returns null for a missing component instead.
        bodyRenderer = transform.FindChild("body").gameObject.GetComponent<SpriteRenderer>();
        demoralizedBodyRenderer = transform.FindChild("demoralizedBody").gameObject.GetComponent<SpriteRenderer>();
        headboardRenderer = transform.FindChild("headboard").gameObject.GetComponent<SpriteRenderer>();
        demoralizedHeadRenderer = transform.FindChild("demoralizedHead").gameObject.GetComponent<SpriteRenderer>();
        badgeRenderer = transform.FindChild("badge").gameObject.GetComponent<SpriteRenderer>();
        CP_demoralizedRenderer = transform.FindChild("CP-demoralization").gameObject.GetComponent<SpriteRenderer>();

        body = transform.FindChild("body").gameObject.GetComponent<UISprite>();
        demoralizedBody = transform.FindChild("demoralizedBody").gameObject.GetComponent<UISprite>();
        headboard = transform.FindChild("headboard").gameObject.GetComponent<UISprite>();
        demoralizedHead = transform.FindChild("demoralizedHead").gameObject.GetComponent<UISprite>();
        badge = transform.FindChild("badge").gameObject.GetComponent<UISprite>();
        CP_demoralized = transform.FindChild("CP-demoralization").gameObject.GetComponent<UISprite>();

        ApproachFires = 0;
    }

    /// <summary>
    /// Changes only the alpha of all six renderers and keeps each one's RGB; Color is a struct, so
    /// each value is copied, edited and written back. SetDemoralized later assigns opaque black or
    /// white to the badge, and the type setters assign opaque tints to the body and head parts,
    /// which replaces any alpha set here.
    /// </summary>
    public void setAlpha(float a)
    {
        var color = bodyRenderer.color;
        color.a = a;
        bodyRenderer.color = color;
        color = demoralizedBodyRenderer.color;
        color.a = a;
        demoralizedBodyRenderer.color = color;
        color = headboardRenderer.color;
        color.a = a;
        headboardRenderer.color = color;
        color = demoralizedHeadRenderer.color;
        color.a = a;
        demoralizedHeadRenderer.color = color;
        color = badgeRenderer.color;
        color.a = a;
        badgeRenderer.color = color;
        color = CP_demoralizedRenderer.color;
        color.a = a;
        CP_demoralizedRenderer.color = color;
    }

    /// <summary>
    /// Shows either the normal body and head or the demoralized body and head by toggling renderer
    /// enabled flags, and recolors the badge. Example: with demoralized false, SetDemoralized(true,
    /// true) shows the demoralized look but keeps the flag false; a later SetDemoralized(false)
    /// still runs because the demoralized body renderer is enabled, and it restores the normal
    /// look.
    /// </summary>
    public void SetDemoralized(bool d, bool isTemporary = false)
    {
        // A call that matches the stored flag is a no-op unless a temporary change left the
        // other look showing.
        if (d == demoralized && (demoralizedBodyRenderer == null || demoralizedBodyRenderer.enabled == d)) return;

        // Each missing renderer is logged by name before the combined check, so the log shows
        // which child lacks one.
        if (demoralizedBodyRenderer == null)
            Debug.LogError("demoralizedBodyRenderer");
        if (demoralizedHeadRenderer == null)
            Debug.LogError("demoralizedHeadRenderer");
        if (bodyRenderer == null)
            Debug.LogError("bodyRenderer");
        if (headboardRenderer == null)
            Debug.LogError("headboradRenderer");
        if (badgeRenderer == null)
            Debug.LogError("badgeRenderer");

        // The preview overlay renderer is not part of this check and is not touched by this
        // method.
        if (demoralizedBodyRenderer != null && demoralizedHeadRenderer != null &&
            bodyRenderer != null && headboardRenderer != null && badgeRenderer != null)
        {
            if (d)
            {
                demoralizedBodyRenderer.enabled = true;
                demoralizedHeadRenderer.enabled = true;
                bodyRenderer.enabled = false;
                headboardRenderer.enabled = false;
                // The badge stays visible in both states; only its color switches between black
                // and white.
                badgeRenderer.color = Color.black;
            }
            else
            {
                demoralizedBodyRenderer.enabled = false;
                demoralizedHeadRenderer.enabled = false;
                bodyRenderer.enabled = true;
                headboardRenderer.enabled = true;
                badgeRenderer.color = Color.white;
            }
        }
        else
        {
            Debug.LogError("Check Pip Renderer... something is null");
        }

        // A temporary change alters only what is drawn, so a following call with the stored value
        // undoes it.
        if (!isTemporary)
            demoralized = d;
    }

    public void SetPreviewDemoralized(bool b)
    {

    }

    /// <summary>
    /// Sets up the SpriteRenderer side from a preloaded sprite dictionary. The UISprites are
    /// switched off, and the first matching unit-type test picks five sprite keys and a badge
    /// prefix. Every lookup except the badge uses the indexer, so a missing key throws
    /// KeyNotFoundException.
    /// </summary>
    public void SetRendererType(Unit unit, Dictionary<string, Sprite> Atlas)
    {
        body.enabled = false;
        demoralizedBody.enabled = false;
        headboard.enabled = false;
        demoralizedHead.enabled = false;
        badge.enabled = false;
        CP_demoralized.enabled = false;

        // Infantry and the fallback branch keep this plain prefix; the artillery, cavalry and
        // horse-artillery branches replace it.
        string badgeType = "Badge_";

        if (unit is ArtilleryUnit)
        {
            bodyRenderer.sprite = Atlas["Artillery-Body"];
            demoralizedBodyRenderer.sprite = Atlas["Artillery-Body-demoralized"];
            demoralizedHeadRenderer.sprite = Atlas["Artillery-Head-demoralized"];
            headboardRenderer.sprite = Atlas["Artillery-Head"];
            CP_demoralizedRenderer.sprite = Atlas["Artillery-Preview-Demoralized"];
            badgeType = "Badge_Ar_";
        }
        else if (unit is InfantryUnit)
        {
            bodyRenderer.sprite = Atlas["Infantry-Body-dark-grey-stroke"];
            demoralizedBodyRenderer.sprite = Atlas["Infantry-Body-demoralized"];
            demoralizedHeadRenderer.sprite = Atlas["Infantry-Body-demoralized"];
            headboardRenderer.sprite = Atlas["Infantry-Head-dark-grey-stroke"];
            CP_demoralizedRenderer.sprite = Atlas["Infantry-Preview-Demoralized"];
        }
        else if (unit is CavalryUnit)
        {
            bodyRenderer.sprite = Atlas["Cavalry-Body"];
            demoralizedBodyRenderer.sprite = Atlas["Cavalry-Body-demoralized"];
            demoralizedHeadRenderer.sprite = Atlas["Cavalry-Body-demoralized"];
            headboardRenderer.sprite = Atlas["Cavalry-Head"];
            CP_demoralizedRenderer.sprite = Atlas["Cavalry-Preview-Demoralized"];
            badgeType = "Badge_C_";
        }
        else if (unit is CavalryArtilleryUnit)
        {
            bodyRenderer.sprite = Atlas["Horse-Artillery-Body"];
            demoralizedBodyRenderer.sprite = Atlas["Horse-Artillery-Body-demoralized"];
            demoralizedHeadRenderer.sprite = Atlas["Horse-Artillery-Head-demoralized"];
            headboardRenderer.sprite = Atlas["Horse-Artillery-Head"];
            CP_demoralizedRenderer.sprite = Atlas["Horse-Artillery-Preview-Demoralized"];
            badgeType = "Badge_Ha_";
        }
        else
        {
            bodyRenderer.sprite = Atlas["Infantry-Body"];
            demoralizedBodyRenderer.sprite = Atlas["Infantry-Body-demoralized"];
            demoralizedHeadRenderer.sprite = Atlas["Infantry-Head-demoralized"];
            headboardRenderer.sprite = Atlas["Infantry-Head"];
            CP_demoralizedRenderer.sprite = Atlas["Infantry-Preview-Demoralized"];
        }

        // The demoralized parts and the preview overlay start hidden, while the normal body, head
        // and badge renderers keep their current enabled state. The demoralized flag is left as it
        // was, so if it is true, a later SetDemoralized(true) still reapplies the demoralized look
        // because this renderer is now disabled.
        demoralizedBodyRenderer.enabled = false;
        demoralizedHeadRenderer.enabled = false;
        CP_demoralizedRenderer.enabled = false;

        headboardRenderer.color = bodyRenderer.color;

        // Yellow is only a starting value: GetFactionColor fills r, g and b through out
        // parameters, which the callee must assign, so only the alpha of 1 carries through.
        Color color = Color.yellow;
        color.a = 1.0f;

        unit.Formation.GetFactionColor(
             out color.r, out color.g, out color.b);

        headboardRenderer.color = color;
        bodyRenderer.color = color;
        demoralizedBodyRenderer.color = color;
        demoralizedHeadRenderer.color = color;

        // Example: a cavalry unit whose Badge is 3 gives the key Badge_C_3. An unknown key only
        // logs a warning and leaves the previous badge sprite in place.
        string fullBadge = badgeType + unit.Badge;

        if (Atlas.ContainsKey(fullBadge))
            badgeRenderer.sprite = Atlas[fullBadge];
        else
            Debug.LogWarning("WARNING!!! Badge not found: " + fullBadge);

    }

    /// <summary>
    /// Does the same job as SetRendererType for the UISprite side. The SpriteRenderers are switched
    /// off, and each widget receives a sprite name rather than a Sprite; the dictionary is used
    /// only to check that the badge name exists.
    /// </summary>
    public void SetType(Unit unit, Dictionary<string, Sprite> Atlas)
    {
        bodyRenderer.enabled = false;
        demoralizedBodyRenderer.enabled = false;
        headboardRenderer.enabled = false;
        demoralizedHeadRenderer.enabled = false;
        badgeRenderer.enabled = false;
        CP_demoralizedRenderer.enabled = false;

        string badgeType = "Badge_";
        
        if (unit is ArtilleryUnit)
        {
            body.spriteName = "Artillery-Body";
            demoralizedBody.spriteName = "Artillery-Body-demoralized";
            demoralizedHead.spriteName = "Artillery-Head-demoralized";
            headboard.spriteName = "Artillery-Head";
            CP_demoralized.spriteName = "Artillery-Preview-Demoralized";
            badgeType = "Badge_Ar_";
        }
        else if (unit is InfantryUnit)
        {
            body.spriteName = "Infantry-Body-dark-grey-stroke";
            demoralizedBody.spriteName = "Infantry-Body-demoralized";
            demoralizedHead.spriteName = "Infantry-Body-demoralized";
            headboard.spriteName = "Infantry-Head-dark-grey-stroke";
            CP_demoralized.spriteName = "Infantry-Preview-Demoralized";
        }
        else if (unit is CavalryUnit)
        {
            body.spriteName = "Cavalry-Body";
            demoralizedBody.spriteName = "Cavalry-Body-demoralized";
            demoralizedHead.spriteName = "Cavalry-Body-demoralized";
            headboard.spriteName = "Cavalry-Head";
            CP_demoralized.spriteName = "Cavalry-Preview-Demoralized";
            badgeType = "Badge_C_";
        }
        else if (unit is CavalryArtilleryUnit)
        {
            body.spriteName = "Horse-Artillery-Body";
            demoralizedBody.spriteName = "Horse-Artillery-Body-demoralized";
            demoralizedHead.spriteName = "Horse-Artillery-Head-demoralized";
            headboard.spriteName = "Horse-Artillery-Head";
            CP_demoralized.spriteName = "Horse-Artillery-Preview-Demoralized";
            badgeType = "Badge_Ha_";
        }
        else
        {
            body.spriteName = "Infantry-Body";
            demoralizedBody.spriteName = "Infantry-Body-demoralized";
            demoralizedHead.spriteName = "Infantry-Head-demoralized";
            headboard.spriteName = "Infantry-Head";
            CP_demoralized.spriteName = "Infantry-Preview-Demoralized";
        }

        // MakePixelPerfect resizes each widget to the pixel size of its newly named sprite, so it
        // has to run after the names are assigned.
        body.MakePixelPerfect();
        demoralizedBody.MakePixelPerfect();
        demoralizedHead.MakePixelPerfect();
        headboard.MakePixelPerfect();
        CP_demoralized.MakePixelPerfect();

        demoralizedBody.enabled = false;
        demoralizedHead.enabled = false;
        CP_demoralized.enabled = false;

        headboard.color = body.color;

        // This is the same yellow-start faction tint as the renderer path, applied to the four
        // body and head widgets; the badge and preview widgets keep their colors.
        Color color = Color.yellow;
        color.a = 1.0f;

        unit.Formation.GetFactionColor(
             out color.r, out color.g, out color.b);

        headboard.color = color;
        body.color = color;
        demoralizedBody.color = color;
        demoralizedHead.color = color;
        
        string fullBadge = badgeType + unit.Badge;
        // A missing badge name logs an error and keeps the widget's previous sprite name and size.
        if (Atlas.ContainsKey(fullBadge))
        {
            badge.spriteName = fullBadge;
            badge.MakePixelPerfect();
        }
        else
        {
            Debug.LogError("WARNING!!! Badge not found: " + fullBadge);
        }
    }

    /// <summary>
    /// Does the same SpriteRenderer setup as SetRendererType, but loads each sprite by name from a
    /// Resources folder. Resources.Load returns null for an unknown path, so a missing asset leaves
    /// that renderer without a sprite instead of throwing.
    /// </summary>
    public void SetType(Unit unit)
    {
        body.enabled = false;
        demoralizedBody.enabled = false;
        headboard.enabled = false;
        demoralizedHead.enabled = false;
        badge.enabled = false;
        CP_demoralized.enabled = false;

        string badgeType = "Badge_";

        // A null unit fails every type test and falls through to the plain infantry sprites with
        // the plain badge prefix.
        if (unit is ArtilleryUnit)
        {
            bodyRenderer.sprite = Resources.Load<Sprite>("Artillery-Body");
            demoralizedBodyRenderer.sprite = Resources.Load<Sprite>("Artillery-Body-demoralized");
            demoralizedHeadRenderer.sprite = Resources.Load<Sprite>("Artillery-Head-demoralized");
            headboardRenderer.sprite = Resources.Load<Sprite>("Artillery-Head");
            CP_demoralizedRenderer.sprite = Resources.Load<Sprite>("Artillery-Preview-Demoralized");
            badgeType = "Badge_Ar_";
        }
        else if (unit is InfantryUnit)
        {
            bodyRenderer.sprite = Resources.Load<Sprite>("Infantry-Body-dark-grey-stroke");
            demoralizedBodyRenderer.sprite = Resources.Load<Sprite>("Infantry-Body-demoralized");
            demoralizedHeadRenderer.sprite = Resources.Load<Sprite>("Infantry-Head-demoralized");
            headboardRenderer.sprite = Resources.Load<Sprite>("Infantry-Head-dark-grey-stroke");
            CP_demoralizedRenderer.sprite = Resources.Load<Sprite>("Infantry-Preview-Demoralized");
        }
        else if (unit is CavalryUnit)
        {
            bodyRenderer.sprite = Resources.Load<Sprite>("Cavalry-Body");
            demoralizedBodyRenderer.sprite = Resources.Load<Sprite>("Cavalry-Body-demoralized");
            demoralizedHeadRenderer.sprite = Resources.Load<Sprite>("Cavalry-Head-demoralized");
            headboardRenderer.sprite = Resources.Load<Sprite>("Cavalry-Head");
            CP_demoralizedRenderer.sprite = Resources.Load<Sprite>("Cavalry-Preview-Demoralized");
            badgeType = "Badge_C_";
        }
        else if (unit is CavalryArtilleryUnit)
        {
            bodyRenderer.sprite = Resources.Load<Sprite>("Horse-Artillery-Body");
            demoralizedBodyRenderer.sprite = Resources.Load<Sprite>("Horse-Artillery-Body-demoralized");
            demoralizedHeadRenderer.sprite = Resources.Load<Sprite>("Horse-Artillery-Head-demoralized");
            headboardRenderer.sprite = Resources.Load<Sprite>("Horse-Artillery-Head");
            CP_demoralizedRenderer.sprite = Resources.Load<Sprite>("Horse-Artillery-Preview-Demoralized");
            badgeType = "Badge_Ha_";
        }
        else
        {
            bodyRenderer.sprite = Resources.Load<Sprite>("Infantry-Body");
            demoralizedBodyRenderer.sprite = Resources.Load<Sprite>("Infantry-Body-demoralized");
            demoralizedHeadRenderer.sprite = Resources.Load<Sprite>("Infantry-Head-demoralized");
            headboardRenderer.sprite = Resources.Load<Sprite>("Infantry-Head");
            CP_demoralizedRenderer.sprite = Resources.Load<Sprite>("Infantry-Preview-Demoralized");
        }

        demoralizedBodyRenderer.enabled = false;
        demoralizedHeadRenderer.enabled = false;
        CP_demoralizedRenderer.enabled = false;

        headboardRenderer.color = bodyRenderer.color;

        Color color = Color.yellow;
        color.a = 1.0f;

        // The tint has two fallbacks: a null unit keeps the opaque yellow start, and a unit
        // without a formation gets the fixed color from Utilities.GetColors; both cases log an
        // error.
        if (unit == null)
        {
            Debug.LogError("unit");
        }
        else if (unit.Formation == null)
        {
            Utilities.GetColors(0x8F3132, out color.r, out color.g, out color.b);
            Debug.LogError("formation");
        }
        else
        {
            unit.Formation.GetFactionColor(
             out color.r, out color.g, out color.b);
        }

        headboardRenderer.color = color;
        bodyRenderer.color = color;
        demoralizedBodyRenderer.color = color;
        demoralizedHeadRenderer.color = color;

        // The badge is loaded only when the unit and its Badge are both non-null; otherwise the
        // previous badge sprite stays.
        if (unit != null && unit.Badge != null)
        {
            string resName = badgeType + unit.Badge;
            badgeRenderer.sprite = Resources.Load<Sprite>(resName);
            Sprite badgeSprite = Resources.Load<Sprite>(resName);
        }
        else
        {
            Debug.Log("Error: " + (unit != null ? unit.Commander : null) + " doesn't have Formation");
        }
    }

    /// <summary>
    /// Hides the UISprites and tints the body renderer with a fixed opaque RGB for each faction,
    /// dividing each byte by 255 into Unity's 0 to 1 range; the demoralized body and head copy that
    /// tint. Any faction other than the two handled throws ArgumentException before any renderer
    /// color changes.
    /// </summary>
    public void SetFaction(Formation.FactionType faction)
    {
        body.enabled = false;
        demoralizedBody.enabled = false;
        headboard.enabled = false;
        demoralizedHead.enabled = false;
        badge.enabled = false;
        CP_demoralized.enabled = false;
        switch (faction)
        {
            case Formation.FactionType.USA:
                bodyRenderer.color = new Color(0x17 / 255.0f, 0x54 / 255.0f, 0x81 / 255.0f, 1);
                break;
            case Formation.FactionType.CSA:
                bodyRenderer.color = new Color(0x8F / 255.0f, 0x31 / 255.0f, 0x32 / 255.0f, 1); ;
                break;
            default:
                throw (new ArgumentException("Cannot set a pip to an invalid faction"));
        }
        demoralizedBodyRenderer.color = bodyRenderer.color;
        demoralizedHeadRenderer.color = bodyRenderer.color;
    }

    /// <summary>
    /// Spawns one cannon fire effect at the pip's position and rotation, parents it under
    /// container, and passes on the target and the demoralized flag. Target, flag and approach
    /// marking are all set before StartFire. Example: with ApproachFires at 2, the first two calls
    /// send approach fire and bring the count to 0, and later calls send ordinary fire.
    /// </summary>
    public void InstantiateBombards(GameObject container, Vector2 targetLocation)
    {
        GameObject bombardmentObject = (GameObject)Resources.Load("Prefabs/CannonFireObj");
        GameObject fire = (GameObject)Instantiate(bombardmentObject, transform.position, transform.rotation);

        fire.transform.parent = container.transform;

        // Set bombardment specifics
        CannonFire fireScript = fire.GetComponent<CannonFire>();
        fireScript.targetPosition = targetLocation;
        fireScript.demoralized = this.demoralized;
        if (ApproachFires > 0)
        {
            ApproachFires -= 1;
            fireScript.approachFire = true;
        }

        fireScript.StartFire();
    }

    /// <summary>
    /// Chooses the fire effect by unit type: artillery and horse artillery share the cannon prefab,
    /// while cavalry and infantry each have a musket prefab. The tests are separate ifs rather than
    /// else-ifs, so a call spawns one effect per matching test and none for a null unit or one that
    /// matches no test. Each spawned effect takes one ApproachFires count while the count is
    /// positive.
    /// </summary>
    public void InstantiateAttacks(GameObject container, Vector2 targetLocation, Unit unit)
    {
        if (unit is ArtilleryUnit || unit is CavalryArtilleryUnit)
        {
            GameObject musketFireObject = (GameObject)Resources.Load("Prefabs/CannonFireObj");
            GameObject fire = (GameObject)Instantiate(musketFireObject, transform.position, transform.rotation);

            fire.transform.parent = container.transform;

            // Set cannon attack specifics
            CannonFire fireScript = fire.GetComponent<CannonFire>();
            fireScript.targetPosition = targetLocation;
            fireScript.demoralized = this.demoralized;
            if (ApproachFires > 0)
            {
                ApproachFires -= 1;
                fireScript.approachFire = true;
            }

            fireScript.StartFire();
        }

        if (unit is CavalryUnit)
        {
            GameObject musketFireObject = (GameObject)Resources.Load("Prefabs/CavalryMusketFireObj");
            GameObject fire = (GameObject)Instantiate(musketFireObject, transform.position, transform.rotation);

            fire.transform.parent = container.transform;

            // Set musket attack specifics
            MusketFire fireScript = fire.GetComponent<MusketFire>();
            fireScript.targetPosition = targetLocation;
            fireScript.demoralized = this.demoralized;
            if (ApproachFires > 0)
            {
                ApproachFires -= 1;
                fireScript.approachFire = true;
            }

            fireScript.StartFire();
        }

        if (unit is InfantryUnit)
        {
            GameObject musketFireObject = (GameObject)Resources.Load("Prefabs/InfantryMusketFireObj");
            GameObject fire = (GameObject)Instantiate(musketFireObject, transform.position, transform.rotation);

            fire.transform.parent = container.transform;

            // Set musket attack specifics
            MusketFire fireScript = fire.GetComponent<MusketFire>();
            fireScript.targetPosition = targetLocation;
            fireScript.demoralized = this.demoralized;
            if (ApproachFires > 0)
            {
                ApproachFires -= 1;
                fireScript.approachFire = true;
            }

            fireScript.StartFire();
        }
    }
}
