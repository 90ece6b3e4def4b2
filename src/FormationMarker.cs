/*
 * Fills a calendar marker's name label and badge sprite. Given a formation, it uses the commander
 * name and a faction-prefixed badge built from the formation's Badge. Given null, it shows a
 * generic combat label and badge for the passed faction.
 */
using UnityEngine;

using veltatia;

public class FormationMarker : MonoBehaviour
{

    public UILabel nameLabel;
    public UISprite unitSprite;

    private void Start()
    {

    }

    private void Update()
    {

    }


    public void InitWithFormation( Formation form, Formation.FactionType combatFact )
    {
        zaldatro.Utilities.DebugAssert(this.gameObject != null, "Null Marker game object!" );
        if (form != null)
        {
            nameLabel.text = form.Commander;
            string badge = form.Badge;

            // Appending "_" makes formation badge names end the same way as the combat badge names
            // below.
            badge += "_";
            // Every faction other than CSA, Neutral included, gets the usa prefix.
            if (form.Faction == Formation.FactionType.CSA)
            {
                unitSprite.spriteName = "calendar_badge_csa_" + badge;
            }
            else
            {
                unitSprite.spriteName = "calendar_badge_usa_" + badge;
            }
        }
        else
        {
            if (combatFact == Formation.FactionType.CSA)
            {
                nameLabel.text = "CSA Combat";
                unitSprite.spriteName = "calendar_badge_csa_Combat_";
            }
            else
            {
                nameLabel.text = "USA Combat";
                unitSprite.spriteName = "calendar_badge_usa_Combat_";
            }

        }

    }

}
