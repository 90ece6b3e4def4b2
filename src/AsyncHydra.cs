/*
 * Wraps the Hydra client for the game. Account sign-up, login, password and email changes, and
 * recovery each forward to Client.Instance and report back through a Callback that carries a
 * success flag and an error text. Match notifications from the client become ServerEvent,
 * MatchEvent and InviteEvent; the last two fire only after the match and its data have loaded.
 * Outgoing game files (start, turn, quit, victory) are first copied into per-account cache folders
 * and then sent from the copy. A start, turn or quit copy is deleted only after the server accepts
 * it, so a leftover file is sent again by SendCachedPosts when the SDK starts with a logged-in
 * account. Start has to run before SdkStarted can reach HandleSdkStarted, which wires up the match
 * handlers.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using zaldatro;
using veltatia;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services;
using AgoraGames.Hydra.Services.Internal;
using AgoraGames.Hydra.Http;

public class AsyncHydra : UIHook {
    /// <summary>
    /// Set once the application begins quitting. From then on Instance returns null and no registry
    /// or scene lookup runs.
    /// </summary>
    private static bool isShuttingDown = false;

    /// <summary>
    /// Holds the caller's callback for the one login in flight. HandleAccountLogin reads it when
    /// the startup reply arrives, so a second AccountLogin before that reply replaces the first
    /// caller's callback.
    /// </summary>
    private Callback loginCallback;

    /// <summary>
    /// Cache folder names, relative to the account's ID folder. CopyToCache writes into them and
    /// SendCachedPosts searches them, so changing a name here moves both the writes and the
    /// searches.
    /// </summary>
    public static string QuitFolder = "cache-quit";
    public static string StartFolder = "cache-start";
    public static string TurnFolder = "cache-turn";
    public static string VictoryFolder = "cache-victory";

    /// <summary>
    /// Result shape for every account call here: aSuccess true comes with a null anError, and false
    /// comes with the server's message or the username check's message.
    /// </summary>
    public delegate void Callback(bool aSuccess, string anError);

    /// <summary>
    /// Private backing delegate, so the class can test for listeners and raise the event itself.
    /// DispatchServerUpdateEvent raises it with a short tag.
    /// </summary>
    private EventHandler<SSServerEventArgs> serverEvent;

    public event EventHandler<SSServerEventArgs> ServerEvent {
        add {
            serverEvent += value;
        }
        remove {
            serverEvent -= value;
        }
    }

    /// <summary>
    /// Raised only from HandleMatchUpdated, and only after the match and its data file have loaded.
    /// </summary>
    private EventHandler<SSMatchEventArgs> matchEvent;

    public event EventHandler<SSMatchEventArgs> MatchEvent {
        add {
            matchEvent += value;
        }
        remove {
            matchEvent -= value;
        }
    }

    /// <summary>
    /// Raised only from HandleMatchInvited, after the invited match and its data file have loaded.
    /// </summary>
    private EventHandler<SSMatchEventArgs> inviteEvent;

    public event EventHandler<SSMatchEventArgs> InviteEvent {
        add {
            inviteEvent += value;
        }
        remove {
            inviteEvent -= value;
        }
    }

    /// <summary>
    /// Assigned in Start from the child SSCore; it is null until Start has run.
    /// </summary>
    public SSCore Core { get; protected set; }

    protected override void Awake() {
        // Registers under the full type name, which is the same key Instance looks up. It is set
        // before the base singleton check runs.
        UniqueIdentifier = typeof(AsyncHydra).ToString();
        base.CheckSingleton();
    }

    /// <summary>
    /// Finds the live component through the UI hook registry and falls back to a scene-wide search.
    /// Returns null once quitting has begun or when neither lookup finds a component.
    /// </summary>
    public static AsyncHydra Instance {
        get {
            if (isShuttingDown) {
                return null;
            }
            AsyncHydra instance = null;
            GameObject gameObject;
            string key = typeof(AsyncHydra).ToString();
            if (TryGetUIHook(key, out gameObject)) {
                instance = gameObject.GetComponent<AsyncHydra>();
            } else {
                instance = UnityEngine.Object.FindObjectOfType<AsyncHydra>();
            }
            if (instance == null) {
                return null;
            }
            return instance;
        }
    }

    public void OnApplicationQuit() {
        isShuttingDown = true;
    }

    /// <summary>
    /// Sets the new email on the account's Identity and sends it to the server. The request's reply
    /// alone decides the callback.
    /// </summary>
    public void AccountChangeEmail(string aNewEmail, Callback aCallback) {
        Identity my = Client.Instance.MyAccount.Identity;
        my.Email = aNewEmail;
        Client.Instance.MyAccount.UpdateIdentity(my, delegate(Request aRequest) {
            if (aRequest.HasError()) {
                aCallback(false, LocalizedErrorMessage(aRequest));
            } else {
                aCallback(true, null);
            }
        });
    }

    /// <summary>
    /// Logs out and logs in again with the old password, so the password is checked before the new
    /// one is set. The login replaces loginCallback and renames the GameObject. On a failed login
    /// aCallback reports the error.
    /// </summary>
    public void AccountChangePassword(string anOldPassword, string aNewPassword, Callback aCallback) {
        // The username is captured before Logout so the re-login below can use it.
        string username = Client.Instance.MyAccount.Identity.UserName;
        Client.Instance.Logout();
        AccountLogin(username, anOldPassword, delegate(bool aSuccess, string anError) {
            if (aSuccess) {
                Client.Instance.MyAccount.SetPassword(aNewPassword, delegate(Request aRequest) {
                    if (aRequest.HasError()) {
                        aCallback(false, LocalizedErrorMessage(aRequest));
                    } else {
                        aCallback(true, null);
                    }
                });
            } else {
                Client.Instance.Logger.Error("Cannot change password" + anError);
                aCallback(false, anError);
            }
        });
    }

    public void AccountNewPassword(string aNewPassword, Callback aCallback) {
        Client.Instance.MyAccount.SetPassword(aNewPassword, delegate(Request aRequest) {
            if (aRequest.HasError()) {
                aCallback(false, LocalizedErrorMessage(aRequest));
            } else {
                aCallback(true, null);
            }
        });
    }

    /// <summary>
    /// Chains three requests: create the account, set its email, then store okToEmail in the
    /// account's data. If the first or second request fails, the chain stops there and that
    /// request's message is reported.
    /// </summary>
    public void AccountCreate(string aUsername, string aPassword, string anEmail, bool okToEmail, Callback aCallback) {
        Client client = Client.Instance;
        client.Account.CreateAccount(aUsername, aPassword, delegate(Account account, Request aRequest1) {
            if (aRequest1.HasError()) {
                client.Logger.Error("Could not create account " + aUsername);
                aCallback(false, LocalizedErrorMessage(aRequest1));
            } else {
                Identity my = client.MyAccount.Identity;
                my.Email = anEmail;
                client.MyAccount.UpdateIdentity(my, delegate(Request aRequest2) {
                    if (aRequest2.HasError()) {
                        client.Logger.Error("Could not update " + aUsername);
                        aCallback(false, LocalizedErrorMessage(aRequest2));
                    } else {
                        // Commands collects field writes keyed by dotted path. Here a single write
                        // puts the okToEmail flag under the account's data.
                        Commands commands = new Commands();
                        commands.SetValue("data.okToEmail", okToEmail);
                        account.Update(commands, delegate(Request aRequest3) {
                                aCallback(true, null);
                        });
                    }
                });
            }
        });
    }

    /// <summary>
    /// Startup authenticates, and HandleAccountLogin finishes the call. The GameObject is renamed
    /// at once, before the outcome is known, and AccountLogout sets the name back.
    /// </summary>
    public void AccountLogin(string aUsername, string aPassword, Callback aCallback) {
        loginCallback = aCallback;
        Client.Instance.Startup(new HydraAuth(aUsername, aPassword), Client.StartupData.DEFAULT, HandleAccountLogin);
        this.gameObject.name = "AsyncHydra (" + aUsername + ")";
    }

    public void AccountLogout() {
        this.gameObject.name = "AsyncHydra";
        Client.Instance.Logout();
    }

    /// <summary>
    /// Asks the server to send a recovery code to anEmail. The request's error state alone decides
    /// the callback.
    /// </summary>
    public void AccountRecoveryRequestCode(string anEmail, Callback aCallback) {
        Client.Instance.Account.RecoverAccount(anEmail, delegate(Request aRequest) {
            if (aRequest.HasError()) {
                aCallback(false, LocalizedErrorMessage(aRequest));
            } else {
                aCallback(true, null);
            }
        });
    }

    /// <summary>
    /// Signs in with the emailed code through Startup but answers the caller directly instead of
    /// going through HandleAccountLogin. As a result no auth server event is raised and
    /// loginCallback is left unchanged.
    /// </summary>
    public void AccountRecoveryWithCode(string anEmail, string aCode, Callback aCallback) {
        Client.Instance.Startup(new RecoveryAuth(anEmail, aCode), Client.StartupData.DEFAULT, delegate(Request aRequest) {
            if (aRequest.HasError()) {
                aCallback(false, LocalizedErrorMessage(aRequest));
            } else {
                aCallback(true, null);
            }
        });
    }

    /// <summary>
    /// Copies a game file into &lt;account id&gt;/&lt;cache folder&gt;/ and returns that relative
    /// path, creating both folders first. For account 42, file G and TurnFolder, the result is
    /// 42/cache-turn/G. The Send methods resolve this path under Application.persistentDataPath.
    /// </summary>
    private static string CopyToCache(string aFileName, string aCacheName) {
        string myID = Client.Instance.MyAccount.Id;
        zaldatro.Utilities.MakeDirectory(myID);
        aCacheName = System.IO.Path.Combine(myID, aCacheName);
        zaldatro.Utilities.MakeDirectory(aCacheName);
        string newName = System.IO.Path.Combine(aCacheName, aFileName);
        zaldatro.Utilities.CopyFile(aFileName, newName);
        return newName;
    }

    /// <summary>
    /// Returns an empty string while the client isn't initialized. SendCachedStart compares this
    /// value with AlphaPlayerID to pick a faction.
    /// </summary>
    public string CurrentUsername() {
        if (Client.Instance.IsInitialized) {
            Identity my = Client.Instance.MyAccount.Identity;
            return my.UserName;
        } else {
            return string.Empty;
        }
    }

    public string CurrentEmail() {
        if (Client.Instance.IsInitialized) {
            Identity my = Client.Instance.MyAccount.Identity;
            return my.Email;
        } else {
            return string.Empty;
        }
    }

    /// <summary>
    /// Tags used in this class are auth, completed, invite, update, joined and left. With no
    /// listeners, nothing is logged or raised.
    /// </summary>
    private void DispatchServerUpdateEvent(string aWhat) {
        if (serverEvent != null) {
            Debug.Log("DispatchServerUpdateEvent " + aWhat);
            serverEvent(this, new SSServerEventArgs(aWhat));
        }
    }

    /// <summary>
    /// Startup reply for AccountLogin. The stored callback runs first; then, on success only,
    /// listeners receive the auth tag.
    /// </summary>
    private void HandleAccountLogin(Request aRequest) {
        Client client = Client.Instance;
        if (aRequest.HasError()) {
            client.Logger.Error("Login Failed");
            loginCallback(false, LocalizedErrorMessage(aRequest));
        } else {
            Identity identity = client.MyAccount.Identity;
            Debug.Log("authenticated as " + identity.UserName);
            loginCallback(true, null);
            DispatchServerUpdateEvent("auth");
        }
    }

    private void HandleBroadcastMessageStarted(BroadcastChannel channel, string messageId, string messageText) {
        Debug.Log("HandleBroadcastMessageStarted(\"" + messageId + "\", \"" + messageText + "\")");
    }

    /// <summary>
    /// Logs the completion and raises the completed tag. Like the other match handlers it returns
    /// true.
    /// </summary>
    private bool HandleMatchCompleted(MatchCompleteNotificationArgs args) {
        Match match = args.Match;
        MatchPlayer player = args.Player;

        Debug.Log(match.Name + " completed by " + player.Identity.UserName + ": " + args.Notification);
        DispatchServerUpdateEvent("completed");

        return true;
    }

    /// <summary>
    /// Raises InviteEvent only when someone is listening, and only after SSMatch loads the match
    /// and its data file; a failed load raises nothing. The invite tag goes out immediately, before
    /// that load finishes.
    /// </summary>
    private bool HandleMatchInvited(MatchInviteNotificationArgs args) {
        if (inviteEvent != null) {
            SSMatch.LoadMatchAndData(args.Match.Id, delegate(bool aSuccess, string anError, SSMatch aMatch, string aFileName) {
                if (aSuccess) {
                    inviteEvent(this, new SSMatchEventArgs(aMatch, aFileName, "invite"));
                }
            });
        }
        // don't break the updates being sent
        DispatchServerUpdateEvent("invite");
        return true;
    }

    /// <summary>
    /// Same pattern as invites: MatchEvent waits for the match and data load, while the update tag
    /// is raised at once.
    /// </summary>
    private bool HandleMatchUpdated(MatchUpdateNotificationArgs args) {
        Debug.Log(args.Match.Name + " updated by " + args.Player.Identity.UserName + ": " + args.Notification);
        if (matchEvent != null) {
            SSMatch.LoadMatchAndData(args.Match.Id, delegate(bool aSuccess, string anError, SSMatch aMatch, string aFileName) {
                if (aSuccess) {
                    matchEvent(this, new SSMatchEventArgs(aMatch, aFileName, "update"));
                }
            });
        }
        // don't break the updates being sent
        DispatchServerUpdateEvent("update");
        return true;
    }

    private bool HandlePlayerJoinedMatch(MatchPlayerNotificationArgs arg) {
        // Skips the player's own joins by comparing the player ID with the account ID, so this
        // device's own join is not echoed back as a server update.
        if (arg.Player.Id != Client.Instance.MyAccount.Id) {
            DispatchServerUpdateEvent("joined");
        } else {
            Debug.Log("Ignoring self-join");
        }
        return true;
    }

    /// <summary>
    /// Every leave, including the player's own, raises the left tag.
    /// </summary>
    private bool HandlePlayerLeftMatch(MatchPlayerNotificationArgs args) {
        Debug.Log(args.Match.Name + " left by " + args.Player.Identity.UserName);
        DispatchServerUpdateEvent("left");
        return true;
    }

    /// <summary>
    /// Runs on SdkStarted. With a logged-in account it starts the cache retry pass and raises auth;
    /// in either case it then subscribes the five match handlers to the client's match
    /// notifications.
    /// </summary>
    public void HandleSdkStarted(object sender, EventArgs e) {
        Client client = Client.Instance;
        if (client.IsInitialized) {
            Identity identity = client.MyAccount.Identity;
            Debug.Log("HandleSdkStarted authenticated as " + identity.UserName);
            StartSendCachedPosts();
            DispatchServerUpdateEvent("auth");
        } else {
            Debug.LogWarning("Unable to authenticate");
        }

        client.Match.Completed += new Func<MatchCompleteNotificationArgs, bool>(HandleMatchCompleted);
        client.Match.Invited += new Func<MatchInviteNotificationArgs, bool>(HandleMatchInvited);
        client.Match.PlayerJoined += new Func<MatchPlayerNotificationArgs, bool>(HandlePlayerJoinedMatch);
        client.Match.PlayerLeft += new Func<MatchPlayerNotificationArgs, bool>(HandlePlayerLeftMatch);
        client.Match.Updated += new Func<MatchUpdateNotificationArgs, bool>(HandleMatchUpdated);
    }

    public bool IsAuthenticated() {
        return Client.Instance.IsInitialized;
    }

    /// <summary>
    /// Per-account folder under persistentDataPath. The cache folders sit inside it, matching the
    /// relative paths that CopyToCache returns.
    /// </summary>
    private string LocalPlayerPath {
        get {
            return System.IO.Path.Combine(Application.persistentDataPath, Client.Instance.MyAccount.Id); 
        }
    }

    /// <summary>
    /// Passes the server's message through unchanged; every account callback's error text comes
    /// from here.
    /// </summary>
    public string LocalizedErrorMessage(Request aRequest) {
        return aRequest.ErrorMessage;
    }

    /// <summary>
    /// Before queuing the quit, deletes any cached turn for this match so a later retry pass won't
    /// post that turn. The file is found only if it was named &lt;match
    /// ID&gt;.&lt;Game.FileExtension&gt;.
    /// </summary>
    public void PostQuit(string aMatchID, string aFileName, GameState aState) {
        RemoveFromCache(aMatchID, TurnFolder);
        aFileName = CopyToCache(aFileName, QuitFolder); 
        SendCachedQuit(aMatchID, aFileName, aState, true);
    }

    public void PostStart(string aMatchID, string aFileName, GameState aState) {
        // Each Post copies first and sends from the copy. The caller's file is untouched, and a
        // send that fails leaves the copy for SendCachedPosts.
        aFileName = CopyToCache(aFileName, StartFolder);
        SendCachedStart(aMatchID, aFileName, aState);
    }

    public void PostTurn(string aMatchID, string aFileName, GameState aState) {
        aFileName = CopyToCache(aFileName, TurnFolder);
        SendCachedTurn(aMatchID, aFileName, aState, true);
    }

    public void PostVictory(string aMatchID, string aFileName, GameState aState, Formation.FactionType aWinningFaction) {
        aFileName = CopyToCache(aFileName, VictoryFolder);
        SendCachedVictory(aMatchID, aFileName, aState, true);
    }

    /// <summary>
    /// Builds persistentDataPath/&lt;account id&gt;/&lt;cache&gt;/&lt;match
    /// ID&gt;.&lt;extension&gt;; if that file doesn't exist, the method does nothing.
    /// </summary>
    private void RemoveFromCache(string aMatchID, string aCache) {
        string cachePath = System.IO.Path.Combine(LocalPlayerPath, aCache);
        string fileName = System.IO.Path.Combine(cachePath, aMatchID + "." + Game.FileExtension);
        if (System.IO.File.Exists(fileName)) {
            System.IO.File.Delete(fileName);
        }
    }

    /// <summary>
    /// Walks the cache folders in this order: turn, quit, victory, start. Each file is resumed into
    /// a Game to recover its match ID and state, then handed to the matching Send method. A file
    /// that fails to load is logged and skipped, and it stays on disk. The sends are started but
    /// not awaited.
    /// </summary>
    private IEnumerator SendCachedPosts() {
        // Points FileIO at zaldatro.Utilities.ReadFileText before the ResumeGame calls below read
        // any cached file.
        FileIO.Instance.ReadFileMethod = new FileIO.ReadFileCallback(zaldatro.Utilities.ReadFileText);
        string dirName;
        System.IO.DirectoryInfo dirInfo;
        dirName = System.IO.Path.Combine(LocalPlayerPath, TurnFolder);
        if (System.IO.Directory.Exists(dirName)) {
            dirInfo = new System.IO.DirectoryInfo(dirName);
            // Only files with the game's extension are taken. With three cached turns, the loop
            // starts three sends and pauses about 0.6 s in total.
            System.IO.FileInfo[] files = dirInfo.GetFiles("*." + Game.FileExtension);
            foreach (System.IO.FileInfo fileInfo in files) {
                try {
                    string cacheFileName = System.IO.Path.Combine(TurnFolder, fileInfo.Name);
                    // Rebuilds the same account-relative path that CopyToCache returned, for
                    // example 42/cache-turn/G.
                    string userFileName = System.IO.Path.Combine(Client.Instance.MyAccount.Id, cacheFileName);
                    Game game = new Game();
                    game.ResumeGame(userFileName);
                    Debug.Log("SendCachedPosts about to send " + game.State.Meta.MatchName + ", " + userFileName);
                    SendCachedTurn(game.State.Meta.MatchID, userFileName, game.State, false);
                } catch (System.Exception e) {
                    Debug.Log("Unable to load " + fileInfo.Name + ", " + e);
                }
                // The pause sits outside the try because C# forbids yield return inside a try
                // block that has a catch. It still runs after a file that failed to load.
                yield return new WaitForSeconds(0.2f);
            }
        }

        dirName = System.IO.Path.Combine(LocalPlayerPath, QuitFolder);
        if (System.IO.Directory.Exists(dirName)) {
            dirInfo = new System.IO.DirectoryInfo(dirName);
            System.IO.FileInfo[] files = dirInfo.GetFiles("*." + Game.FileExtension);
            foreach (System.IO.FileInfo fileInfo in files) {
                try {
                    string cacheFileName = System.IO.Path.Combine(QuitFolder, fileInfo.Name);
                    string userFileName = System.IO.Path.Combine(Client.Instance.MyAccount.Id, cacheFileName);
                    Game game = new Game();
                    game.ResumeGame(userFileName);
                    Debug.Log("SendCachedPosts about to send " + game.State.Meta.MatchName + ", " + cacheFileName);
                    SendCachedQuit(game.State.Meta.MatchID, userFileName, game.State, false);
                } catch (System.Exception e) {
                    Debug.Log("Unable to load " + fileInfo.Name + ", " + e);
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        dirName = System.IO.Path.Combine(LocalPlayerPath, VictoryFolder);
        if (System.IO.Directory.Exists(dirName)) {
            dirInfo = new System.IO.DirectoryInfo(dirName);
            System.IO.FileInfo[] files = dirInfo.GetFiles("*." + Game.FileExtension);
            foreach (System.IO.FileInfo fileInfo in files) {
                try {
                    string cacheFileName = System.IO.Path.Combine(VictoryFolder, fileInfo.Name);
                    string userFileName = System.IO.Path.Combine(Client.Instance.MyAccount.Id, cacheFileName);
                    Game game = new Game();
                    game.ResumeGame(userFileName);
                    Debug.Log("SendCachedPosts about to send " + game.State.Meta.MatchName + ", " + cacheFileName);
                    SendCachedVictory(game.State.Meta.MatchID, userFileName, game.State, false);
                } catch (System.Exception e) {
                    Debug.Log("Unable to load " + fileInfo.Name + ", " + e);
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        // Start files are handled last, after turns, quits and victories.
        dirName = System.IO.Path.Combine(LocalPlayerPath, StartFolder);
        if (System.IO.Directory.Exists(dirName)) {
            dirInfo = new System.IO.DirectoryInfo(dirName);
            System.IO.FileInfo[] files = dirInfo.GetFiles("*." + Game.FileExtension);
            foreach (System.IO.FileInfo fileInfo in files) {
                try {
                    string cacheFileName = System.IO.Path.Combine(StartFolder, fileInfo.Name);
                    string userFileName = System.IO.Path.Combine(Client.Instance.MyAccount.Id, cacheFileName);
                    Game game = new Game();
                    game.ResumeGame(userFileName);
                    Debug.Log("SendCachedPosts about to send " + game.State.Meta.MatchName + ", " + cacheFileName);
                    SendCachedStart(game.State.Meta.MatchID, userFileName, game.State);
                } catch (System.Exception e) {
                    Debug.Log("Unable to load " + fileInfo.Name + ", " + e);
                }
                yield return new WaitForSeconds(0.2f);
            }
        }
    }

    /// <summary>
    /// Loads the match, leaves it on the server, and deletes the cached copy once the leave
    /// succeeds. A failed match load or failed leave keeps the file for the next retry pass.
    /// </summary>
    private void SendCachedQuit(string aMatchID, string aFileName, GameState aState, bool aReportError) {
        string savedFileName = System.IO.Path.Combine(Application.persistentDataPath, aFileName);
        SSMatch.LoadMatch(aMatchID, delegate(bool aSuccess, string anError, SSMatch aMatch) {
            if (aSuccess) {
                aMatch.HydraMatch.Leave(delegate(Request req) {
                    if (req.HasError()) {
                        Debug.LogError("Unable to leave " + req.ErrorMessage);
                    } else {
                        Debug.Log("Left " + aMatch.Name);
                        System.IO.File.Delete(savedFileName);
                    }
                }); 
            } else {
                Debug.LogWarning("SendCachedQuit unable to load: " + anError);
            }
        });
    }
    
    /// <summary>
    /// Writes the opening match data for a new match: battle, scenario, turn count, device,
    /// summary, both players' factions and the saved game. The cached file is deleted only when the
    /// update succeeds. If the file is missing, an error is logged and nothing is sent.
    /// </summary>
    private void SendCachedStart(string aMatchID, string aFileName, GameState aState) {
        string savedFileName = System.IO.Path.Combine(Application.persistentDataPath, aFileName);
        if (System.IO.File.Exists(savedFileName)) {
            SSMatch.LoadMatch(aMatchID, delegate(bool aSuccess, string anError, SSMatch aMatch) {
                if (aSuccess) {

                    Commands commands = new Commands();
                    commands.SetValue("data.battle", aState.Meta.BattleName);
                    commands.SetValue("data.scenario", aState.Meta.ScenarioName);
                    commands.SetValue("data.scenarioFileName", aState.Meta.ScenarioFile);
                    // Turns start at 0; SendCachedTurn adds 1 for each posted turn.
                    commands.SetValue("data.turns", 0);
                    commands.SetValue("data." + aMatch.LocalPlayerData + "device", UnityEngine.SystemInfo.deviceModel);
                    // One player means nobody has joined yet. A count of 1 gives "Waiting for an
                    // opponent", and any other count gives "Waiting for first move".
                    if (aMatch.HydraMatch.Players.Count == 1) {
                        commands.SetValue("data.summary", "Waiting for an opponent\nStarted by " + aMatch.LocalPlayerName);
                    } else {
                        commands.SetValue("data.summary", "Waiting for first move\nStarted by " + aMatch.LocalPlayerName);
                    }
                    string tag = "data." + aMatch.LocalPlayerData;
                    string faction;
                    // The alpha player plays USA. If AlphaPlayerID equals this user's name, the
                    // local side is USA; otherwise it is CSA.
                    if (aState.Meta.AlphaPlayerID == CurrentUsername()) {
                        faction = "USA";
                    } else {
                        faction = "CSA";
                    }
                    commands.SetValue(tag + "faction", faction);
                    commands.SetValue(tag + "actionCount", aState.ActionCount);
                    commands.SetValue(tag + "factionToMove", Formation.FactionToString(aState.ActiveFaction));
                    // Switches to the remote player's data prefix so the opponent's faction, the
                    // opposite of the local one, is written too.
                    tag = "data." + aMatch.RemotePlayerData;
                    Formation.FactionType opponent = Formation.FactionOpposedTo(Formation.FactionFromString(faction));
                    commands.SetValue(tag + "faction", Formation.FactionToString(opponent));

                    // The whole saved game text goes into the local player's match-data field.
                    string persisted = System.IO.File.ReadAllText(savedFileName);
                    Debug.Log("persisted game is " + persisted.Length + " bytes, saving in " + aMatch.LocalPlayerMatchData);
                    commands.SetValue("data." + aMatch.LocalPlayerMatchData, persisted);
                    List<MatchPlayer> forPlayers = new List<MatchPlayer>();
                    forPlayers.Add(aMatch.LocalPlayer);
                    // No notification is sent, so posting a start does not alert the other
                    // players.
                    MatchNotification notification = MatchNotification.None;
                    aMatch.HydraMatch.Update(commands, null, forPlayers, notification, delegate(Request req) {
                        if (req.HasError()) {
                            Debug.LogError("SendCachedStart unable to update " + req.ErrorMessage);
                        } else {
                            Debug.Log("SendCachedStart updated " + aMatch.Name);
                            System.IO.File.Delete(savedFileName);
                        }
                    });
                } else {
                    Debug.LogWarning("SendCachedStart unable to load " + aMatchID + ": " + anError);
                }
            });
        } else {
            Debug.LogError("SendCachedStart could not open " + savedFileName);
        }
    }

    /// <summary>
    /// Posts a turn. It raises the server-side turns counter by 1, refreshes the summary, faction,
    /// action count and side to move, and stores the saved game in the local player's match data.
    /// Every player except the sender gets a post-turn notification. If the file is missing, an
    /// error is logged and nothing is sent.
    /// </summary>
    private void SendCachedTurn(string aMatchID, string aFileName, GameState aState, bool aReportError) {
        string savedFileName = System.IO.Path.Combine(Application.persistentDataPath, aFileName);
        if (System.IO.File.Exists(savedFileName)) {
            SSMatch.LoadMatch(aMatchID, delegate(bool aSuccess, string anError, SSMatch aMatch) {
                if (aSuccess) {

                    Commands commands = new Commands();
                    // IncValue asks the server to add 1 to data.turns instead of sending an
                    // absolute count.
                    commands.IncValue("data.turns", 1);
                    commands.SetValue("data." + aMatch.LocalPlayerData + "device", UnityEngine.SystemInfo.deviceModel);
                    commands.SetValue("data.summary", aState.Summary + "\nPostTurn by " + aMatch.LocalPlayerName);
                    string tag = "data." + aMatch.LocalPlayerData;
                    // Here the faction comes from the loaded match, whereas SendCachedStart worked
                    // it out from AlphaPlayerID.
                    commands.SetValue(tag + "faction", aMatch.LocalFaction);
                    commands.SetValue(tag + "actionCount", aState.ActionCount);
                    commands.SetValue(tag + "factionToMove", Formation.FactionToString(aState.ActiveFaction));

                    string persisted = System.IO.File.ReadAllText(savedFileName);
                    Debug.Log("persisted game is " + persisted.Length + " bytes, saving in " + aMatch.LocalPlayerMatchData);
                    commands.SetValue("data." + aMatch.LocalPlayerMatchData, persisted);
                    commands.RemoveValue("data.matchDataSize");
                    List<MatchPlayer> forPlayers = new List<MatchPlayer>();
                    forPlayers.Add(aMatch.LocalPlayer);
                    MatchNotification notification = MatchNotification.ToEveryoneButMe("post-turn");
                    aMatch.HydraMatch.Update(commands, null, forPlayers, notification, delegate(Request req) {
                        if (req.HasError()) { 
                            Debug.LogError("Unable to update " + req.ErrorMessage);
                        } else {
                            Debug.Log("SendCachedTurn Updated " + aMatch.Name);
                            System.IO.File.Delete(savedFileName);
                        }
                    }); 
                } else {
                    Debug.LogWarning("SendCachedTurn unable to load " + aMatchID + ": " + anError);
                }
            });
        } else {
            Debug.LogError("SendCachedTurn could not open " + savedFileName);
        }
    }

    private void SendCachedVictory(string aMatchID, string aFileName, GameState aState, bool aReportError) {
        string savedFileName = System.IO.Path.Combine(Application.persistentDataPath, aFileName);
    }
    
    /// <summary>
    /// Public entry point to the retry pass. It runs as a coroutine on this component, so it stops
    /// if the GameObject is deactivated or destroyed.
    /// </summary>
    public void StartSendCachedPosts() {
        StartCoroutine(SendCachedPosts());
    }

    /// <summary>
    /// Three outcomes: a request error reports the server's message, Result true reports success,
    /// and Result false reports obj.Message.
    /// </summary>
    public void UsernameCheck(string aUsername, Callback aCallback) {
        Client client = Client.Instance;
        client.Account.CheckUsername(aUsername, delegate(CheckUsernameResponse obj, Request aRequest) {
            if (aRequest.HasError()) {
                client.Logger.Error("Could not look up username");
                aCallback.Invoke(false, LocalizedErrorMessage(aRequest));
            } else {
                if (obj.Result) {
                    aCallback.Invoke(true, null);
                } else {
                    client.Logger.Info("username issue");
                    aCallback(false, obj.Message);
                }
            }
        });
    }

    /// <summary>
    /// Activates the child named Hydra before looking up SSCore, because GetComponentInChildren
    /// skips inactive objects by default; a missing child makes Find return null and throws here.
    /// Subscribing to SdkStarted is what later wires the match handlers and starts the retry pass.
    /// </summary>
    private void Start() {

        if (Client.Instance.IsInitialized) {
            Identity my = Client.Instance.MyAccount.Identity;
            Debug.Log("authenticated at startup as " + my.UserName);
        }

        GameObject hydraGameObject = transform.Find("Hydra").gameObject;
        hydraGameObject.SetActive(true);
        Core = gameObject.GetComponentInChildren<SSCore>();
        Core.SdkStarted += HandleSdkStarted;
        Client.Instance.BroadcastNotifications.MessageStarted += HandleBroadcastMessageStarted;
    }
}
