/*
 * Runs match operations on the Hydra service from UI buttons. It lists the player's matches to the
 * debug log, joins matchmaking as the CSA faction, and loads one fixed match to build, save and
 * post a new Gettysburg game. Each request replies through a callback, so the work after it runs
 * only when the service answers. OnMatchButton also routes match update notifications to
 * DebugLabel through HandleMatchUpdated.
 */
using System.Collections.Generic;
using UnityEngine;
using veltatia;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services;

public class QuickGame: MonoBehaviour {
	public UILabel DebugLabel;
	public UIButton Owner;

	bool HandleMatchUpdated(MatchUpdateNotificationArgs args) {
		DebugLabel.text = args.Player.Identity.UserName + ": " + args.Notification;
		return true;
	}

	private void LeaveAllMatches() {
		// Loads every match of the current player and asks to leave each one; the leave replies
		// are ignored, and a load failure is only logged.
		SSMatch.AllMatches(delegate(bool aSuccess, string anError, List<SSMatch> aMatches) {
			if (aSuccess) {
				foreach(SSMatch match in aMatches) {
					Match m = match.HydraMatch;
					m.Leave(delegate(Request aRequest) {
					});
				}
			} else {
				UnityEngine.Debug.Log("Unable to load matches: " + anError);
			}
		});
	}

	private void MatchesAvailable(bool aSuccess, string anError, List<SSMatch> aMatches) {
		if (aSuccess) {
			foreach(SSMatch match in aMatches) {
				// Formats the creation time as two-digit day, abbreviated month, two-digit year
				// and 24-hour time.
				string s = match.HydraMatch.CreatedAt.ToString("dd MMM yy HH:mm");
				UnityEngine.Debug.Log (match + " " + s + " " + match.HydraMatch.State);
			}
		} else {
			UnityEngine.Debug.Log("Unable to load matches: " + anError);
		}
	}

	private void JoinAsCSA() {
		// The listing is a separate request, so its log lines may come before or after the join
		// reply.
		SSMatch.AllMatches(MatchesAvailable);
		Client client = Client.Instance;
		// These keys travel with the async-match join request, and the faction entry is reused
		// after the join.
		var data = new Dictionary<object, object>();
		data["battle"] = "Gettysburg";
		data["scenario"] = "Campaign";
		data["faction"] = "CSA";
		client.MatchMaking.Join("async-match", data, delegate(Match aMatch, Request aRequest) {
			if (aRequest.HasError()) {
			  client.Logger.Error("Could not join/create match " + aRequest.ErrorMessage);
			  return;
			}
			UnityEngine.Debug.Log ("match " + aMatch.Name);
			Commands commands = new Commands();
			// Writes the joining faction into the match under data.p2.faction; the update reply is
			// not checked.
			commands.SetValue("data.p2.faction", data["faction"]);
			aMatch.Update (commands, delegate(Request req) {});
		});
	}

	public void OnButton() {
		SSMatch.AllMatches(MatchesAvailable);
	}
	
	public void OnMatchButton() {
		Client.Instance.Match.Updated += HandleMatchUpdated;
		
		// The match to load is fixed by this ID.
		string matchId = "53d7b0d16db58a4cad632ef7";
		SSMatch.LoadMatch(matchId, delegate(bool aSuccess, string anError, SSMatch aMatch) {
			if (!aSuccess) {
				UnityEngine.Debug.Log (anError);
				return;
			}
			
			DebugLabel.text = aMatch.Name;
			UnityEngine.Debug.Log (string.Format ("{0} ({1}) vs {2} ({3})",
				aMatch.LocalPlayer.Identity.UserName,
				aMatch.LocalPlayerNumber,
				aMatch.RemotePlayer.Identity.UserName,
				aMatch.RemotePlayerNumber));
			// The FileIO callbacks are assigned before the scenario is read, so that reading it and
			// saving have read and write methods set.
			FileIO.Instance.ReadFileMethod = new FileIO.ReadFileCallback (zaldatro.Utilities.ReadFileText);
			FileIO.Instance.WriteFileMethod = new FileIO.WriteFileCallback (zaldatro.Utilities.WriteFileText);
			Game g = new Game ();
			Formation.FactionType fac = Formation.FactionType.CSA;
			g.InitializeGame ("gettysburg.scn", fac);
			g.State.Meta.BattleName = "Gettysburg";
			g.State.Meta.ScenarioName = "Campaign";
			g.State.Meta.AlphaPlayerType = "p";
			g.State.Meta.AlphaPlayerID = string.Empty;
			// With fac set to CSA, AlphaPlayerID stays empty and BetaPlayerID becomes the current
			// username; a USA faction would swap the two.
			if (fac == Formation.FactionType.USA) {
				g.State.Meta.AlphaPlayerID = AsyncHydra.Instance.CurrentUsername ();
			}
			g.State.Meta.BetaPlayerType = "r";
			g.State.Meta.BetaPlayerID = string.Empty;
			if (fac == Formation.FactionType.CSA) {
				g.State.Meta.BetaPlayerID = AsyncHydra.Instance.CurrentUsername ();
			}
			g.State.Meta.MatchID = aMatch.ID;
			g.State.Meta.MatchName = aMatch.Name;

			// The game is saved under its SaveName before PostStart receives that name, the state
			// and the Hydra match ID.
			g.SaveGame (g.SaveName);

			AsyncHydra.Instance.PostStart (aMatch.HydraMatch.Id, g.SaveName, g.State);
		});
	}
}
