// Stand-in for the Hydra back end behind the AgoraGames Hydra SDK (AgoraGames.Hydra.Services, .Services.Internal): an in-process service keeping accounts, sign-in tokens, recovery codes, friends and matches in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services.Internal;

namespace AgoraGames.Hydra.Services.Internal
{
	public class StoredAccount
	{
		public string Id, UserName, Password, Email;
		public readonly Dictionary<string, object> Doc = new Dictionary<string, object>();
		public readonly List<string> Friends = new List<string>();
	}

	public static class HydraService
	{
		public static readonly Dictionary<string, StoredAccount> Accounts = new Dictionary<string, StoredAccount>();
		// The one-time codes RecoverAccount issued, by e-mail address; a test reads them here (no mail is sent).
		public static readonly Dictionary<string, string> RecoveryCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
		public static readonly Dictionary<string, Match> Matches = new Dictionary<string, Match>();

		public static string NewId()
		{
			return Guid.NewGuid().ToString("N").Substring(0, 24);
		}

		public static StoredAccount FindByName(string name)
		{
			return Accounts.Values.FirstOrDefault(a => string.Equals(a.UserName, name, StringComparison.OrdinalIgnoreCase));
		}

		public static StoredAccount FindByEmail(string email)
		{
			return Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
		}

		internal static string NameError(string name)
		{
			return string.IsNullOrEmpty(name) ? "Username is empty" : FindByName(name) != null ? "Username is taken" : null;
		}

		// The signed-in account's id, or null.
		internal static string Me()
		{
			return Client.Instance.IsInitialized ? Client.Instance.MyAccount.Id : null;
		}

		internal static Match NewMatch(Match.Access access)
		{
			Match m = new Match { Id = NewId(), State = "active", CreatedAt = DateTime.UtcNow, MatchAccess = access };
			m.Name = "match-" + m.Id;
			m.Players.Add(new MatchPlayer(Me(), "joined"));
			Matches[m.Id] = m;
			return m;
		}
	}
}

namespace AgoraGames.Hydra.Services
{
	public class AccountService
	{
		// Creates the account and signs it in.
		public void CreateAccount(string username, string password, Action<Account, Request> callback)
		{
			string error = HydraService.NameError(username) ?? (string.IsNullOrEmpty(password) ? "Password is empty" : null);
			if (error == null) {
				StoredAccount a = new StoredAccount { Id = HydraService.NewId(), UserName = username, Password = password };
				HydraService.Accounts[a.Id] = a;
				Client.Instance.SignIn(a);
			}
			callback(error == null ? Client.Instance.MyAccount : null, new Request(error));
		}

		public void CheckUsername(string username, Action<CheckUsernameResponse, Request> callback)
		{
			string error = HydraService.NameError(username);
			callback(new CheckUsernameResponse { Result = error == null, Message = error }, new Request(null));
		}

		// Issues a one-time code for RecoveryAuth (kept in HydraService.RecoveryCodes).
		public void RecoverAccount(string email, Action<Request> callback)
		{
			bool known = HydraService.FindByEmail(email) != null;
			if (known) HydraService.RecoveryCodes[email] = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
			callback(new Request(known ? null : "No account has this e-mail address"));
		}
	}

	public class MatchService
	{
		public event Func<MatchCompleteNotificationArgs, bool> Completed;
		public event Func<MatchInviteNotificationArgs, bool> Invited;
		public event Func<MatchPlayerNotificationArgs, bool> PlayerJoined;
		public event Func<MatchPlayerNotificationArgs, bool> PlayerLeft;
		public event Func<MatchUpdateNotificationArgs, bool> Updated;

		// Fields are dotted paths ("data.p1") of the custom data to return; null returns all of it.
		public void Load(string id, List<string> fields, Action<Match, Request> callback)
		{
			Match m = null;
			string error = HydraService.Me() == null ? "Not signed in" : !HydraService.Matches.TryGetValue(id, out m) ? "Match not found" : null;
			callback(error == null ? m.Copy(fields) : null, new Request(error));
		}

		// The signed-in account's matches, all on page 1.
		public void LoadAll(int page, List<string> fields, Action<List<Match>, Request> callback)
		{
			string me = HydraService.Me();
			List<Match> list = HydraService.Matches.Values.Where(m => page == 1 && m.Players.Any(p => p.Id == me)).OrderBy(m => m.CreatedAt).Select(m => m.Copy(fields)).ToList();
			callback(me == null ? null : list, new Request(me == null ? "Not signed in" : null));
		}

		public void CreateNew(string template, Action<Match, Request> callback)
		{
			bool signedIn = HydraService.Me() != null;
			callback(signedIn ? HydraService.NewMatch(Match.Access.Invite).Copy(null) : null, new Request(signedIn ? null : "Not signed in"));
		}

		// The service tells every player of the match, the signed-in one included, who joined or left.
		internal void Notify(Match match, string playerId, bool joined)
		{
			MatchPlayerNotificationArgs args = new MatchPlayerNotificationArgs { Match = match, Player = match.Players.First(p => p.Id == playerId) };
			Func<MatchPlayerNotificationArgs, bool> handlers = joined ? PlayerJoined : PlayerLeft;
			if (handlers != null) handlers(args);
		}
	}

	public class MatchMakingService
	{
		// Joins an open automatch of the same slug whose data agree except for a different faction, or opens a new one.
		public void Join(string slug, Dictionary<object, object> data, Action<Match, Request> callback)
		{
			string me = HydraService.Me();
			if (me == null) {
				callback(null, new Request("Not signed in"));
				return;
			}
			Match m = HydraService.Matches.Values.FirstOrDefault(x => x.Slug == slug && x.Players.Count == 1 && x.Players[0].Id != me
				&& x.Criteria.Count == data.Count && x.Criteria.All(e => data.ContainsKey(e.Key) && Equals(e.Value, data[e.Key]) != "faction".Equals(e.Key)));
			if (m == null) {
				m = HydraService.NewMatch(Match.Access.Auto);
				m.Slug = slug;
				m.Criteria = new Dictionary<object, object>(data);
			} else
				m.Players.Add(new MatchPlayer(me, "joined"));
			Match copy = m.Copy(null);
			callback(copy, new Request(null));
			Client.Instance.Match.Notify(copy, me, true);
		}
	}

	// Parameter type of BroadcastNotifications.MessageStarted.
	public class BroadcastChannel
	{
		public string Name;
	}

	// Broadcast messages come over the realtime connection, which this stand-in does not have: nothing is broadcast.
	public class BroadcastNotifications
	{
		public event Action<BroadcastChannel, string, string> MessageStarted;
	}
}
