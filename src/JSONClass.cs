/*
 * Serializes a game state into a play-by-email game file, works out the next player, winning side
 * and score split, and uploads the file. The upload callback then either retries, moves the client
 * into waiting for the opponent, or shows an error. WriteJSON stores the state and file in static
 * fields first, because PostUpload reuses those copies on retry. LoadJSON turns stored text back
 * into a game state.
 */
using System;

using UnityEngine;

using veltatia;

public static class JSONClass 
{
	private static bool gameEnded = false;
	private static GameState savedGameState;
	private static PBEMGameFile savedGameFile;
	public static int UploadTries;

	/// <summary>
	/// Collapses each run of backslashes to one: prev changes only for kept characters, so with
	/// three backslashes in a row the first is kept and the next two are skipped. Starting prev at
	/// '/' keeps a leading backslash.
	/// </summary>
	public static string RemoveSlashes (string parse)
	{
		string ret_val = string.Empty;
		char prev = '/';
		
		foreach (char ch in parse) {
			if (ch == '\\' && prev == '\\')
				continue;
			
			ret_val += ch;
			prev = ch;
		}
		
		return ret_val;
	}
	
	public static void WriteJSON (GameState gameState, PBEMGameFile gameFile)
	{
		savedGameState = gameState;
		savedGameFile = gameFile;
		PBEM pbem = new PBEM(ApiUrl.GAME_ID);
		gameFile.Data = MySerializer.Serialize(typeof(GameState), gameState);

		// The next player is whichever of the first two players is not PlayerNext. Likewise
		// winningSide is the side other than SideNext: 1 gives 2, anything else gives 1.
		string nextPlayer = gameFile.PlayerNext;
		if (gameFile.players[0].Name == gameFile.PlayerNext)
			nextPlayer = gameFile.players[1].Name;
		else
			nextPlayer = gameFile.players[0].Name;
		
		int winningSide = 0;
		if (gameFile.SideNext == 1)
			winningSide = 2;
		else
			winningSide = 1;
		
		if (gameState.WinnerFaction != Formation.FactionType.Neutral)
		{
			gameFile.GameOver = true;
			// set the winning side here
			if (gameState.WinnerFaction != gameState.ActiveFaction)  
				gameFile.WinningSide = winningSide;
			else
				gameFile.WinningSide = gameFile.SideNext;
		}

		if (gameFile.CreatedBy != PBEMGameCreatedBy.Tournament)
		{
		}
		

		// The second side's score is the complement of the first, so 0.7 gives 0.3.
		gameFile.ScoreSide = new float[2];
		gameFile.ScoreSide[0] = TournamentScore.GetScoreForSide(gameState);
		gameFile.ScoreSide[1] = 1.0f - gameFile.ScoreSide[0];

		float side1Score = (1.0f - gameFile.ScoreSide[0]) * 20.0f;
		float side2Score = 20.0f - side1Score;
		
		MultiplayerEvents.RequestSent("Upload");
		pbem.UploadGame(gameFile, TournamentScore.Resigned, nextPlayer, winningSide, PostUpload);


	}
	
	private static void PostUpload(int errorCode)
	{
		MultiplayerEvents.RequestCallback(errorCode);
		RootGUIController rootGUICont = RootGUIController.Instance;
		
		if (! gameEnded)
		{
		}
		gameEnded = false;
		if (UnityMain.Instance.game.Victory == veltatia.VictoryType.StillInProgress
		    && errorCode == 0)
		{
			MultiplayerEvents.RequestSent("Waiting for opponent");
			BoardSceneController.EnableMainMenu(true);
			UnityMain.IsWaitingForMP = true;
			UnityMain.LastTimeForMpUpdate = Time.realtimeSinceStartup;
		}

		if(errorCode != 0)
		{
			// From zero, each of three failures triggers one more retry and the fourth shows the
			// error; a success resets the count.
			if(UploadTries == 3)
			{
				UnityMain.ErrorHasBeenSignaled = true;
				MultiplayerEvents.RequestSent("Game upload error: Please exit and play your turn again.");
				BoardSceneController.EnableMainMenu(true);
			}
			else
			{
				UploadTries++;			
				if(UnityMain.Instance != null)
					UnityMain.Instance.RetryUpload(savedGameState, savedGameFile);
				else
					WriteJSON(savedGameState, savedGameFile);
			}
		}
		else
		{
			UploadTries = 0;
			UnityMain.ReturnToOnlineMenu();
		}
	}
	
	public static GameState LoadJSON (string fileContents)
	{
		GameState gameState;
		try
		{
			gameState = (GameState)MySerializer.Deserialize(typeof(GameState), fileContents);
		}
		catch(Exception)
		{
			UnityMain.ErrorHasBeenSignaled = true;
			BoardSceneController.EnableMainMenu(true);
			gameState = null;
			throw;
		}
		return gameState;
	}
}
