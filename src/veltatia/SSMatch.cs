/*
 * Wraps server matches from Client.Instance and reads values from each match's Data map: battle,
 * scenario, summary, turns, and per-player entries under the "p1." and "p2." prefixes. The static
 * loaders send asynchronous Match.Load or LoadAll requests and pass their results to delegate
 * callbacks. LoadMatchAndData can send a second request for the latest player's saved state and
 * write it under WorkFolder. Players are identified on every access by comparing usernames with
 * AsyncHydra.Instance.CurrentUsername(), and player numbers are 1-based positions in the Players
 * list.
 */
using zaldatro;
using AgoraGames.Hydra;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using veltatia;

// SSMatch represents a HydraMatch with some extra data.  Extra in that I use the Data object for my custom data,
// so this class is a simpler way to access the match data.

namespace veltatia
{
	// Specialized class to represent a match (and store any local user data for the match).
	// Provides an AllMatches() method to query the AsyncHydra for all the player's matches.

	public class SSMatch : IComparable
	{
		#region Public Data

		public static string	LocalFolder="async-local";
		/// <summary>
		/// Directory that LoadMatchAndData creates and writes each downloaded server state file
		/// into.
		/// </summary>
		public static string	WorkFolder="async-server";

		#endregion
		#region Public Methods

		// Some descriptive string, mostly for debugging.

		public override string ToString()
		{
			// Placeholders are out of order: {0} name, {1}/{2} battle/scenario, {3} category, {4}
			// local name, {7}={6} local number and faction, {5} remote name, {8} summary.
			string	faction	= LocalFaction;

			return string.Format( "SSMatch: {1}/{2} '{0}' {4} ({7}={6}) vs {5} {3} {8}",
				HydraMatch.Name, Battle, Scenario, Category, LocalPlayerName, RemotePlayerName, faction, LocalPlayerNumber, Summary );
		}

		// Load all the matches and convert into a list of SSMatches.  The hairy part of this is that I had wrap the match
		// callback in a lambda so I could make sure the request result is set OK and save off all the SSMatch results.

		public static void AllMatches( MatchesCallback aCallback )
		{
			// The list is created outside the lambda, so the error path passes an empty list to
			// the callback rather than null.
			var	matches	= new List<SSMatch>();
			var	client	= Client.Instance;

			// Requests page 1 with only the metadata fields. Matches whose Data map is null are
			// logged and left out of the result.
			client.Match.LoadAll( 1, MetadataFields(), delegate( List<Match> aMatches, Request aRequest )
			{
				if( aRequest.HasError() )
					{
					client.Logger.Error("Could not load matches " + aRequest.ErrorMessage );
					aCallback( false, aRequest.ErrorMessage, matches );
					return;
					}

				foreach( Match model in aMatches )
					{
					if( model.Data.Map != null )
						{
						var	match	= new SSMatch( model );

						matches.Add( match );
						}
					else
						Debug.Log( model.Name + " has no data!" );
					}

				aCallback( true, null, matches );
			});
		}

		#endregion
		#region Private Ops

		/// <summary>
		/// Replaces the server summary with "Waiting for opponent" when one player has joined, or
		/// "Waiting for first move" when both actionCount entries are missing or zero. For example,
		/// p1.actionCount 0 with no p2 entry gives counts 0 and 0, so the second text is used.
		/// </summary>
		private SSMatch( Match aMatchWithLoadedData )
		{
			HydraMatch			= aMatchWithLoadedData;

			if( HydraMatch.Data.Map != null )
			{
				// "battle" uses as, so a non-string value gives null, while the three casts below
				// throw on a non-string value.
				Battle				= HydraMatch.Data["battle"] as string;
				Scenario			= (string)HydraMatch.Data["scenario"];
				ScenarioFileName	= (string)HydraMatch.Data["scenarioFileName"];
				Summary				= (string)HydraMatch.Data["summary"];

				if( HydraMatch.Players.Count == 1 )
					Summary = "Waiting for opponent";
				else
				{
					int		localCount, remoteCount;

					GetActionCounts( out localCount, out remoteCount );
					if( localCount == 0 && remoteCount == 0 )
						Summary = "Waiting for first move";
				}
			}
		}

		/// <summary>
		/// Lighter constructor used by LoadMatch: only battle and scenario are set, Summary stays
		/// unset, and FactionToMove starts as Neutral.
		/// </summary>
		private SSMatch( Match aMatch, string aBattle, string aScenario )
		{
			HydraMatch		= aMatch;
			Battle			= aBattle;
			Scenario		= aScenario;
			FactionToMove	= Formation.FactionType.Neutral;
		}

		/// <summary>
		/// The callback receives either success with an SSMatch, or failure with the request error
		/// or a "has no data!" message and a null match.
		/// </summary>
		public static void LoadMatch( string anID, MatchCallback aCallback )
		{
			var	client	= Client.Instance;

			client.Match.Load( anID, MetadataFields(), delegate( Match aMatch, Request aRequest )
			{
				if( aRequest.HasError() )
					{
					client.Logger.Error("Could not load match “" + anID + "”: " + aRequest.ErrorMessage );
					aCallback( false, aRequest.ErrorMessage, null );
					return;
					}

				// When there is no data, aCallback reports a failure to the caller.
				if( aMatch.Data.Map != null )
					{
					string		battle		= aMatch.Data["battle"] as string;
					string		scenario	= (string)aMatch.Data["scenario"];
					SSMatch		match		= new SSMatch( aMatch, battle, scenario );

					aCallback( true, aRequest.ErrorMessage, match );
					}
				else
					{
					Debug.Log( aMatch.Name + " has no data!" );
					aCallback( false, aMatch.Name + " has no data!", null );
					}
			});
		}

		// Use the locally saved game if it has more actions than the server expects,
		// otherwise load the latest match data from the server.

		public static void LoadMatchAndData( string anID, MatchDataCallback aCallback )
		{
			var	client	= Client.Instance;

			// The first request fetches only metadata, to decide whether the file at LocalPath can
			// be used. The callback's file argument is either that local path or the newly written
			// server file.
			client.Match.Load( anID, MetadataFields(), delegate( Match aModel, Request aRequest )
			{
				if( aRequest.HasError() )
					{
					client.Logger.Error("Could not load match “" + anID + "”: " + aRequest.ErrorMessage );
					aCallback( false, aRequest.ErrorMessage, null, null );
					return;
					}

				var		match		= new SSMatch( aModel );
				string	localPath	= match.LocalPath;

				if( zaldatro.Utilities.FileExists( localPath ) )
					{
					try
					{
					// The local file is resumed into a separate Game only to count its actions.
					// Any exception is logged, and the server copy is downloaded instead.
					Game	game	= new Game();

					FileIO.Instance.ReadFileMethod = zaldatro.Utilities.ReadFileText;
					game.ResumeGame( localPath );

					Match	m			= match.HydraMatch;
					int		expected	= 0;
					int		latest		= match.LatestPlayerNumber;

					// expected is the latest player's actionCount from the server, or 0 when
					// LatestPlayerNumber is -1 or the entry is missing.
					if( latest >= 1 )
						{
						string		pn		= string.Format( "p{0}.", latest );
						object		acts	= m.Data[pn + "actionCount"];

						if( acts != null )
							expected = Convert.ToInt32( acts );
						}

					// Example: the server expects 10 and the local file holds 12 actions, 3 of
					// them transient. 12 > 10 but 12 - 3 = 9 < 10, so the cache is rejected. With
					// 1 transient action, 11 is not below 10 and the local path is returned.
					if( game.State.ActionCount > expected )
						{
						Debug.Log( "Cached version has more actions" );
						if( (game.State.ActionCount - game.State.TransientActionCount) < expected )
							Debug.LogWarning( "but they were mostly TransientActions, this is an odd mismatch" );
						else
							{
							aCallback( true, null, match, localPath );
							return;
							}
						}
					Debug.Log( "Not using cached version" );
					}
					catch( Exception ex )
					{
					Debug.LogException( ex );
					}
					}

				// only load the last actions
				List<string>	metadata	= MetadataFields();

				// Adds only the latest mover's state entry, for example "data.state2", to the
				// metadata fields.
				metadata.Add( "data." + match.LatestMatchData );

				client.Match.Load( anID, metadata, delegate( Match aMatch, Request aRequest1 )
				{
					if( aRequest1.HasError() )
						{
						client.Logger.Error("Could not load data for match " + aRequest1.ErrorMessage );
						aCallback( false, aRequest1.ErrorMessage, null, null );
						return;
						}

				// The "-server" suffix and WorkFolder keep this file apart from the cache file
				// named by LocalPath.
				string	fileName	= aMatch.Name + "-server." + Game.FileExtension;

					zaldatro.Utilities.MakeDirectory( WorkFolder );

				string	path		= System.IO.Path.Combine( WorkFolder, fileName );
				// as string gives null for a missing or non-string entry.
				string	value		= aMatch.Data[match.LatestMatchData] as string;

					zaldatro.Utilities.WriteFileText( path, value );

					aCallback( true, aRequest.ErrorMessage, match, path );
					});
			} );
		}

		/// <summary>
		/// The file name is the match name plus Game.FileExtension, with no folder.
		/// </summary>
		public string		LocalPath
		{
			get
			{
				string		path	= HydraMatch.Name + "." + Game.FileExtension;

				return path;
			}
		}

		/// <summary>
		/// Reads "pN.actionCount" for the local and remote player numbers and counts a missing
		/// entry as 0. Convert.ToInt32 accepts both numeric and numeric-string values.
		/// </summary>
		private void GetActionCounts( out int aLocalCount, out int aRemoteCount )
		{
		Match	m			= HydraMatch;
		string	localStr	= LocalPlayerData;
		string	remoteStr	= RemotePlayerData;
		object	local		= m.Data[localStr + "actionCount"];
		object	remote		= m.Data[remoteStr + "actionCount"];
		int		localCount	= 0;
		int		remoteCount	= 0;

			if( local != null )
				localCount = Convert.ToInt32( local );

			if( remote != null )
				remoteCount = Convert.ToInt32( remote );

			aLocalCount = localCount;
			aRemoteCount = remoteCount;
		}

		/// <summary>
		/// Reads factionToMove under the latest mover's prefix, using player 1 when that is
		/// unknown. It returns the local number when the value equals LocalFaction, otherwise the
		/// remote number. Example: the local player is 2 with faction "Red" and p1.factionToMove is
		/// "Red", so 2 is returned.
		/// </summary>
		public int			CurrentPlayerNumber			// 1 or 2, based on faction to move
		{
			get
			{
			Match	m			= HydraMatch;
			int		latest		= LatestPlayerNumber;

				if( latest < 1 )
					latest = 1;
			string	playerStr	= string.Format("p{0}.",latest );
			string	faction		= m.Data[playerStr + "factionToMove"] as string;

				if( faction == LocalFaction )
					return LocalPlayerNumber;

				return RemotePlayerNumber;
			}
		}

		/// <summary>
		/// Only the constructor that LoadMatch uses assigns this, to Neutral.
		/// </summary>
		public Formation.FactionType	FactionToMove;

		/// <summary>
		/// The player with more actions moved last. With one player, or equal counts and zero
		/// turns, player 1 is assumed. Equal counts after turns have been played log a warning and
		/// give -1. Example: local player 1 with 4 actions against 3 gives 1.
		/// </summary>
		public int			LatestPlayerNumber			// last to make a move, 1 or 2
		{
			get
			{
			Match	m			= HydraMatch;

				if( m.Players.Count == 1 )
					return 1;

			int		localCount	= 0;
			int		remoteCount	= 0;

				GetActionCounts( out localCount, out remoteCount );

				if( localCount > remoteCount )
					return LocalPlayerNumber;
				if( remoteCount > localCount )
					return RemotePlayerNumber;

				if( Turns == 0 )
					return 1;

				Debug.LogWarning( "Unable to determine latest player for " + m.Name );
				return -1;
			}
		}

		public Match		HydraMatch					{ get; private set; }
		public string		Battle						{ get; private set; }
		public string		Scenario					{ get; private set; }
		public string		ScenarioFileName			{ get; private set; }
		public string		State						{
															get {
																return HydraMatch.State;
																}
														}
		public string		Summary						{ get; private set; }

		#endregion

		#region Descriptive Options

		public string		ID
			{
				get
				{
					return HydraMatch.Id;
				}
			}

		/// <summary>
		/// Checks run in priority order: a player who left, completion, missing data or battle,
		/// whose turn it is in a two-player match, then automatching. LocalPlayer is used without a
		/// null check, so the current user must be in the match.
		/// </summary>
		public MatchCategory		Category
			{
			get
				{
				Match				match	= HydraMatch;
				MatchPlayer			local	= LocalPlayer;

					if( local.State == "left" )
						return MatchCategory.GameLeft;

					MatchPlayer			other	= RemotePlayer;

					if( other != null && other.State == "left" )
						return MatchCategory.GameLeft;

					if( match.IsComplete )
						return MatchCategory.GameOver;

					if( match.Data == null )
						return MatchCategory.Invalyd;
					if( match.Data["battle"] == null )
						return MatchCategory.Invalyd;

					if( match.Players.Count == 2 )
						{
						// An invitation takes precedence over whose turn it is.
						if( local.State == "invite" )
							return MatchCategory.Invitation;

						if( CurrentPlayerNumber == LocalPlayerNumber )
							return MatchCategory.YourTurn;

						else
							return MatchCategory.OtherPlayerTurn;
						}

					if( match.MatchAccess == Match.Access.Auto )
						return MatchCategory.Automatching;
					else
						return MatchCategory.Unknown;
				}
			}

		/// <summary>
		/// Gives 0 or 1 per match, not an event count. It is 1 when there is chat or when the
		/// category is YourTurn or OtherPlayerTurn, and Badge sums these values across matches.
		/// </summary>
		public int		BadgeCount
			{
			get
				{
					if( ChatCount > 0 )
						return 1;

				MatchCategory		cat	= Category;

					if( cat == MatchCategory.YourTurn || cat == MatchCategory.OtherPlayerTurn )
						return 1;
					return 0;
				}
			}

		public int		ChatCount
			{
			get
				{
					return 0;
				}
			}

		#endregion

		#region Local Player / Opponent stuff

		public MatchPlayer	LocalPlayer
			{
			get
				{
				// Returns null when no player's username equals the session's current username.
				AsyncHydra	session	= AsyncHydra.Instance;

					foreach( MatchPlayer p in HydraMatch.Players )
						if( p.Identity.UserName == session.CurrentUsername() )
							return p;

				return null;
				}
			}

		public string		LocalPlayerName
			{
			get
				{
					return LocalPlayer.Identity.UserName;
				}
			}

		public string		LocalFaction
			{
			get
			{
				// For local player 1 this reads "p1.faction". An absent entry gives null.
				return HydraMatch.Data[LocalPlayerData + "faction"] as string;
			}
			}

		// Returns 1 or 2 if the current user is a player in the game, and not an observer.

		public int			LocalPlayerNumber
			{
			get
				{
				// Returns -1 when the current user is not listed.
				AsyncHydra		session	= AsyncHydra.Instance;

				string	curUsername	= session.CurrentUsername();
				int		i			= 0;

					foreach( MatchPlayer p in HydraMatch.Players )
						{
						i++;
						if( p.Identity.UserName == curUsername )
							return i;
						}

				return -1;
				}
			}

		public MatchPlayer	RemotePlayer
			{
			get
				{
				// Returns the first player whose name differs from the current user, or null while
				// only the current user has joined.
				AsyncHydra	session	= AsyncHydra.Instance;

				foreach( MatchPlayer p in HydraMatch.Players )
					if( p.Identity.UserName != session.CurrentUsername() )
						return p;

				return null;
				}
			}

		public string		RemotePlayerName
			{
			get
				{
				MatchPlayer		other	= RemotePlayer;

					// This placeholder appears in ToString while no opponent has joined.
					if( other == null )
						return "{AUTOMATCH}";

					return other.Identity.UserName;
				}
			}

		// Returns 1 or 2 for the opponent, 2 while there is no opponent yet.

		public int			RemotePlayerNumber
			{
			get
				{
				if( HydraMatch.Players.Count == 1 )
					return 2;

				AsyncHydra	session	= AsyncHydra.Instance;
				string	curUser	= session.CurrentUsername();
				int		i		= 0;

					// With two players this is the position of the other player; -1 only if every
					// listed player has the current username.
					foreach( MatchPlayer p in HydraMatch.Players )
						{
						++i;
						if( p.Identity.UserName != curUser )
							return i;
						}
				return -1;
				}
			}

		#endregion
		#region IComparable Interface

		/// <summary>
		/// Sorts by the numeric value of Category. A null argument sorts before this match, and a
		/// non-SSMatch argument throws.
		/// </summary>
		public int CompareTo(object obj)
		{
			if( obj == null )
				return 1;

			SSMatch	other	= obj as SSMatch;

			if( other != null )
				return (int)Category - (int)other.Category;
			else
				throw new ArgumentException("Object is not a SSMatch");
		}

		#endregion

		/// <summary>
		/// These fields are requested on every load, so the Data map holds the entries the
		/// properties read. The state entries are left out; LoadMatchAndData adds one when it needs
		/// it.
		/// </summary>
		private static List<string>		MetadataFields()
			{
				List<string>		meta	= new List<string>
				{
					"data.format",
					"data.battle",
					"data.scenario",
					"data.scenarioFileName",
					"data.summary",
					"data.turns",
					"data.p1",
					"data.p2",
				};
			return meta;
			}

		public string		Name
			{
			get
				{
					return HydraMatch.Name;
				}
			}

		/// <summary>
		/// Accepts "turns" stored as long, string or int, and returns 0 when it is missing; for
		/// example "7" gives 7. The final cast unboxes, so any other boxed type throws.
		/// </summary>
		public int			Turns
			{
			get
				{
					if( HydraMatch.Data["turns"] == null )
						return 0;

				object	obj	= HydraMatch.Data["turns"];

					if( obj is long )
						return (int)((long)obj);
					if( obj is string )
						{
						string	s	= (string)obj;
						return Convert.ToInt32( s );
						}

					return (int)HydraMatch.Data["turns"];
				}
			}

		public string LatestMatchData
			{
			get
				{
					// Key of the latest mover's saved state, for example "state2".
					return string.Format("state{0}",LatestPlayerNumber);
				}
			}

		public string LocalPlayerMatchData
			{
			get
				{
					return string.Format("state{0}",LocalPlayerNumber);
				}
			}

		public string LocalPlayerData
			{
			get
				{
					// Prefix joined with keys such as "actionCount" or "faction", for example
					// "p1.actionCount".
					return string.Format("p{0}.",LocalPlayerNumber);
				}
			}

		public string RemotePlayerData
			{
			get
				{
					return string.Format("p{0}.",RemotePlayerNumber);
				}
			}

		#region MatchCallback

		/// <summary>
		/// On failure, MatchesCallback receives an empty list and the other callbacks receive null
		/// results.
		/// </summary>
		public delegate void MatchesCallback( bool aSuccess, string anError, List<SSMatch> aMatches );
		public delegate void MatchCallback( bool aSuccess, string anError, SSMatch aMatch );
		public delegate void MatchDataCallback( bool aSuccess, string anError, SSMatch aMatch, string aFileName );

		#endregion
	}

	/// <summary>
	/// Read-only event payload holding a match, a file name and a descriptive string. Its
	/// constructor is internal, so only code in the same assembly can create one.
	/// </summary>
	public class SSMatchEventArgs : System.EventArgs
		{
		public readonly SSMatch		Match;
		public readonly string		FileName;
		public readonly string		What;

		internal			SSMatchEventArgs( SSMatch aMatch, string aFileName, string aWhat )
			{
			Match = aMatch;

			FileName = aFileName;

			What = aWhat;
			}
		}
}
