/*
 * Holds the settings for the match being set up: files to load, game type, faction, opponent and
 * AI choices. Awake keeps the first GameSetup and destroys the GameObject of any later one.
 * GameType is a short code, for example "pva", whose first character is the USA player and third
 * the CSA player ('p' human, 'r' remote, 'a' AI). The Select methods rewrite that code as the
 * player picks a side and an opponent, and CreateGameController turns it into player objects.
 */
using zaldatro;
using System;
using System.Linq;
using UnityEngine;
using veltatia;

public class GamePlayer
{
    public string Name;
    public int Side;
    public bool Active;
    public bool Viewed;
    public int Awards;
    public int TournamentTimeLeft;
}
public class GameSetup : Singleton {

    private static GameSetup _instance;
    public bool hasInstance = false;

	public string ScenarioFile = String.Empty;
	public string BattleFile = "gettysburg.btl";
    public string ConfigFile = "gettysburg.cfg";
    public string RulesFile = "veltatia.rls";
    public string SaveFile = String.Empty;

	public string GameType;
    public string BattleName = "Gettysburg";

    public PBEMGameFile pbemGameFile = null;

	public string ScenarioName;
	public Formation.FactionType Faction;
    public string OpponentID = String.Empty;
    public string MatchID = String.Empty;
    private string matchName = String.Empty;
    
    public string MatchName
    {
        get { return matchName; }
        set { matchName = value; }
    }
    public MatchSetupType MatchSetup;
    public string AiGeneral = String.Empty;
    public int AiDifficulty;

    /// <summary>
    /// The first instance registers itself in _instance. Any later one destroys its own GameObject
    /// and returns before hasInstance is set, so only the kept copy reports true.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if (_instance != null && _instance != this)
        {
            Destroy(this.gameObject);
            return;
        }
        _instance = this;
        hasInstance = true;
    }
    // Use this for initialization
    void Start ()
    {	    
	}

	// Update is called once per frame
	void Update ()
    {	    
	}

    /// <summary>
    /// Resets the match choices for a new setup. RulesFile goes back to its default, ConfigFile is
    /// emptied and BattleFile is left unchanged; CreateGameMeta later refills empty file names with
    /// defaults.
    /// </summary>
    public void Clear()
    {
        SaveFile = string.Empty;
        ScenarioFile = string.Empty;
        ConfigFile = string.Empty;
        RulesFile = "veltatia.rls";
        GameType = string.Empty;
        BattleName = string.Empty;
        ScenarioName = string.Empty;
        Faction = Formation.FactionType.Neutral;
        OpponentID = string.Empty;
        MatchID = string.Empty;
        MatchName = string.Empty;
        MatchSetup = MatchSetupType.LocalMatch;
        AiGeneral = string.Empty;
    }

	/// <summary>
	/// Fills in default battle, config and rules files where they are empty. It then returns the
	/// battle's scenario whose ScenarioFile matches this one; with no match it falls back to the
	/// first scenario, or null if the battle lists none.
	/// </summary>
	internal GameMeta CreateGameMeta()
	{
        if (String.IsNullOrEmpty(BattleFile))
            BattleFile = "gettysburg.btl";
        if (String.IsNullOrEmpty(ConfigFile))
            ConfigFile = "gettysburg.cfg";
        if (String.IsNullOrEmpty(RulesFile))
            RulesFile = "veltatia.rls";

        var battleMeta = new BattleMeta(BattleFile);
        foreach (GameMeta meta in battleMeta.Scenarios)
            if (meta.ScenarioFile == this.ScenarioFile)
                return meta;
        return battleMeta.Scenarios.FirstOrDefault();
	}

    /// <summary>
    /// For the three-letter codes the first letter picks the USA player and the last the CSA
    /// player, while "mcts" pits the MCTS AI as USA against the standard AI. Any other GameType,
    /// including null or the empty string left by Clear, gets two human players. ScenarioFile must
    /// be set first, as the assert checks.
    /// </summary>
    internal GameController CreateGameController()
    {
        zaldatro.Utilities.DebugAssert(this.ScenarioFile != string.Empty, "No scenario specified");
        GameController gameController = ScriptableObject.CreateInstance<GameController>();
        switch (this.GameType)
        {
            case "pvp":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new HumanPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new HumanPlayer());
                break;
            case "pvr":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new HumanPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new RemotePlayer());
                break;
            case "rvp":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new RemotePlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new HumanPlayer());
                break;
            case "ava":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new AIPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new AIPlayer());
                break;
            case "mcts":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new AIPlayer_MCTS());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new AIPlayer());
                break;
            case "pva":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new HumanPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new AIPlayer());
                break;
            case "avp":
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new AIPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new HumanPlayer());
                break;
            default:
                gameController.SetPlayerForFaction(Formation.FactionType.USA, new HumanPlayer());
                gameController.SetPlayerForFaction(Formation.FactionType.CSA, new HumanPlayer());
                break;
        }
        return gameController;
    }

    /// <summary>
    /// Any 'r' in the code marks a remote player, so "pvr" and "rvp" are the non-local types.
    /// GameType must not be null here.
    /// </summary>
    public bool IsLocalGame()
	{
		return (!GameType.Contains("r"));
	}

	/// <summary>
	/// Moves the human seat to the chosen side and keeps the opponent type. For USA, "avp" becomes
	/// "pva" and "rvp" becomes "pvr"; for CSA, "pva" becomes "avp". A code already human on that
	/// side is kept, and GameType needs at least three characters or reading the third one fails.
	/// </summary>
	public void SelectFaction(Formation.FactionType faction)
	{
		char[] separator = GameType.ToCharArray();
		string s0 = separator[0].ToString();
		string s2 = separator[2].ToString();

		if (faction == Formation.FactionType.USA)
		{
			if (s0 != "p")
				GameType = "pv" + s0;
		}
		else
		{
			if (s2 != "p")
				GameType = s2 + "vp";
		}
		Faction = faction;
	}
	
	/// <summary>
	/// Puts the local human on the chosen faction against a remote player. With any other faction,
	/// such as Neutral after Clear, the player is set to USA.
	/// </summary>
	public void SelectRemoteGameType()
	{
		if (Faction == Formation.FactionType.CSA)
			GameType = "rvp";
		else if (Faction == Formation.FactionType.USA)
			GameType = "pvr";
		else
		{
			Faction = Formation.FactionType.USA;
			GameType = "pvr";
		}
	}
	
	/// <summary>
	/// Same rule as SelectRemoteGameType but against the AI, giving "avp" or "pva".
	/// </summary>
	public void SelectAIGameType()
	{
		if (Faction == Formation.FactionType.CSA)
			GameType = "avp";
		else if (Faction == Formation.FactionType.USA)
			GameType = "pva";
		else
		{
			Faction = Formation.FactionType.USA;
			GameType = "pva";
		}
	}
	
	/// <summary>
	/// Returns the first GameSetup found among loaded objects, or creates a GameObject named
	/// GameSetup carrying a new one.
	/// </summary>
	public static GameSetup Instance()
	{
		GameSetup gameSetup = FindObjectOfType(typeof(GameSetup)) as GameSetup;
		if (gameSetup == null)
		{
			GameObject gameSetupGameObject = new GameObject("GameSetup");
			gameSetup = gameSetupGameObject.AddComponent("GameSetup") as GameSetup;
		}
		return gameSetup;
	}

	public override string ToString() 
	{
		return "GameSetup save:" + SaveFile + " battle:" + BattleFile + " scen:" + ScenarioFile + " rules:" + RulesFile + " game:" + GameType;
	}
}
