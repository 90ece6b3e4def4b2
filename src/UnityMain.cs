/*
 * Runs a turn-based game with its logic on a background "Game" thread, while Unity's main thread,
 * in Update, plays the controller's queued events as timed coroutines, answers queries and passes
 * user input across. Code that wants input calls RequestInputSelection and then GetInputSelection,
 * which can block on an AutoResetEvent until SetInputSelection queues an InputSelection from the
 * UI. For online matches, Update polls the PBEM server every serverRefreshRate seconds while
 * waiting, PostDownloadGame replays the opponent's recorded events through ReplayEvents, and
 * Upload sends StateMP whenever UploadCheck is set. Start must run before the static input and
 * thread members are used, because it creates the lock, the queue and the wait handle they share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using System;
using veltatia;


public class UnityMain : MonoBehaviour
{
	/// <summary>
	/// Kinds of input that can be requested or supplied; Invalyd means no type is currently
	/// requested, and Any makes GetInputSelection accept whichever type arrives first.
	/// </summary>
	public enum InputSelectionType
	{
		Invalyd=0,
		Unit,
		Hex,
		Boolean,
		Commit,
		Continue,
		Undo,
		Quit,
		Any,
		Async,
	}

	/// <summary>
	/// Pairs a selected value with its type; SetInputSelection queues these and GetInputSelection
	/// hands one back to the waiting game code.
	/// </summary>
	public class InputSelection
	{
		private InputSelectionType type_;
		private object value_ = null;

		public InputSelection (object value, InputSelectionType type) {
			value_ = value;
			type_ = type;
		}

		public InputSelectionType SelectedType
		{
			get { return type_; }
		}

		public object SelectedValue
		{
			get { return value_; }
		}

		override public string ToString()
		{
			return "InputSelection " + value_ + " " + type_;
		}
	}

    /// <summary>
    /// Set in Awake; the static helpers SavedGame, KillGameThread and Autosave dereference it, so
    /// they need a live instance.
    /// </summary>
    private static UnityMain _instance;

    /// <summary>
    /// Filled from the inspector field setMapper when a game starts, and given the new game.
    /// </summary>
    public static Mapper mapper = null;
    public Mapper setMapper;
    public GameController gameController = null;
    public veltatia.Game game = null;
    public veltatia.SSMatch match = null;
    /// <summary>
    /// Name passed to game.SaveGame by RunSave; SavedGame empties it when it returns true.
    /// </summary>
    public static string SetSaveName = "kiki";
    private GameSetup gameSetup = null;

    /// <summary>
    /// When true, Update calls RunSave on the main thread under gameLocker, and RunSave sets it
    /// back to false.
    /// </summary>
    public static bool SetRequestSave = false;
    public static bool IsMPGame = false;



    private static PBEM pbem;
	/// <summary>
	/// Update resets this on every frame it is not polling, so the first poll comes a full
	/// serverRefreshRate seconds after waiting begins.
	/// </summary>
	public static float LastTimeForMpUpdate;
	public static bool IsWaitingForMP;
    /// <summary>
    /// Once true, UploadCheck can no longer be switched on, polling stops, and PostDownloadGame
    /// drops downloaded games.
    /// </summary>
    public static bool NoMoreUploadsWeHaveAWinner;
    public static veltatia.Formation.FactionType MPWinner;
    private static int pbemGameID = -1;
    /// <summary>
    /// Seconds between server polls, e.g. 6 means at most one ping every six seconds while waiting
    /// for the opponent.
    /// </summary>
    private static float serverRefreshRate = 6f;


	private static Thread gameThread = null;
	private static Thread mainThread = null;
	private static Thread saveThread = null;

    private static bool userQuit = false;
    private static bool _uploadCheck = false;
    /// <summary>
    /// Stamped when StartedDownload turns true; Update clears StartedDownload after 15 seconds so
    /// that polling can resume if a request never completes.
    /// </summary>
    private static float _downloadRequestTimestamp;
    private static bool _startedDownload;

    /// <summary>
    /// Guards creation of the game thread, the per-frame event and query work in Update, and
    /// gameController.Quit.
    /// </summary>
    private static object gameLocker;
    /// <summary>
    /// Filled on the main thread by SetInputSelection and drained by GetInputSelection; both lock
    /// on the queue itself.
    /// </summary>
    private static Queue<InputSelection> inputSelectionQueue;
    /// <summary>
    /// Set by SetInputSelection to wake one blocked GetInputSelection, after which it resets
    /// itself; RequestInputSelection resets it so a signal left from an earlier request cannot
    /// release the next wait.
    /// </summary>
    private static AutoResetEvent waitingOnInput;
    /// <summary>
    /// When this is Continue, Update makes a non-blocking GetInputSelection each frame to consume
    /// the Continue selection.
    /// </summary>
    private static InputSelectionType inputTypeRequested;
    private static bool inputRequested;
    /// <summary>
    /// True while a PlayEvents or ReplayEvents coroutine is running; Update then starts no other
    /// events and answers no queries, and SavedGame returns false.
    /// </summary>
    private bool runningEvents;

    public static TutorialController tutorialController;
    /// <summary>
    /// CurrentStateType and CurrentQueryType are copied from the game each active frame, and
    /// StartSpitting is copied into it.
    /// </summary>
    public string CurrentStateType;
    public string CurrentQueryType;
    public bool StartSpitting;

	public static Thread MainThread {
		get { return mainThread; }
	}

	public static bool UserQuit {
		get { return userQuit; }
	}

    /// <summary>
    /// Turning the flag on is ignored unless this is a multiplayer game without a winner; turning
    /// it off always works, so in single-player games Update never calls Upload.
    /// </summary>
    public static bool UploadCheck {
        get { return _uploadCheck; }
        set {
            if (value && (NoMoreUploadsWeHaveAWinner || !IsMPGame)) { 
                return;
            }
            _uploadCheck = value;
        }
    }

    public static UnityMain Instance {
        get{
            return _instance;
        }
    }

    public static bool InputRequested {
        get { return inputRequested; }
        set { inputRequested = value; }
    }

    /// <summary>
    /// Setting it to true also records the time, which starts the 15-second timeout checked in
    /// Update.
    /// </summary>
    public static bool StartedDownload {
        get { return _startedDownload; }
        private set {
            _startedDownload = value;
            if (value) {
                _downloadRequestTimestamp = Time.realtimeSinceStartup;
            }
        }
    }

	/// <summary>
	/// Static fields outlive scene loads, so the online flags are reset here before the scene
	/// starts.
	/// </summary>
	void Awake(){
	    MPWinner = veltatia.Formation.FactionType.Neutral;
        _instance = this;

		pbem = new PBEM(ApiUrl.GAME_ID);
	    NoMoreUploadsWeHaveAWinner = false;

		IsWaitingForMP = false;
		ErrorHasBeenSignaled = false;
        UploadCheck = false;
        RunningReplays = false;
        StartedDownload = false;
	}	
	/// <summary>
	/// Starts the download chain: the ping calls ListGames, whose callback PostListGames may call
	/// DownloadGame, whose callback is PostDownloadGame.
	/// </summary>
	private void QueryServerForUpdates() {
		if (NoMoreUploadsWeHaveAWinner) {
			return;
		}
        pbem.PingServer(this.ListGames);
	}

	public static bool ErrorHasBeenSignaled;
	

    private void ListGames()
    {
        if (pbem == null)
            return;

	    // Marked before the request so that Update does not poll again while the list is
	    // outstanding.
	    StartedDownload = true;
        pbem.ListGames(this.PostListGames);
    }	
    /// <summary>
    /// Downloads the listed game whose InstanceID, as a string, equals gameSetup.MatchID and whose
    /// turn player is the current user; e.g. InstanceID 42 matches MatchID "42". If none matches,
    /// StartedDownload is cleared so polling continues.
    /// </summary>
    private void PostListGames(int errorCode, List<PBEMGame> aMatches)
    {
        bool found = false;
        foreach (PBEMGame ssm in aMatches)
        {
	        if (Convert.ToString(ssm.InstanceID) == this.gameSetup.MatchID && ssm.TurnPlayer == pbem.CurrentUser)
            {
                found = true;
				if (ssm.TurnPlayer == pbem.CurrentUser) {
					pbem.DownloadGame(ssm, this.PostDownloadGame);
				}
		   }
        }
	    if (!found)
	    {
			StartedDownload = false;
	    }
    }
    
	/// <summary>
	/// Drops the result if a winner is already known, a replay is running, the request timed out or
	/// the game is no longer waiting. Otherwise it replays the downloaded event queue on the
	/// existing game thread (reloadGameThread false), records any winner, marks a finished game
	/// viewed and ends the wait.
	/// </summary>
	private void PostDownloadGame(PBEMGameFile gameFile) {
		
		if (NoMoreUploadsWeHaveAWinner || RunningReplays || !StartedDownload || !IsWaitingForMP) {
			if (RunningReplays)
				Debug.LogError("Trying to reload game during replays");
			if (!StartedDownload)
				Debug.LogError("Very late game request completed.");
			if (!IsWaitingForMP)
				Debug.LogError("Game request completed while not waiting for anything.");
            return;
        }
        BoardSceneController.EnableMainMenu(false);	
	    veltatia.GameState loadedState = JSONClass.LoadJSON(gameFile.Data);
        Queue<GameController.EventRecord> queue = loadedState.EventQueueMP();
        // RunEventsReplay only starts the coroutine, which runs up to its first 0.3-second wait,
        // so the lines below run before the downloaded events are invoked.
        RunEventsReplay(queue, false);
		if (game.State == null) {
				Debug.LogError("Error: Game state is null after replays.");
				return;
		}
		 if (gameFile.GameOver) {
				// The server's WinningSide integer is cast straight to a FactionType value.
				game.State.WinnerFaction = (veltatia.Formation.FactionType)gameFile.WinningSide;
	        	MPWinner = game.State.WinnerFaction;
		}

		if (game.State.WinnerFaction != Formation.FactionType.Neutral ) {
			NoMoreUploadsWeHaveAWinner = true;
			Debug.LogError("WE HAVE A WINNER ******"+game.State.WinnerFaction);
			if (gameFile.GameOver) {
	            // A new PBEM instance, not the static one, sends the mark-viewed request;
	            // PostMarkGameViewed receives its result.
	            PBEM pbem = new PBEM(ApiUrl.GAME_ID);
                MultiplayerEvents.RequestSent("Mark");
				pbem.MarkGameViewed(gameFile.InstanceID, this.PostMarkGameViewed, 1);
			}
		}

        IsWaitingForMP = false;
        game.State.Phase.Phase = PhaseType.CombatInitiative;
        MultiplayerEvents.RequestCallback(0);//done last
     	StartedDownload = false;
	}

    /// <summary>
    /// Interrupt makes a game thread blocked in a wait, sleep or join throw
    /// ThreadInterruptedException, which RunGame catches and ends on.
    /// </summary>
    public void OnDisable()
    {
        if (null != gameThread)
        {
            gameThread.Interrupt();
            gameThread = null;
        }
    }

    public void OnDestroy()
    {
        if (null != gameThread)
        {
            gameThread.Interrupt();
            gameThread = null;
        }
    }

    public void OnEnable()
    {

    }

	/// <summary>
	/// Reads two damage modifiers from text files one folder above the data path, parsed with
	/// float.Parse under the current culture, e.g. a file holding 1.5 sets DamagesModifier to 1.5.
	/// Any exception, such as a missing file, skips the rest of the try block and leaves the
	/// remaining modifiers as they were.
	/// </summary>
	private void Start()
    {
		string streamerText = null;
		string streamerText2 = null;
		try {
            var path = Application.dataPath + "/../CombatModifier.txt";
            var reader = new System.IO.StreamReader(path);
            streamerText = reader.ReadToEnd();
            veltatia.Game.DamagesModifier = float.Parse(streamerText);

            path = Application.dataPath + "/../ApproachModifier.txt";
            reader = new System.IO.StreamReader(path);
            streamerText = reader.ReadToEnd();
            veltatia.Game.ApproachDamageModifier = float.Parse(streamerText);

        } catch (Exception e){
		}
        Debug.LogError("MODIFIER: " + veltatia.Game.DamagesModifier);
		UploadCheck = false;
		TournamentScore.Resigned = false;
		// Start runs on Unity's main thread, so this records it for other code to compare against.
		mainThread = Thread.CurrentThread;
		tutorialController = FindObjectOfType(typeof (TutorialController)) as TutorialController;
		
		// These must exist before any game thread starts, since that thread requests and waits for
		// input through them.
		inputSelectionQueue = new Queue<InputSelection>();
		inputTypeRequested =  InputSelectionType.Invalyd;
		waitingOnInput = new AutoResetEvent (false);
		InputRequested = false;

		gameThread = null;
        gameLocker = new object();

		gameSetup = GameObject.Find ("GameSetup").GetComponent<GameSetup> ();
        match = null;
	     
        // A remote match that is still loading starts no game and no thread here.
        if (gameSetup.MatchID != string.Empty && gameSetup.MatchSetup == MatchSetupType.LoadRemoteMatch)
        {
            Debug.Log("LOADING MATCH " + gameSetup.MatchID);
            return;
        }

        // The saved "Game Type" preference picks the online start path when it equals "Online".
        if (UserPrefs.GetString("Game Type", string.Empty) == "Online")
        {
            StartOnlineFromGameSetup();
        }
        else
        {
            StartFromGameSetup();
        }
    }
    /// <summary>
    /// Builds the game for an online match: restores it from the downloaded JSON when the file
    /// holds more than "{}", otherwise initializes a new USA game. After copying player and battle
    /// data and loading the map, a restored match replays its recorded events, which then start the
    /// game thread, while a new match starts the thread at once.
    /// </summary>
    private void StartOnlineFromGameSetup()
    {
        gameController = gameSetup.CreateGameController();
        IsMPGame = true;
        
        game = new veltatia.Game();
        game.AttachGameController(gameController);
        game.AttachGameView(gameController);
        game.pbemGameFile = gameSetup.pbemGameFile;
 
        if (gameSetup.pbemGameFile.Data != "{}"){
            game.State = JSONClass.LoadJSON(gameSetup.pbemGameFile.Data);
            if (game.State != null && game.State.WinnerFaction != veltatia.Formation.FactionType.Neutral){
				Debug.Log("KIKIKI: "+game.State.WinnerFaction);
			}
            // A state that failed to load ends setup here, before the map, events or thread are
            // started.
            if (game.State == null)
                return;
            game.State.RestorePhaseState = new veltatia.PhaseState(game.State.Phase);
            game.State.Map.SetGameState(game.State);
            game.State.CleanupLoadedGameState();
            game.ResumeGame(gameSetup.SaveFile);
            if (game.State.WinnerFaction != veltatia.Formation.FactionType.Neutral ) {
                NoMoreUploadsWeHaveAWinner = true;
                Debug.LogError("WE HAVE A WINNER from load ****** : " + game.State.WinnerFaction);
                if (gameSetup.pbemGameFile.GameOver) {
                    PBEM pbem = new PBEM(ApiUrl.GAME_ID);
                    MultiplayerEvents.RequestSent("Mark");
                    pbem.MarkGameViewed(gameSetup.pbemGameFile.InstanceID, this.PostMarkGameViewed, 1);
                }
            }
			
            if (!string.IsNullOrEmpty(gameSetup.BattleFile))
            {
                // The map config shares the battle file's name, e.g. "battle1.btl" becomes
                // "battle1.cfg"; Replace changes every ".btl" in the name.
                gameSetup.ConfigFile = gameSetup.BattleFile.Replace(".btl", ".cfg");
            }
        }
        else {
            game.InitializeGame(gameSetup.CreateGameMeta(), Formation.FactionType.USA);
        }

        IPlayer alphaPlayer = gameController.AlphaPlayer;
        IPlayer betaPlayer = gameController.BetaPlayer;
        game.State.Meta.AlphaPlayerType = alphaPlayer.PlayerType();
        // Player IDs are only written for a new match (empty MatchID); a resumed match keeps the
        // IDs in its saved state.
        if (gameSetup.MatchID.Length == 0 ){
            game.State.Meta.AlphaPlayerID = alphaPlayer.PlayerID();
        }
        game.State.Meta.BetaPlayerType = betaPlayer.PlayerType();
        if (gameSetup.MatchID.Length == 0 ){
            game.State.Meta.BetaPlayerID = betaPlayer.PlayerID();
        }
        game.State.Meta.MatchID = gameSetup.MatchID;
        game.State.Meta.MatchName = gameSetup.MatchName;

        if (!string.IsNullOrEmpty(gameSetup.SaveFile))
        {
            game.State.Meta.SaveName = gameSetup.SaveFile;
        }
        
        mapper = setMapper;
        if (null != mapper)
        {
            mapper.Game = game;
        }

        gameSetup.BattleName = game.State.Meta.BattleName;
        gameSetup.BattleFile = game.State.Meta.BattleFile;
        gameSetup.ScenarioName = game.State.Meta.ScenarioName;
        gameSetup.ScenarioFile = game.State.Meta.ScenarioFile;
        if (!string.IsNullOrEmpty(gameSetup.BattleFile))
        {
            gameSetup.ConfigFile = gameSetup.BattleFile.Replace(".btl", ".cfg");
        }
        else
        {
            Debug.LogError("missing BattleFile from " + gameSetup.SaveFile);
        }
        

        mapper.Load(gameSetup.ConfigFile);
        // Unity's Invoke calls the mapper's Refresh method by name 0.2 seconds later, after Load
        // has returned.
        mapper.Invoke("Refresh", 0.2f);

        game.SetEventListener(game);
        game.LoadScenarioMultiplayer();
        BoardSceneController.EnableMainMenu(false);	
        BoardSceneController.EnableSaveButton(false);	
        if (gameSetup.pbemGameFile.Data != "{}"){
            RunEventsReplay(game.State.EventQueueMP());
        }
        else {
            lock (gameLocker)
            {
                // The loop below spins until the thread is alive, so GameIsRunning is true on the
                // next Update; otherwise Update could take its other branch and Join the game
                // thread, blocking the main thread for the whole game.
                gameThread = new Thread(RunGame);
                gameThread.Name = "Game";
                game.NewMultiplayerGame = true;
                gameThread.Start();
                while (!gameThread.IsAlive);
            }
        }

        // Emptying the data stops a later start from restoring this download a second time.
        gameSetup.pbemGameFile.Data = string.Empty;
    }

    /// <summary>
    /// Starts a coroutine that waits ten seconds and then writes the state to the given file again.
    /// </summary>
    public void RetryUpload(GameState state, PBEMGameFile file) {
        StartCoroutine(WaitThenReupload(state, file));
    }

    IEnumerator WaitThenReupload(GameState state, PBEMGameFile file) {
        yield return new WaitForSeconds(10);
        Debug.Log("Retry");
        JSONClass.WriteJSON(state, file);
    }

    /// <summary>
    /// Hands the server's error code to MultiplayerEvents and logs it.
    /// </summary>
    private void PostMarkGameViewed(int errorCode) {
        MultiplayerEvents.RequestCallback(errorCode);
        Debug.LogError("Mark game viewed errorCode: " + errorCode);
    }

    /// <summary>
    /// Builds an offline game, resumed from gameSetup.SaveFile when one is named or newly
    /// initialized as USA otherwise, then loads the map and starts the game thread.
    /// </summary>
    private void StartFromGameSetup()
    {
        gameController = gameSetup.CreateGameController();
        
        game = new veltatia.Game();
        game.AttachGameController(gameController);
        game.AttachGameView(gameController);

        if (!string.IsNullOrEmpty(gameSetup.SaveFile))
        {
            game.ResumeGame(gameSetup.SaveFile);
            
            if (!string.IsNullOrEmpty(gameSetup.BattleFile))
            {
                gameSetup.ConfigFile = gameSetup.BattleFile.Replace(".btl", ".cfg");
            }
            else
            {
                Debug.LogError("missing BattleFile from " + gameSetup.SaveFile);
            }
        }
        else
        {
            game.InitializeGame(gameSetup.CreateGameMeta(), Formation.FactionType.USA);
           
        }

        IPlayer alphaPlayer = gameController.AlphaPlayer;
        IPlayer betaPlayer = gameController.BetaPlayer;
        game.State.Meta.AlphaPlayerType = alphaPlayer.PlayerType();
        if (gameSetup.MatchID.Length == 0 ){
            game.State.Meta.AlphaPlayerID = alphaPlayer.PlayerID();
        }
        game.State.Meta.BetaPlayerType = betaPlayer.PlayerType();
        if (gameSetup.MatchID.Length == 0 ){
            game.State.Meta.BetaPlayerID = betaPlayer.PlayerID();
        }
        game.State.Meta.MatchID = gameSetup.MatchID;
        game.State.Meta.MatchName = gameSetup.MatchName;
        if (!string.IsNullOrEmpty(gameSetup.SaveFile))
        {
            game.State.Meta.SaveName = gameSetup.SaveFile;
        }

        // Runs on both the resumed and the new game, before the mapper gets it.
        game.ResetAdvances();

        mapper = setMapper;
        if (null != mapper)
        {
            mapper.Game = game;
        }

        gameSetup.BattleName = game.State.Meta.BattleName;
        gameSetup.BattleFile = game.State.Meta.BattleFile;
        gameSetup.ScenarioName = game.State.Meta.ScenarioName;
        gameSetup.ScenarioFile = game.State.Meta.ScenarioFile;


        mapper.Load(gameSetup.ConfigFile);

        IsMPGame = false;
        mapper.Invoke("Refresh", 0.2f);
        lock (gameLocker) {
            gameThread = new Thread(RunGame);
            gameThread.Name = "Game";
            gameThread.Start();
            while (!gameThread.IsAlive) ; //wait until game thread has actually started.
        }

    }
    /// <summary>
    /// Returns true only while no events are playing and the current query is selecting a unit or a
    /// hex to move; in that case it also empties SetSaveName. It saves nothing itself.
    /// </summary>
    public static bool SavedGame()
    {

        if (!Instance.runningEvents) {
        if (Instance.game.State.Phase.Query == QueryType.SelectUnitForMove ||
            Instance.game.State.Phase.Query == QueryType.SelectHexForMove)
        {
            SetSaveName = string.Empty;
            return true;
        }
        }
        return false;
    }

    /// <summary>
    /// Ends the game and the online waiting, then runs one Update pass at once; once the thread has
    /// exited, that pass plays the remaining events and joins the thread.
    /// </summary>
    public static void KillGameThread() {
		Instance.game.GameEnded = true;
		Instance.game.IsWaitingForMp = false;
		IsWaitingForMP = false;
		IsMPGame = false;

		Instance.Update();
    }


	/// <summary>
	/// Toggled by the space key; PlayEvents holds before its next event while it is true.
	/// </summary>
	static bool popupShowing = false;
    void Update()
    {
    	// After an error has been signalled, every later frame does nothing.
    	if (ErrorHasBeenSignaled)
			return;

		if (Input.GetKeyDown(KeyCode.Space))
			popupShowing = !popupShowing;

        if (UploadCheck) Upload();

        // While waiting for the opponent in an undecided game, the frame only polls the server, at
        // most once per serverRefreshRate seconds, and does no other work.
        if (IsWaitingForMP && !StartedDownload && game.Victory == VictoryType.StillInProgress)
        {
            if ((Time.realtimeSinceStartup - LastTimeForMpUpdate) < serverRefreshRate) {
                return;
            }
            LastTimeForMpUpdate = Time.realtimeSinceStartup;

            QueryServerForUpdates();
            return;
        }

        if (StartedDownload && (Time.realtimeSinceStartup - _downloadRequestTimestamp) > 15)
        {
            StartedDownload = false;
        }

        LastTimeForMpUpdate = Time.realtimeSinceStartup;
		lock (gameLocker) {
            // With the thread alive, input pending or events playing, the frame plays queued
            // controller events when idle. RunEvents sets runningEvents at once if the queue has
            // events, so queries are answered only when no events started and no input was
            // requested.
            if (GameIsRunning () || InputRequested || runningEvents) {
				if (null != game) {
					CurrentStateType = game.CurrentStateType();
					CurrentQueryType = game.CurrentQueryType();
					game.Startspitting = StartSpitting;
				}
				// A non-blocking read here consumes a Continue selection; selections of other
				// types found in the queue are dropped.
				if (inputTypeRequested == InputSelectionType.Continue) {
					GetInputSelection(false, InputSelectionType.Continue);
				}
                                          		
				if (!InputRequested && !runningEvents) {
					RunEvents (gameController.EventQueue ());
					if (!runningEvents && !InputRequested)
						gameController.AnswerQueries ();
				}
			}
			else if (null != gameThread) {
				RunEvents (gameController.EventQueue ());

				gameThread.Join ();
				gameThread = null;
			}
				
            if (SetRequestSave && saveThread == null) {
                RunSave();    
            }
		}
    }

    /// <summary>
    /// Clearing the flag first makes each request cause exactly one upload; the current Phase and
    /// WinnerFaction are copied from State into StateMP before it is written.
    /// </summary>
    public void Upload() {
        UploadCheck = false;
        
        System.Environment.SetEnvironmentVariable("MONO_REFLECTION_SERIALIZER", "yes");
        GameSetup gameSetup = GameSetup.Instance();
        CheckForStateMPNulls();
        game.StateMP.Phase = game.State.Phase;
		game.StateMP.WinnerFaction = game.State.WinnerFaction;
        JSONClass.UploadTries = 0;
        JSONClass.WriteJSON( game.StateMP, gameSetup.pbemGameFile);
    }
    /// <summary>
    /// Sets a flag that TitleSceneController reads, then loads the "Title" scene.
    /// </summary>
    public static void ReturnToOnlineMenu()
    {
        TitleSceneController.LoadOnlineDirectly = true;
        Application.LoadLevel("Title");
    }

    /// <summary>
    /// Only logs which of game, StateMP, State or their Phase is null; it returns nothing and does
    /// not stop Upload.
    /// </summary>
    private void CheckForStateMPNulls(){
        if (game == null)
            Debug.LogError("Upload game is null");
        else if (game.StateMP == null)
            Debug.LogError("Upload game.StateMP is null");
        else if (game.StateMP.Phase == null)
            Debug.LogError("Upload game.StateMP.Phase is null");

        if (game.State == null){
            Debug.LogError("Upload game.State is null");
        }
        else if (game.State.Phase == null)
            Debug.LogError("Upload game.State.Phase is null");
    }

    /// <summary>
    /// Multiplayer games are never autosaved.
    /// </summary>
    public static void Autosave() {
        if (IsMPGame)
            return;

        Instance.game.SaveGame();
    }
    /// <summary>
    /// Runs on the main thread from Update; clearing SetRequestSave stops Update from saving again
    /// next frame.
    /// </summary>
    private void RunSave() {
        game.SaveGame(UnityMain.SetSaveName);
        UnityMain.SetRequestSave = false;
        saveThread = null;
    }

	/// <summary>
	/// Body of the game thread: an interrupt ends it quietly, any other exception is logged, and
	/// the total running time is logged either way.
	/// </summary>
	private void RunGame() {
		DateTime start = DateTime.Now;
		try {
			userQuit = false;
			game.SetEventListener(game);
			game.RunGame();
        }
       catch (ThreadInterruptedException) {
		} catch (Exception e) {
            Debug.LogException(e);
        }
		TimeSpan ts = DateTime.Now - start;
		Debug.Log ("Total Runtime = " + ts);
	}

	/// <summary>
	/// Only the first request counts: a second one made while input is pending is logged and
	/// ignored, so the earlier type stays in force.
	/// </summary>
	public static void RequestInputSelection(InputSelectionType expectedType) {
		if (!InputRequested) {
			inputTypeRequested = expectedType;
			waitingOnInput.Reset ();
			InputRequested = true;
		} else {
			Debug.LogWarning ("Ignoring Request input type " + inputTypeRequested + " was previously requested");
		}
	}

    public static void DebugLog(string s)
    {
        Debug.Log(s);
    }

	public static InputSelection GetInputSelection() {
		return GetInputSelection (true, InputSelectionType.Any);
	}
	/// <summary>
	/// When blocking and the queue is empty, waits outside the lock so SetInputSelection can
	/// enqueue. It then dequeues entries until one matches, clearing the request and any leftovers;
	/// e.g. Continue requested with queue [Hex, Continue] drops Hex and returns Continue. Returns
	/// null when nothing matches.
	/// </summary>
	public static InputSelection GetInputSelection(bool blocking, InputSelectionType requiredType) {
		if (InputRequested) {

			if (inputSelectionQueue.Count == 0 && blocking)
				waitingOnInput.WaitOne ();

			lock (inputSelectionQueue) {
			while (inputSelectionQueue.Count > 0) {
				InputSelection inputSelection = inputSelectionQueue.Dequeue ();
				if (requiredType == inputSelection.SelectedType || requiredType == InputSelectionType.Any) {
					InputRequested = false;
					inputTypeRequested = InputSelectionType.Invalyd;
                    inputSelectionQueue.Clear();
					return inputSelection; 
				}
			}
			}
			return null;
		} 
		else {
			Debug.LogError ("GetInputSelection called before RequestInputSelection");
			return null;
		}
	}


	/// <summary>
	/// Input that arrives while no request is pending is dropped; otherwise it is queued and the
	/// waiting thread is woken.
	/// </summary>
	public static void SetInputSelection(object selection, InputSelectionType selectionType, bool selectionFromNext = false) {
		if (!InputRequested) {

		        if (selectionType == InputSelectionType.Async)
		        {
		            InputRequested = false;
		        }

		    return;
		}

		InputSelection inputSelection = new InputSelection(selection, selectionType);
		lock (inputSelectionQueue) {
			inputSelectionQueue.Enqueue(inputSelection);
		}
		waitingOnInput.Set ();
		IsSelectionFromNext = selectionFromNext;
	}

	static public void ContinueEvents() {
	}
	
	/// <summary>
	/// Sets userQuit, wakes a game thread waiting for input with a Quit selection and tells the
	/// controller to quit; it returns true in every case.
	/// </summary>
	private bool Quit() {
		userQuit = true;
		if (GameIsRunning()) {
			if (InputRequested) {		
				SetInputSelection(null, InputSelectionType.Quit);
			} 
			lock (gameLocker) {
				gameController.Quit();
			}
		}
		return true;
	}



    /// <summary>
    /// An empty queue starts nothing and leaves runningEvents unchanged.
    /// </summary>
    public void RunEvents(Queue<GameController.EventRecord> events) {
        if (events.Count > 0)
        {
            runningEvents = true;
            StartCoroutine(PlayEvents(events));
        }
    }

    /// <summary>
    /// runningEvents is set even for an empty queue, so Update starts no other events until the
    /// coroutine has finished.
    /// </summary>
    public void RunEventsReplay(Queue<GameController.EventRecord> events, bool reloadGameThread = true) {
        runningEvents = true;
        StartCoroutine(ReplayEvents(events, reloadGameThread));
    }

    /// <summary>
    /// Invokes events one at a time, waiting each one's EventTiming in seconds; retreat events wait
    /// two seconds more. A negative timing requests Continue input, invokes that event and ends the
    /// coroutine, leaving later events in the queue; e.g. timings 0.5, -1, 1 invoke two events and
    /// stop.
    /// </summary>
    public IEnumerator PlayEvents(Queue<GameController.EventRecord> events)
    {
        while (events.Count > 0) {
			while (popupShowing) {
				yield return null;
			}
            GameController.EventRecord next = events.Dequeue();
            if (next.EventArgs is UnitRetreatedEventArgs) {
                next.EventTiming += 2f;
            }

            float eventDelay = next.EventTiming;
            if (eventDelay < 0)
            {
                RequestInputSelection(InputSelectionType.Continue);
            }

            next.Invoke();
            if (eventDelay < 0)
            {
                runningEvents = false;
                yield break;
            }

            yield return new WaitForSeconds(eventDelay);
        }
        // One more frame passes before runningEvents is cleared.
        yield return null;
        runningEvents = false;
    }

	public static bool IsSelectionFromNext;

    public static bool RunningReplays = false;
    
    /// <summary>
    /// Like PlayEvents but without the popup pause: after 0.3 seconds it can start a new game
    /// thread, and it looks up each event's method by FunctionName on its target, including
    /// non-public instance methods, before invoking it. An early stop at a negative timing leaves
    /// RunningReplays true and skips the end screen and the StateMP copy.
    /// </summary>
    public IEnumerator ReplayEvents(Queue<GameController.EventRecord> events, bool reloadGameThread = true)
    {
        RunningReplays = true;
        game.IsWaitingForMp = false;
        yield return new WaitForSeconds(0.3f);
		game.SetEventListener(game);
		
        lock (gameLocker)
        {
            if (reloadGameThread)
            {
                gameThread = new Thread(RunGame);
                gameThread.Name = "Game";
                gameThread.Start();
            }
        }
	    while (events.Count > 0) {
		    GameController.EventRecord next = events.Dequeue();
			if (next.EventArgs is UnitRetreatedEventArgs) {
				next.EventTiming += 2f;
			}
			
		    float eventDelay = next.EventTiming;
		    if (eventDelay < 0) {
		        RequestInputSelection(InputSelectionType.Continue);
		    }

            MethodInfo mtd = next.Object.GetType().GetMethod(next.FunctionName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod);
		    next.Function = mtd;

		    next.Invoke();
		    if (eventDelay < 0) {
		        runningEvents = false;
			    yield break;
		    }
			
		    yield return new WaitForSeconds(eventDelay);
		}
        yield return null;
        runningEvents = false;
        RunningReplays = false;
        if (NoMoreUploadsWeHaveAWinner) {
            BoardSceneController bsc = FindObjectOfType(typeof(BoardSceneController)) as BoardSceneController;
            bsc.ShowEndGameScreen(game.State);
        }
        // StateMP becomes a separate deep copy of the replayed state, which Upload later sends.
        game.StateMP = game.State.DeepCopy();
    }
	
	private void TestFunction() {
		Debug.LogError("test");
	}
	

	/// <summary>
	/// False once the game thread has finished, even before Update has joined it and set the field
	/// to null.
	/// </summary>
	public static bool GameIsRunning() {
		
		return (null != gameThread) && gameThread.IsAlive;
	}
	
	/// <summary>
	/// Quits the game, interrupts the thread and makes the main thread wait until it has exited.
	/// </summary>
	private void OnApplicationQuit() {
		
		if (GameIsRunning()) {
			Quit();
			gameThread.Interrupt();
			gameThread.Join();
		}
	}

}
