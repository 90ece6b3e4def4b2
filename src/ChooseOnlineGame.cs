/*
 * Drives the online game browser with three tabs: current games, the user's own challenges, and
 * challenges from others. Each tab's refresh clears the row table and sends an asynchronous `PBEM`
 * list request. The callback checks that the same tab is still active and then starts a coroutine
 * that sorts, filters and instantiates one row per entry. The `loading` flag keeps a tab from
 * sending a second request while its own list is still loading. The `dirty` flag, set by
 * `ServerUpdated`, makes `Update` rebuild the current-games list on the next frame. Sorting uses
 * static comparators that all read one shared `sortDirection`, which is copied from the tab's own
 * direction just before each sort.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;
using Hydra.PBEM;

using System.IO;

using TMPro;

using veltatia;
using zaldatro;

public class ChooseOnlineGame : MonoBehaviour
{
	public GameObject GamePrefab;
	public GameObject HeaderPrefab;
    public string dirName;
    public DirectoryInfo dirInfo;

    /// <summary>
    /// Starts true, so the first frame builds the list; `InitWithDirectory` and `DeleteGames` clear
    /// it.
    /// </summary>
    private bool dirty = true;

	UITable table;
	UIScrollView scrollView;

    /// <summary>
    /// True from the moment a list request is sent until its coroutine finishes or an error
    /// callback clears it.
    /// </summary>
    private bool loading = false;
    public UILabel Loading;
    /// <summary>
    /// Holds one of "Current Games", "Issue a Challenge" or "Accept a Challenge", matching child
    /// object names looked up in `SetTabActive`.
    /// </summary>
    private string activeTab;

    /// <summary>
    /// Static, so they outlive this component; `DeleteChallenge`, `JoinGame` and `JoinSelectedGame`
    /// act on whatever they hold.
    /// </summary>
    static public PBEMChallenge selectedChallenge = null;
    static public SavedGameChoice selectedGame = null;
    /// <summary>
    /// Set while the user's own challenge list is being fetched and built, and cleared when that
    /// finishes or fails.
    /// </summary>
    public static bool newGameBlocked = false;

	public Dialog errorDialog;

	static PBEM pbem;

    public GameObject passwordScreen;
    public UIInput password;
    public TextMeshPro currentUsername;

    public UIPopupList gamesPopup;
    public UIPopupList myChallengesPopup;
    public UIPopupList otherChallengesPopup;
    public UISprite gamesSortDirectionSprite;
    public UISprite myChallengesSortDirectionSprite;
    public UISprite otherChallengesSortDirectionSprite;

    /// <summary>
    /// Scratch value read by the static comparators; each Sort method copies the tab's own
    /// direction here first. A value of -1 reverses the comparison result.
    /// </summary>
    static int sortDirection = 1;
    static int gamesSortDirection = 1;
    static int myChallengesSortDirection = 1;
    static int otherChallengesSortDirection = 1;

	// Use this for initialization
	void Start ()
	{
        // The `PBEM` client is static, so the static comparators can read `CurrentUser` from it.
        pbem = new PBEM(ApiUrl.GAME_ID);
		table = GetComponentInChildren<UITable>();
		scrollView = GetComponentInChildren<UIScrollView>();
		zaldatro.Utilities.JustifyInPanel(table.gameObject, table.GetComponentInParent<UIPanel>(), AxisType.X_Only);

		GameSetup setup = GameObject.Find("GameSetup").GetComponent<GameSetup>();		
		setup.MatchSetup = MatchSetupType.LoadRemoteMatch;

        currentUsername.text = pbem.CurrentUser;

        // `Start` and `Update` both check `dirty`, so the list is built only once even though both
        // run on the first frame.
        if (this.dirty)
            this.InitWithDirectory();
	}

    void Update()
    {
        if (dirty)
            this.InitWithDirectory();
    }

    void InitWithDirectory()
    {
	    this.dirty = false;
        this.scrollView.ResetPosition();
        // Children are destroyed one by one from index 0 until none remain, so the table is empty
        // before rows are added.
        while (this.table.transform.childCount > 0)
        {
            NGUITools.Destroy(this.table.transform.GetChild(0).gameObject);
        }

        // If a load is already in progress, the table is still cleared but no second request is
        // sent.
        if (!loading)
        {
            Loading.text = "No matches available.";
            loading = true;

            if (pbem == null) Debug.LogError("pbem null");

            MultiplayerEvents.RequestSent("Refresh");
            pbem.ListGames(new Action<int, List<PBEMGame>>(this.PostListGames));

            this.SetTabActive("Current Games");
        }
    }

	void PostListMyChallenges(int errorCode, List<PBEMChallenge> aMatches)
	{
        MultiplayerEvents.RequestCallback(errorCode);
		// Only a successful result that arrives while its own tab is still showing gets rows; a
		// result for a tab the user has left is dropped.
		if (errorCode == (int)PBEMError.NoError)
		{
			if (this.activeTab == "Issue a Challenge")
				StartCoroutine(this.LoadMyChallenges(aMatches));
		}
		else
		{
			// On failure the flags are reset so the tab can request again.
			Debug.LogError("error loading matches " + errorCode);
			this.loading = false;
			newGameBlocked = false;
		}
	}

	void PostListOtherChallenges(int errorCode, List<PBEMChallenge> aMatches)
	{
        MultiplayerEvents.RequestCallback(errorCode);
		if (errorCode == (int)PBEMError.NoError)
		{
			if (this.activeTab == "Accept a Challenge")
				StartCoroutine(this.LoadOtherChallenges(aMatches));
		}
		else
		{
			Debug.LogError("error loading matches " + errorCode);
			this.loading = false;
		}
	}

	void PostListGames(int errorCode, List<PBEMGame> aMatches)
	{
        MultiplayerEvents.RequestCallback(errorCode);
		if (errorCode == (int)PBEMError.NoError)
		{
			// Unity does not start coroutines on an inactive object, so in that case the load is
			// ended here instead.
			if (this.gameObject != null && this.gameObject.activeSelf == true)
			{
				if (this.activeTab == "Current Games")
					StartCoroutine(this.LoadGames(aMatches));
			}
			else
			{
				this.loading = false;
			}
		}
		else
		{
			Debug.LogError("error loading matches " + errorCode);
			this.loading = false;
		}
	}

	public void AddHeaderRow(UIPanel container, string name)
	{
		GameObject newMarkerObject = Instantiate(this.HeaderPrefab) as GameObject;
		newMarkerObject.transform.parent = table.transform;
		newMarkerObject.transform.localScale = Vector3.one;
		newMarkerObject.transform.localPosition = Vector3.zero;
		newMarkerObject.GetComponentInChildren<UILabel>().text = name;


		zaldatro.Utilities.ResizeToPanel(newMarkerObject, container, AxisType.X_Only);
	}

    public IEnumerator LoadMyChallenges(List<PBEMChallenge> aMatches)
	{
		UIPanel container = this.table.GetComponentInParent<UIPanel>();

        // On an empty list the message stays; it is replaced with a blank the first time a row is
        // added.
        if (aMatches.Count.Equals(0))
        {
            Loading.text = "No Challenges Available";
        }

        SortMyChallenges(aMatches);

		string lastHeader = null;
		foreach (PBEMChallenge match in aMatches)
		{
            // Only challenges whose first player is the current user appear on this tab;
            // `LoadOtherChallenges` uses the opposite test.
            if (match.players[0].Name == pbem.CurrentUser)
            {
                Loading.text = " ";

                GameObject newMarkerObject = Instantiate(this.GamePrefab) as GameObject;
                SavedGameChoice savedGame = newMarkerObject.GetComponent<SavedGameChoice>();
                savedGame.SetChallenge(match);

                newMarkerObject.transform.parent = table.transform;
                newMarkerObject.transform.localScale = Vector3.one;
                newMarkerObject.transform.localPosition = Vector3.zero;

                zaldatro.Utilities.ResizeToPanel(newMarkerObject, container, AxisType.X_Only);

                // Yielding after each row spreads instantiation over frames instead of building
                // the whole list in one.
                yield return new WaitForSeconds(0);
            }
		}

        // The table is laid out once after all rows exist, and the scroll view is reset to its
        // start.
        this.table.Reposition();
        this.scrollView.ResetPosition();

        this.loading = false;
        newGameBlocked = false;
	}

    static int SortChallengesByScenario(PBEMChallenge c1, PBEMChallenge c2)
    {
        return sortDirection * c1.mapName.CompareTo(c2.mapName);
    }
    static int SortChallengesBySide(PBEMChallenge c1, PBEMChallenge c2)
    {
        return sortDirection * c1.challengerSide.CompareTo(c2.challengerSide);
    }
    static int SortChallengesByDate(PBEMChallenge c1, PBEMChallenge c2)
    {
        return sortDirection * c1.issueDate.CompareTo(c2.issueDate);
    }
    static int SortChallengesByOpponent(PBEMChallenge c1, PBEMChallenge c2)
    {
        return sortDirection * c1.challengerPlayer.CompareTo(c2.challengerPlayer);
    }

    void SortMyChallenges(List<PBEMChallenge> challenges)
    {
        sortDirection = myChallengesSortDirection;
        // The popup text picks the comparator; any other value leaves the server's order
        // unchanged.
        switch (this.myChallengesPopup.value)
        {
            case "Scenario":
                challenges.Sort(SortChallengesByScenario);
                break;
            case "Your Side":
                challenges.Sort(SortChallengesBySide);
                break;
            case "Issue Date":
                challenges.Sort(SortChallengesByDate);
                break;
            default:
                break;
        }
    }

    void SortOtherChallenges(List<PBEMChallenge> challenges)
    {
        sortDirection = otherChallengesSortDirection;
        switch (this.otherChallengesPopup.value)
        {
            case "Scenario":
                challenges.Sort(SortChallengesByScenario);
                break;
            case "Opponent":
                challenges.Sort(SortChallengesByOpponent);
                break;
            case "Opponent's Side":
                challenges.Sort(SortChallengesBySide);
                break;
            default:
                break;
        }
    }

    static int SortGamesByScenario(PBEMGame c1, PBEMGame c2)
    {
        return sortDirection * c1.mapName.CompareTo(c2.mapName);
    }
    static int SortGamesByTurn(PBEMGame c1, PBEMGame c2)
    {
        // Games where it is the current user's turn sort first at direction 1, because comparing
        // b2 to b1 puts true before false.
        bool b1 = pbem.CurrentUser == c1.TurnPlayer;
        bool b2 = pbem.CurrentUser == c2.TurnPlayer;
        return sortDirection * b2.CompareTo(b1);
    }
    static int SortGamesBySide(PBEMGame c1, PBEMGame c2)
    {
        // Finds the current user's side: player 0's side if they are player 0, otherwise player
        // 1's side. Higher side numbers sort first at direction 1.
        int s1 = pbem.CurrentUser == c1.players[0].Name ? c1.players[0].Side : c1.players[1].Side;
        int s2 = pbem.CurrentUser == c2.players[0].Name ? c2.players[0].Side : c2.players[1].Side;
        return sortDirection * s2.CompareTo(s1);
    }
    static int SortGamesByOpponent(PBEMGame c1, PBEMGame c2)
    {
        // Compares the other player's name in each game, whichever slot that player is in.
        string n1 = pbem.CurrentUser == c1.players[0].Name ? c1.players[1].Name : c1.players[0].Name;
        string n2 = pbem.CurrentUser == c2.players[0].Name ? c2.players[1].Name : c2.players[0].Name;
        return sortDirection * n1.CompareTo(n2);
    }
    static int SortGamesByDate(PBEMGame c1, PBEMGame c2)
    {
        return sortDirection * c1.LastChangeDate.CompareTo(c2.LastChangeDate);
    }

    void SortGames(List<PBEMGame> games)
    {
        sortDirection = gamesSortDirection;
        switch (this.gamesPopup.value)
        {
            case "Scenario":
                games.Sort(SortGamesByScenario);
                break;
            case "My Turn":
                games.Sort(SortGamesByTurn);
                break;
            case "My Side":
                games.Sort(SortGamesBySide);
                break;
            case "Opponent":
                games.Sort(SortGamesByOpponent);
                break;
            case "Last Update":
                games.Sort(SortGamesByDate);
                break;
            default:
                break;
        }
    }

    public IEnumerator LoadOtherChallenges(List<PBEMChallenge> aMatches)
    {
        UIPanel container = this.table.GetComponentInParent<UIPanel>();

        if (aMatches.Count.Equals(0))
        {
            Loading.text = "No Challenges Available";
        }

        SortOtherChallenges(aMatches);

        string lastHeader = null;
        foreach (PBEMChallenge match in aMatches)
        {
            if (match.players[0].Name != pbem.CurrentUser)
            {
                Loading.text = " ";

                GameObject newMarkerObject = Instantiate(this.GamePrefab) as GameObject;
                SavedGameChoice savedGame = newMarkerObject.GetComponent<SavedGameChoice>();
                savedGame.SetChallenge(match);

                newMarkerObject.transform.parent = this.table.transform;
                newMarkerObject.transform.localScale = Vector3.one;
                newMarkerObject.transform.localPosition = Vector3.zero;
				zaldatro.Utilities.ResizeToPanel(newMarkerObject, container, AxisType.X_Only);

                yield return new WaitForSeconds(0);
            }
        }

        this.table.Reposition();
        this.scrollView.ResetPosition();

        this.loading = false;
    }

    public void ChangeGamesSortDirection()
    {
        // Flips the arrow sprite and negates the direction. The new order is applied only when the
        // list is next loaded, because sorting happens inside the load coroutines.
        if (gamesSortDirection == 1)
            this.gamesSortDirectionSprite.flip = UIBasicSprite.Flip.Horizontally;
        else
            this.gamesSortDirectionSprite.flip = UIBasicSprite.Flip.Vertically;

        gamesSortDirection *= -1;
    }
    public void ChangeMyChallengesSortDirection()
    {
        if (myChallengesSortDirection == 1)
            this.myChallengesSortDirectionSprite.flip = UIBasicSprite.Flip.Horizontally;
        else
            this.myChallengesSortDirectionSprite.flip = UIBasicSprite.Flip.Vertically;

        myChallengesSortDirection *= -1;
    }
    public void ChangeOtherChallengesSortDirection()
    {
        if (otherChallengesSortDirection == 1)
            this.otherChallengesSortDirectionSprite.flip = UIBasicSprite.Flip.Horizontally;
        else
            this.otherChallengesSortDirectionSprite.flip = UIBasicSprite.Flip.Vertically;

        otherChallengesSortDirection *= -1;
    }

    public IEnumerator LoadGames(List<PBEMGame> aMatches)
    {
        UIPanel container = this.table.GetComponentInParent<UIPanel>();

        if (aMatches.Count.Equals(0))
        {
            Loading.text = "No Matches Available";
        }

        SortGames(aMatches);

        string lastHeader = null;
        foreach (PBEMGame match in aMatches)
        {
            // A game is shown only if it has a `myself` entry, is not both over and already
            // viewed, and has the status "Active".
            if (match.myself == null)
            {
                continue;
            } 
            else
            {
                if (match.GameOver && match.myself.Viewed)
                {
                    continue;
                }
                if (match.Status != "Active")
                {
                    continue;
                }
            }

            int playerPosition = 0;
            if (match.players[1].Name != pbem.CurrentUser)
            {
                playerPosition = 1;
            }

            veltatia.Game game = new veltatia.Game();

            Loading.text = " ";

            GameObject newMarkerObject = Instantiate(this.GamePrefab) as GameObject;
            SavedGameChoice savedGame = newMarkerObject.GetComponent<SavedGameChoice>();
            // The row gets the game through `SetGame` and also through the `pbemGame` field set
            // directly.
            savedGame.SetGame(match, null);
            savedGame.pbemGame = match;

            newMarkerObject.transform.parent = table.transform;
            newMarkerObject.transform.localScale = Vector3.one;
            newMarkerObject.transform.localPosition = Vector3.zero;


            zaldatro.Utilities.ResizeToPanel(newMarkerObject, container, AxisType.X_Only);

            yield return new WaitForSeconds(0);
        }

        this.table.Reposition();
        this.scrollView.ResetPosition();

        this.loading = false;
    }

    public void DeleteChallenge()
    {
        if (ChooseOnlineGame.selectedChallenge == null) return;

        pbem.CancelChallenge(ChooseOnlineGame.selectedChallenge.id, new Action<int>(this.PostCancelChallenge));
    }

    void PostCancelChallenge(int errorCode)
    {
        MultiplayerEvents.RequestCallback(errorCode);

        // The own-challenge list is refreshed whatever error code the cancel returns.
        this.RefreshMyChallenges();
    }

    public void JoinSelectedGame()
    {
        if (ChooseOnlineGame.selectedGame != null)
        {
            ChooseOnlineGame.selectedGame.ConfirmButtonPressed(null);
        }
    }

    public void JoinGame()
    {
        if (ChooseOnlineGame.selectedChallenge == null) return;

        // The joiner takes the opposite side: a challenger on side 1 gives side 2, and any other
        // value gives side 1.
        int side = ChooseOnlineGame.selectedChallenge.challengerSide;
        if (side == 1)
        {
            side = 2;
        }
        else
        {
            side = 1;
        }

        if (ChooseOnlineGame.selectedChallenge.privateGame)
        {
            // get the password first
            this.passwordScreen.SetActive(true);
        }
        else
        {
            MultiplayerEvents.RequestSent("Accept");

            // Public challenges are accepted with an empty password; private ones go through
            // `JoinProtectedGame` once the password screen is filled in.
            pbem.AcceptChallenge(ChooseOnlineGame.selectedChallenge, string.Empty, side, pbem.CurrentUser, new Action<int>(this.PostJoin));
        }
    }

    public void JoinProtectedGame()
    {
        // Uses the same side swap as `JoinGame` and sends the text typed in the password field.
        int side = ChooseOnlineGame.selectedChallenge.challengerSide;
        if (side == 1)
        {
            side = 2;
        }
        else
        {
            side = 1;
        }

        MultiplayerEvents.RequestSent("Accept");

        pbem.AcceptChallenge(ChooseOnlineGame.selectedChallenge, this.password.value, side, pbem.CurrentUser, new Action<int>(this.PostJoin));

        // The screen is closed as soon as the request is sent, before any reply arrives.
        this.passwordScreen.SetActive(false);
    }

    public void CancelProtectedGame()
    {
        this.password.value = string.Empty;
        this.passwordScreen.SetActive(false);
    }

    void PostJoin(int errorCode)
    {
        MultiplayerEvents.RequestCallback(errorCode);
        // After a successful accept, the challenge list is reloaded; on failure only the request
        // callback is reported.
        if (errorCode == (int)PBEMError.NoError)
        {
            // refresh list
            this.RefreshOtherChallenges();
        }
    }

    public void SetTabActive(string tabName)
	{
        // All three tab objects are hidden before the chosen one is shown, so exactly one is
        // active when `tabName` names one of them.
        this.transform.FindChild("Issue a Challenge").gameObject.SetActive(false);
        this.transform.FindChild("Accept a Challenge").gameObject.SetActive(false);
        this.transform.FindChild("Current Games").gameObject.SetActive(false);

		this.transform.FindChild(tabName).gameObject.SetActive(true);
        this.activeTab = tabName;
	}

    public void CurrentGamesButtonPressed()
    {
        // The request is sent before `activeTab` changes, so the check inside compares against the
        // tab being left.
        this.RefreshCurrentGames();
        this.SetTabActive("Current Games");
    }

    public void IssueChallengeButtonPressed()
    {
        this.RefreshMyChallenges();
        this.SetTabActive("Issue a Challenge");
    }

    public void AcceptChallengeButtonPressed()
    {
        this.RefreshOtherChallenges();
        this.SetTabActive("Accept a Challenge");
    }

    public void RefreshCurrentGames()
    {
        this.DeleteGames();

        // A list still loading for another tab is dropped, and this tab's list is asked for.
        if (!loading || this.activeTab != "Current Games")
        {
            // Stops any row-building coroutine still running for the previous tab, since its rows
            // were just deleted.
            StopAllCoroutines();
            Loading.text = "No matches available.";
            loading = true;

            MultiplayerEvents.RequestSent("Refresh");
            pbem.ListGames(new Action<int, List<PBEMGame>>(this.PostListGames));
        }
    }

    public void RefreshMyChallenges()
    {
        this.DeleteGames();

        // A list still loading for another tab is dropped, and this tab's list is asked for.
        if (!loading || this.activeTab != "Issue a Challenge")
        {
            StopAllCoroutines();
            Loading.text = "No matches available.";
            loading = true;

            MultiplayerEvents.RequestSent("Refresh");
            pbem.ListChallenges(new Action<int, List<PBEMChallenge>>(this.PostListMyChallenges), string.Empty);

            // Blocked until `LoadMyChallenges` finishes or the request fails.
            newGameBlocked = true;
        }
    }

    public void RefreshOtherChallenges()
    {
        this.DeleteGames();

        // A list still loading for another tab is dropped, and this tab's list is asked for.
        if (!loading || this.activeTab != "Accept a Challenge")
        {
            StopAllCoroutines();
            Loading.text = "No matches available.";
            loading = true;

            // Unlike the other two refreshes, this one does not report a request-sent event.
            pbem.ListChallenges(new Action<int, List<PBEMChallenge>>(this.PostListOtherChallenges), string.Empty);
        }
    }

    public void DeleteGames()
    {
        // Clearing `dirty` here also drops any rebuild that a server event has requested.
        this.dirty = false;
        this.scrollView.ResetPosition();
        while (this.table.transform.childCount > 0)
        {
            NGUITools.Destroy(this.table.transform.GetChild(0).gameObject);
        }
    }

    public void OnDisable()
    {
        if (AsyncHydra.Instance != null)
        {
	        // Removes `ServerUpdated` from the server event so a disabled browser no longer marks
	        // itself dirty.
	        AsyncHydra.Instance.ServerEvent -= new System.EventHandler<SSServerEventArgs>(this.ServerUpdated);
        }
    }

    public void OnEnable()
    {
		GameSetup gameSetup = GameSetup.Instance();
		// Clears any match setup left over before the browser is shown again.
		gameSetup.Clear();
		// Resets the flag in case a previous load was cut off when the object was disabled.
		this.loading = false;

        // Re-enabling refreshes automatically only on the issue-a-challenge tab.
        if (this.activeTab == "Issue a Challenge")
        {
            this.RefreshMyChallenges();
        }
    }

	private void ServerUpdated (object aSender, SSServerEventArgs args)
	{
		Debug.Log("ServerUpdated due to " + args.What);
        // Only a flag is set here; the rebuild itself happens in the next `Update`.
        this.dirty = true;
	}
}
