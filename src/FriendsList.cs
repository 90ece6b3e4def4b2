/*
 * Shows the user's friends in an NGUI grid using the SSFriend service. The dirty flag makes the
 * first Start or Update run InitList, which clears the rows, shows a loading message and requests
 * all friends. FriendsCallback then starts LoadFriends, which builds one row per friend with its
 * name and a close button wired to DeleteFriend. AddFriend and DeleteFriend each clear the rows
 * and request the list again after a successful call.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

using FullSerializer.Internal.DirectConverters;
using veltatia;

public class FriendsList : MonoBehaviour
{

    public UIInput friend;  //Add Friend Field on Friend Tab
    public UILabel friendCheck;     //Did Add Friend Work?
    public UIButton addFriend;      //Button to add the Friend
    public GameObject FriendPrefab;
    private UIGrid grid;
    private UIScrollView scrollView;
    private bool isLoading;
    public UILabel Loading;

    /// <summary>
    /// Starts true so that the first Start or Update builds the list. InitList clears it, and
    /// nothing in this class sets it again.
    /// </summary>
    private bool dirty = true;

    // Use this for initialization
    void Start()
    {
        if (dirty)
        {
            InitList();
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (dirty)
        {
            InitList();
        }
    }

    private void InitList()
    {
        dirty = false;

        grid = this.GetComponentInChildren<UIGrid>();
        scrollView = this.GetComponentInChildren<UIScrollView>();

        scrollView.ResetPosition();
        // Removes rows from the front until none remain. This relies on NGUITools.Destroy
        // detaching each child right away, so childCount falls on every pass.
        while (grid.transform.childCount > 0)
        {
            NGUITools.Destroy(grid.transform.GetChild(0).gameObject);
        }
        

        // isLoading blocks a second request from here until LoadFriends finishes and clears it.
        if (!isLoading)
        {
            if (this.Loading != null)
            {
                this.Loading.text = "Loading friends...";
            }
            else
            {
                Debug.LogError("No Loading label");
            }
            isLoading = true;
            SSFriend.AllFriends(FriendsCallback);
            
        }
    }

    public void OnEnable()
    {
        if (addFriend != null)
        {
            EventDelegate.Add(addFriend.GetComponent<UIButton>().onClick, AddFriend);
        }
    }

    //begin Friends!
    public void AddFriend()
    {
        // The callback runs when the service replies. On success the list is rebuilt with a fresh
        // AllFriends request, which does not check isLoading.
        SSFriend.AddFriendByUserName(friend.GetComponent<UIInput>().value, (aSuccess, anError, aMatch) =>
        {
            if (aSuccess)
            {
                Debug.Log("Friend Successfully Added");
                //Clear friendCheck
                friendCheck.GetComponent<UILabel>().text = string.Empty;
                //Clear friend field
                friend.GetComponent<UIInput>().value = null;
                while (grid.transform.childCount > 0)
                {
                    NGUITools.Destroy(grid.transform.GetChild(0).gameObject);
                }
                SSFriend.AllFriends(FriendsCallback);
            }
            else
            {
                friendCheck.GetComponent<UILabel>().text = "Cannot add friend";
            }
        });
    }

    public void DeleteFriend()
    {
        // UIButton.current is the close button being clicked, so its parent is the row that holds
        // the Name label.
        GameObject deleteParent = UIButton.current.transform.parent.gameObject;
        foreach (UILabel label in deleteParent.GetComponentsInChildren<UILabel>())
        {
            if (label.gameObject.name == "Name")
            {
                // Deletes by the displayed name text. The label is captured by the lambda, so the
                // success log can print it.
                SSFriend.DeleteFriend(label.text, (aSuccess, anError, aMatch) =>
                {
                    if (aSuccess)
                    {
                        Debug.Log("Friend removed: "+label.text);

                        while (grid.transform.childCount > 0)
                        {
                            NGUITools.Destroy(grid.transform.GetChild(0).gameObject);
                        }
                        SSFriend.AllFriends(FriendsCallback);
                    }
                    else
                    {
                        Debug.Log("Friend Not Removed");
                    }
                });
            }
        }
    }
    

    public void FriendsCallback(bool aSuccess, string anError, List<SSFriend> aFriends)
    {
        if (aSuccess)
        {
            // Rows are built in a coroutine so that layout can wait before repositioning.
            StartCoroutine(LoadFriends(aFriends));
        }
        else
        {
            Debug.LogError("Error loading friends " + anError);
        }
    }

    //Populate Friends List
    public IEnumerator LoadFriends(List<SSFriend> aFriends)
    {


        // An empty list shows this message. Otherwise each row overwrites the loading text with a
        // space.
        if (aFriends.Count.Equals(0))
        {
            this.Loading.text = "No Friends Available";
        }

        UIPanel container = grid.GetComponentInParent<UIPanel>();

        foreach (SSFriend friend in aFriends)
        {
            this.Loading.text = " ";
            GameObject newFriend = Instantiate(this.FriendPrefab) as GameObject;

            // Cell width follows the panel width, and cell height follows the row widget's height.
            grid.cellWidth = container.width;
            grid.cellHeight = newFriend.GetComponent<UIWidget>().height;

            foreach (UILabel label in newFriend.GetComponentsInChildren<UILabel>())
            {
                if (label.name == "Name")
                {
                    label.text = friend.UserName;
                }
            }
            foreach (UIButton button in newFriend.GetComponentsInChildren<UIButton>())
            {
                if (button.gameObject.name == "CloseButton")
                {
                    EventDelegate.Add(button.GetComponent<UIButton>().onClick, DeleteFriend);
                }
            }

            // The row is parented to the grid only after setup, and its scale and position are
            // reset so Reposition can place it.
            newFriend.transform.parent = grid.transform;

            newFriend.transform.localScale = Vector3.one;
            newFriend.transform.localPosition = Vector3.zero;
        }

        // Yields once, then lays out the grid, justifies it in the panel, resets the scroll view
        // and allows the next load.
        yield return new WaitForSeconds(0f);
        grid.Reposition();

        zaldatro.Utilities.JustifyInPanel(grid.gameObject, container, zaldatro.AxisType.X_Only);

        scrollView.ResetPosition();

        isLoading = false;

    }
}
