// Hydra accounts, recovery, account changes, friends and matches, through AsyncHydra and the screens that use it, on the Hydra stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services.Internal;
using UnityEngine;
using veltatia;
using Xunit;

/// <summary>
/// Accounts get random names from Name, so a test does not depend on which accounts earlier tests
/// left with the service.
/// </summary>
public class AccountTests
{
	// A fresh scene's AsyncHydra with its inactive "Hydra" child carrying SSCore; two frames run AsyncHydra.Start, then SSCore's start-up with the saved token.
	static AsyncHydra Scene()
	{
		PlayerLoop.Reset();
		GameObject go = new GameObject("AsyncHydra"), sdk = new GameObject("Hydra");
		sdk.SetActive(false);
		sdk.transform.parent = go.transform;
		sdk.AddComponent<SSCore>();
		AsyncHydra hydra = go.AddComponent<AsyncHydra>();
		PlayerLoop.Tick();
		PlayerLoop.Tick();
		return hydra;
	}

	/// <summary>
	/// The tag followed by the first 10 characters of a GUID in format N, which has no hyphens,
	/// e.g. "u" plus ten hex digits.
	/// </summary>
	static string Name(string tag) { return tag + Guid.NewGuid().ToString("N").Substring(0, 10); }

	static GameObject Child(GameObject parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent.transform;
		return go;
	}

	static T Add<T>(GameObject parent, string name) where T : Component { return Child(parent, name).AddComponent<T>(); }

	/// <summary>
	/// DontRequireReceiver means a click on an object with no OnClick handler passes silently, so
	/// the asserts after a click are what detect a missing handler.
	/// </summary>
	static void Click(Component c) { c.gameObject.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver); }

	// Runs an AsyncHydra call: null on success, else its error.
	static string Call(Action<AsyncHydra.Callback> call)
	{
		string result = "no answer";
		// The result is read as soon as call returns, so this works only when the callback has
		// already run; otherwise "no answer" comes back and the caller's assert fails.
		call((ok, error) => result = ok ? null : error);
		return result;
	}

	/// <summary>
	/// Creating an account also signs it in, as CreateLoginLogoutAndTokenRestart shows through
	/// CurrentUsername.
	/// </summary>
	static string NewAccount(AsyncHydra h, string pass)
	{
		string u = Name("u");
		Assert.Null(Call(cb => h.AccountCreate(u, pass, u + "@example.org", true, cb)));
		return u;
	}

	// The UI root (UIRoot + UIPanel) that error dialogs go under, and the dialog prefab with its "Title" and "Message" labels.
	static GameObject Root(out GameObject dialog)
	{
		GameObject root = new GameObject("UI Root");
		root.AddComponent<UIRoot>();
		root.AddComponent<UIPanel>();
		dialog = new GameObject("ErrorDialog");
		Add<UILabel>(dialog, "Title");
		Add<UILabel>(dialog, "Message");
		return root;
	}

	static string Message(GameObject root)
	{
		// With several dialogs under the root, the last Message label in hierarchy order is read,
		// so a later error is seen rather than an earlier one.
		UILabel label = root.GetComponentsInChildren<UILabel>().LastOrDefault(l => l.name == "Message");
		return label == null ? null : label.text;
	}

	// The account-change form, its fields filled before it is enabled as the scene would have them.
	static Confirm ConfirmForm(GameObject root, GameObject dialog)
	{
		GameObject go = Child(root, "Confirm");
		go.SetActive(false);
		Confirm c = go.AddComponent<Confirm>();
		c.newInput = Add<UIInput>(go, "New");
		c.confirmInput = Add<UIInput>(go, "Confirm");
		c.oldInput = Add<UIInput>(go, "Old");
		c.confirmCheck = Add<UILabel>(go, "Check");
		c.confirmButton = Add<UIButton>(go, "Button");
		c.errorDialog = dialog;
		go.SetActive(true);
		return c;
	}

	[Fact]
	public void CreateLoginLogoutAndTokenRestart()
	{
		AsyncHydra h = Scene();
		string u = Name("acct");
		Assert.Null(Call(cb => h.UsernameCheck(u, cb)));
		Assert.Null(Call(cb => h.AccountCreate(u, "secret", u + "@example.org", false, cb)));
		Assert.Equal(u, h.CurrentUsername());
		// Once the account exists, both the check and a second create report the name as taken,
		// even with a different password and e-mail.
		Assert.Equal("Username is taken", Call(cb => h.UsernameCheck(u, cb)));
		Assert.Equal("Username is taken", Call(cb => h.AccountCreate(u, "other", "x@example.org", false, cb)));
		Assert.Equal("Wrong password", Call(cb => h.AccountLogin(u, "wrong", cb)));
		// A failed login leaves the client signed out, even though the account was signed in when
		// it was created.
		Assert.False(h.IsAuthenticated());
		Assert.Null(Call(cb => h.AccountLogin(u, "secret", cb)));
		Assert.Equal(u + "@example.org", h.CurrentEmail());
		// A new scene's SSCore signs in again with the saved token, which it replaces.
		object token = Client.Instance.AuthToken;
		h = Scene();
		Assert.Equal(u, h.CurrentUsername());
		// NotSame compares references, so the restarted SSCore must have stored a new token
		// object.
		Assert.NotSame(token, Client.Instance.AuthToken);
		h.AccountLogout();
		Assert.False(h.IsAuthenticated());
		// A scene made after logout signs nobody in, so CurrentUsername gives an empty string.
		Assert.Equal(string.Empty, Scene().CurrentUsername());
	}

	[Fact]
	public void RecoverAccountWithCodeThenNewPassword()
	{
		AsyncHydra h = Scene();
		string u = NewAccount(h, "old"), email = u + "@example.org";
		h.AccountLogout();
		// Recovery starts on screen LG.2: a successful OnRecovery reaches LG.2.2, and an accepted
		// code reaches LG.2.4 with the account signed in.
		ScreenIndex.ActivateObjectsForScreen("LG.2");
		GameObject dialog, root = Root(out dialog);
		GameObject go = Child(root, "Recovery");
		Recovery r = go.AddComponent<Recovery>();
		r.email = Add<UIInput>(go, "Email");
		r.recoveryCode = Add<UIInput>(go, "Code");
		r.errorDialog = dialog;
		r.email.value = email;
		r.OnRecovery();
		Assert.True(ScreenIndex.ContainsScreen("LG.2.2"));
		r.recoveryCode.value = "wrong";
		r.OnContinue();
		Assert.Equal("Invalid recovery code", Message(root));
		r.recoveryCode.value = HydraService.RecoveryCodes[email];
		r.OnContinue();
		Assert.True(ScreenIndex.ContainsScreen("LG.2.4"));
		Assert.Equal(u, h.CurrentUsername());
		Confirm c = ConfirmForm(root, dialog);
		c.newInput.value = "new";
		c.confirmInput.value = "new";
		// After recovery no old password is entered; setting the new one loads the Play level.
		c.CreateNewPassword();
		Assert.Equal("Play", Application.loadedLevelName);
		Assert.Equal("Wrong password", Call(cb => h.AccountLogin(u, "old", cb)));
		Assert.Null(Call(cb => h.AccountLogin(u, "new", cb)));
	}

	[Fact]
	public void ChangeEmailAndPassword()
	{
		AsyncHydra h = Scene();
		string u = NewAccount(h, "old");
		GameObject dialog, root = Root(out dialog);
		Confirm c = ConfirmForm(root, dialog);
		c.newInput.value = "new-" + u + "@example.org";
		c.confirmInput.value = "typo";
		// The check label and the button follow the two inputs as soon as their values change,
		// without any click.
		Assert.Equal("Fields do not match", c.confirmCheck.text);
		Assert.False(c.confirmButton.isEnabled);
		c.confirmInput.value = c.newInput.value;
		Assert.True(c.confirmButton.isEnabled);
		c.ChangeEmail();
		Assert.Equal("new-" + u + "@example.org", h.CurrentEmail());
		c.newInput.value = "no address";
		c.confirmInput.value = "no address";
		c.ChangeEmail();
		// The rejected address gives its error in the dialog built under root.
		Assert.Equal("Invalid e-mail address", Message(root));
		ScreenIndex.ActivateObjectsForScreen("AC.0");
		// AC.3 is pushed on top of AC.0, and a successful password change must leave AC.3 off the
		// screen stack.
		ScreenIndex.PushScreen("AC.3");
		c.oldInput.value = "old";
		c.newInput.value = "pw2";
		c.confirmInput.value = "pw2";
		c.ChangePassword();
		Assert.False(ScreenIndex.ContainsScreen("AC.3"));
		Assert.Equal("Wrong password", Call(cb => h.AccountLogin(u, "old", cb)));
		Assert.Null(Call(cb => h.AccountLogin(u, "pw2", cb)));
		c.oldInput.value = "wrong";
		c.newInput.value = "pw3";
		c.confirmInput.value = "pw3";
		c.ChangePassword();
		// A wrong old password is reported through the same dialog as the e-mail error, so Message
		// reads the later of the two.
		Assert.Equal("Wrong password", Message(root));
	}

	[Fact]
	public void AddListAndRemoveFriendThenChooseOpponent()
	{
		AsyncHydra h = Scene();
		// me is created second and is therefore the signed-in account to which pal is added.
		string pal = NewAccount(h, "pw"), me = NewAccount(h, "pw");
		GameObject go = new GameObject("Friends");
		go.SetActive(false);
		go.AddComponent<UIPanel>();
		FriendsList list = go.AddComponent<FriendsList>();
		UIGrid grid = Add<UIGrid>(go, "Grid");
		Add<UIScrollView>(go, "Scroll");
		list.friend = Add<UIInput>(go, "Friend");
		list.friendCheck = Add<UILabel>(go, "Check");
		list.addFriend = Add<UIButton>(go, "Add");
		list.Loading = Add<UILabel>(go, "Loading");
		GameObject row = list.FriendPrefab = new GameObject("FriendRow");
		row.AddComponent<UIWidget>();
		Add<UILabel>(row, "Name");
		Add<UIButton>(row, "CloseButton");
		go.SetActive(true);
		// The panel was activated only after every field was set; the two ticks let FriendsList
		// start and report that the list is empty.
		PlayerLoop.Tick();
		PlayerLoop.Tick();
		Assert.Equal("No Friends Available", list.Loading.text);
		list.friend.value = Name("nobody");
		Click(list.addFriend);
		// A name with no account gives an error on friendCheck and adds no row.
		Assert.Equal("Cannot add friend", list.friendCheck.text);
		list.friend.value = pal;
		Click(list.addFriend);
		PlayerLoop.Tick();
		// Each row's only label is its Name, so the grid lists exactly pal's username.
		Assert.Equal(new[] { pal }, grid.GetComponentsInChildren<UILabel>().Select(l => l.text));
		// The first button in the grid is the row's CloseButton, and clicking it removes the
		// friend both from the grid and from the account.
		Click(grid.GetComponentInChildren<UIButton>());
		PlayerLoop.Tick();
		Assert.Empty(grid.GetComponentsInChildren<UILabel>());
		Assert.Empty(Client.Instance.MyAccount.GetFriends());
		// A friend row of the game setup: its select button shows its outline and makes the friend the opponent.
		GameObject choice = Child(new GameObject("Choices"), "Choice");
		choice.AddComponent<FriendChoice>();
		Add<UIButton>(choice, "SelectButton");
		Add<UISprite>(choice, "Outline");
		Add<UILabel>(choice, "Name").text = pal;
		// A tick lets FriendChoice start before its button is clicked.
		PlayerLoop.Tick();
		Click(choice.transform.Find("SelectButton"));
		Assert.Equal(pal, GameSetup.Instance().OpponentID);
		Assert.True(choice.transform.Find("Outline").gameObject.activeSelf);
	}

	/// <summary>
	/// Like Call, Load and AllMatches are read right after the call, so a callback that has not run
	/// yet leaves null and the next step throws.
	/// </summary>
	static MatchData DataOf(string id)
	{
		Match match = null;
		Client.Instance.Match.Load(id, null, (m, r) => match = m);
		return match.Data;
	}

	static List<SSMatch> Matches()
	{
		List<SSMatch> list = null;
		SSMatch.AllMatches((ok, error, l) => list = l);
		return list;
	}

	[Fact]
	public void QuickGameStartsMatchThenTurnListAndBadge()
	{
		AsyncHydra h = Scene();
		string usa = NewAccount(h, "pw");
		// The opponent's client opens the automatch for the USA side.
		Match open = null;
		// Only usa has been created so far, so the automatch is opened as that account.
		Client.Instance.MatchMaking.Join("async-match", new Dictionary<object, object> { { "battle", "Gettysburg" }, { "scenario", "Campaign" }, { "faction", "USA" } }, (m, r) => open = m);
		// The debug panel works on its hard-coded match id: the service files the match under it.
		const string id = "53d7b0d16db58a4cad632ef7";
		Match stored = HydraService.Matches[open.Id];
		HydraService.Matches.Remove(open.Id);
		typeof(Match).GetProperty("Id").SetValue(stored, id);
		// The entry is moved, not copied: it is removed under its old id, given the new Id by
		// reflection, and stored again under that id.
		HydraService.Matches[id] = stored;
		// Creating csa signs that account in, so the quick game joins as the second player.
		string csa = NewAccount(h, "pw");
		GameObject panel = new GameObject("QuickGame");
		QuickGame q = panel.AddComponent<QuickGame>();
		q.DebugLabel = Add<UILabel>(panel, "Debug");
		panel.SendMessage("JoinAsCSA", null, SendMessageOptions.DontRequireReceiver);
		q.OnMatchButton();
		Assert.Equal(open.Name, q.DebugLabel.text);
		MatchData data = DataOf(id);
		Assert.Equal("Gettysburg", data["battle"]);
		Assert.Equal("USA", data["p1.faction"]);
		Assert.Equal("CSA", data["p2.faction"]);
		// Joining fills in the match data: USA as p1 from the automatch, CSA as p2, and a
		// non-empty state2 string.
		Assert.False(string.IsNullOrEmpty(data["state2"] as string));
		// CSA's turn, posted as GameController.AsyncTurn does: its new actions, USA to move, the match's local save.
		SSMatch match = Matches().Single(m => m.ID == id);
		Game g = new Game();
		g.InitializeGame("gettysburg.scn", Formation.FactionType.CSA);
		GameState state = g.State;
		state.Actions.Add(new EndTurnAction());
		state.ActiveFaction = Formation.FactionType.USA;
		h.PostTurn(id, match.LocalPath, state);
		match = Matches().Single(m => m.ID == id);
		// One posted turn gives Turns 1, and with USA to move while csa is signed in, the match
		// counts as the other player's turn.
		Assert.Equal(1, match.Turns);
		Assert.Equal(MatchCategory.OtherPlayerTurn, match.Category);
		// The match's local save is deleted so it does not stay in the data folder for later
		// tests.
		System.IO.File.Delete(System.IO.Path.Combine(Application.persistentDataPath, match.LocalPath));
		// The badge counts the active match for the signed-in player.
		Assert.Null(Call(cb => h.AccountLogin(usa, "pw", cb)));
		GameSetup.Instance();
		GameObject badge = new GameObject("Badge");
		badge.SetActive(false);
		badge.AddComponent<Badge>();
		UILabel number = Add<UILabel>(badge, "BadgeLabel");
		// The Badge is activated only after its BadgeLabel child exists, and on activation the
		// label must already show the single match on which usa is to move.
		badge.SetActive(true);
		Assert.Equal("1", number.text);
		Assert.True(number.enabled);
	}
}
