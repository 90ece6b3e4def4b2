/*
 * Makes one friend row selectable. Start hooks the child "SelectButton" click and hides the child
 * "Outline". On click, the outline shows only on this row among the FriendChoice rows under the
 * same parent, and a label's text is stored in GameSetup as the opponent ID.
 */
using UnityEngine;
using veltatia;

public class FriendChoice : MonoBehaviour
{
    public string FriendName = "FriendName";
    public string FriendID = "FriendID123";
    GameObject outlineObj;
    

    // Use this for initialization
    void Start()
    {
        foreach (UIButton button in this.GetComponentsInChildren<UIButton>())
        {
            if (button.gameObject.name == "SelectButton") {
                UIEventListener.Get(button.gameObject).onClick += SelectButtonPressed;
            }
        }
        foreach (UISprite spr in this.GetComponentsInChildren<UISprite>())
        {
            if (spr.gameObject.name == "Outline") 
            {
                this.outlineObj = spr.gameObject;
                this.outlineObj.SetActive(false);
            }
        }

    }

    // Update is called once per frame
    void Update()
    {

    }

    void SelectButtonPressed(GameObject sender)
    {
        
        // Each sibling's outlineObj must have been set by its own Start; a row without an
        // "Outline" child leaves it null.
        foreach (FriendChoice choice in this.transform.parent.GetComponentsInChildren<FriendChoice>())
        {
            if (choice == this)
            {
                choice.outlineObj.SetActive(true);
            }
            else
            {
                choice.outlineObj.SetActive(false);
            }
        }

        GameSetup setup = GameSetup.Instance();
        // Every label overwrites OpponentID in turn, so the last label in GetComponentsInChildren
        // order is the one kept.
        foreach (UILabel label in this.GetComponentsInChildren<UILabel>())
        {
            setup.OpponentID = label.text;
        }
    }
}
