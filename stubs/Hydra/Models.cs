// Stand-in for the AgoraGames Hydra SDK models (namespace AgoraGames.Hydra.Models): accounts, friends, matches, custom-data commands and notification args, backed by the in-process service.
using System;
using System.Collections.Generic;
using System.Linq;
using AgoraGames.Hydra.Services.Internal;

namespace AgoraGames.Hydra.Models
{
	public class Identity
	{
		public string UserName, Email;
	}

	public class CheckUsernameResponse
	{
		public bool Result;
		public string Message;
	}

	public class Friend
	{
		public readonly string AccountId;
		public readonly Identity Identity;
		internal Friend(StoredAccount a) { AccountId = a.Id; Identity = new Identity { UserName = a.UserName }; }
	}

	// A signed-in account.
	public class Account
	{
		readonly StoredAccount stored;
		internal Account(StoredAccount a) { stored = a; }

		public string Id { get { return stored.Id; } }
		public Identity Identity { get { return new Identity { UserName = stored.UserName, Email = stored.Email }; } }

		public void UpdateIdentity(Identity identity, Action<Request> callback)
		{
			StoredAccount byName = HydraService.FindByName(identity.UserName), byEmail = HydraService.FindByEmail(identity.Email);
			string error = string.IsNullOrEmpty(identity.UserName) ? "Username is empty" : byName != null && byName != stored ? "Username is taken"
				: identity.Email == null || !identity.Email.Contains("@") ? "Invalid e-mail address" : byEmail != null && byEmail != stored ? "E-mail address is in use" : null;
			if (error == null) {
				stored.UserName = identity.UserName;
				stored.Email = identity.Email;
			}
			callback(new Request(error));
		}

		public void SetPassword(string password, Action<Request> callback)
		{
			if (!string.IsNullOrEmpty(password)) stored.Password = password;
			callback(new Request(string.IsNullOrEmpty(password) ? "Password is empty" : null));
		}

		public void AddFriendByUsername(string username, Action<Request> callback)
		{
			StoredAccount a = HydraService.FindByName(username);
			string error = a == null ? "Unknown username" : a == stored ? "You cannot add yourself" : stored.Friends.Contains(a.Id) ? "Already a friend" : null;
			if (error == null) stored.Friends.Add(a.Id);
			callback(new Request(error));
		}

		public void RemoveFriend(string accountId, Action<Request> callback)
		{
			callback(new Request(stored.Friends.Remove(accountId) ? null : "Not a friend"));
		}

		public void LoadFriends(Action<Request> callback)
		{
			// Loads nothing, since the friend list lives in the in-process account and GetFriends
			// reads it directly, so it is current even without this call; the Hydra SDK fetches
			// the list from its server.
			callback(new Request(null));
		}

		public List<Friend> GetFriends()
		{
			return stored.Friends.Select(id => new Friend(HydraService.Accounts[id])).ToList();
		}

		public void Update(Commands commands, Action<Request> callback)
		{
			commands.Apply(stored.Doc);
			callback(new Request(null));
		}
	}

	// Changes to custom data by dotted path ("data.p1.faction"), applied to nested maps.
	public class Commands
	{
		readonly List<Action<Dictionary<string, object>>> ops = new List<Action<Dictionary<string, object>>>();

		public void SetValue(string path, object value)
		{
			ops.Add(root => { string key; Parent(root, path, true, out key)[key] = value; });
		}

		public void IncValue(string path, int by)
		{
			ops.Add(root => { string key; object v; Dictionary<string, object> m = Parent(root, path, true, out key); m[key] = (m.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0) + by; });
		}

		public void RemoveValue(string path)
		{
			ops.Add(root => { string key; Dictionary<string, object> m = Parent(root, path, false, out key); if (m != null) m.Remove(key); });
		}

		internal void Apply(Dictionary<string, object> root)
		{
			foreach (Action<Dictionary<string, object>> op in ops) op(root);
		}

		// The map holding the path's last key; null when absent and not created.
		internal static Dictionary<string, object> Parent(Dictionary<string, object> map, string path, bool create, out string key)
		{
			string[] keys = path.Split('.');
			for (int i = 0; i < keys.Length - 1 && map != null; i++) {
				object next;
				map.TryGetValue(keys[i], out next);
				if (create && !(next is Dictionary<string, object>)) map[keys[i]] = next = new Dictionary<string, object>();
				map = next as Dictionary<string, object>;
			}
			key = keys[keys.Length - 1];
			return map;
		}

		internal static object Get(Dictionary<string, object> map, string path)
		{
			string key = null;
			object v = null;
			if (map != null) map = Parent(map, path, false, out key);
			if (map != null) map.TryGetValue(key, out v);
			return v;
		}
	}

	// A match's custom data, read by dotted path; Map is null when the match has none.
	public class MatchData
	{
		public readonly Dictionary<string, object> Map;
		internal MatchData(Dictionary<string, object> map) { Map = map; }
		public object this[string path] { get { return Commands.Get(Map, path); } }
	}

	public class MatchPlayer
	{
		public readonly string Id;
		public string State;
		public readonly Identity Identity;
		internal MatchPlayer(string id, string state) { Id = id; State = state; Identity = new Identity { UserName = HydraService.Accounts[id].UserName }; }
	}

	public class MatchNotification
	{
		public string Name;
		public static MatchNotification None { get { return new MatchNotification(); } }
		public static MatchNotification ToEveryoneButMe(string name) { return new MatchNotification { Name = name }; }
	}

	public class MatchCompleteNotificationArgs { public Match Match; public MatchPlayer Player; public string Notification; }
	public class MatchInviteNotificationArgs { public Match Match; public MatchPlayer Player; }
	public class MatchPlayerNotificationArgs { public Match Match; public MatchPlayer Player; }
	public class MatchUpdateNotificationArgs { public Match Match; public MatchPlayer Player; public string Notification; }

	// A loaded copy of a match; its calls act on the service's match of the same Id.
	public class Match
	{
		public enum Access { Auto, Invite }

		public string Id { get; internal set; }
		public string Name { get; internal set; }
		public string State { get; internal set; }
		public bool IsComplete { get { return State == "complete"; } }
		public DateTime CreatedAt { get; internal set; }
		public Access MatchAccess { get; internal set; }
		public List<MatchPlayer> Players { get; internal set; }
		public MatchData Data { get; internal set; }
		internal readonly Dictionary<string, object> Doc = new Dictionary<string, object>();
		internal string Slug;
		internal Dictionary<object, object> Criteria;

		internal Match() { Players = new List<MatchPlayer>(); }

		// A copy holding only the given fields of the custom data (all when fields is null).
		internal Match Copy(List<string> fields)
		{
			Match m = new Match { Id = Id, Name = Name, State = State, CreatedAt = CreatedAt, MatchAccess = MatchAccess };
			m.Players = Players.Select(p => new MatchPlayer(p.Id, p.State)).ToList();
			foreach (string f in fields ?? new List<string> { "data" }) {
				string key;
				object v = Commands.Get(Doc, f);
				if (v != null) Commands.Parent(m.Doc, f, true, out key)[key] = Clone(v);
			}
			m.Data = new MatchData(Commands.Get(m.Doc, "data") as Dictionary<string, object>);
			return m;
		}

		static object Clone(object v)
		{
			Dictionary<string, object> d = v as Dictionary<string, object>;
			return d == null ? v : d.ToDictionary(e => e.Key, e => Clone(e.Value));
		}

		// The service's match, if the signed-in account plays in it.
		Match Stored(out string error)
		{
			Match m = null;
			string me = HydraService.Me();
			error = me == null ? "Not signed in" : !HydraService.Matches.TryGetValue(Id, out m) ? "Match not found" : m.Players.All(p => p.Id != me) ? "Not a player in this match" : null;
			return error == null ? m : null;
		}

		public void Leave(Action<Request> callback)
		{
			string error, me = HydraService.Me();
			Match m = Stored(out error);
			if (m != null) m.Players.First(p => p.Id == me).State = "left";
			callback(new Request(error));
			if (m != null) Client.Instance.Match.Notify(m.Copy(null), me, false);
		}

		public void InviteByUsername(string username, Action<Request> callback)
		{
			string error;
			Match m = Stored(out error);
			StoredAccount a = HydraService.FindByName(username);
			if (error == null) error = a == null ? "Unknown username" : m.Players.Any(p => p.Id == a.Id) ? "Already in this match" : null;
			if (error == null) m.Players.Add(new MatchPlayer(a.Id, "invite"));
			callback(new Request(error));
		}

		public void Update(Commands commands, Action<Request> callback)
		{
			Update(commands, null, null, MatchNotification.None, callback);
		}

		// Applies the commands to the service's match. A notification goes to the other players, none of whom is signed in in this process.
		public void Update(Commands commands, List<string> fields, List<MatchPlayer> players, MatchNotification notification, Action<Request> callback)
		{
			string error;
			Match m = Stored(out error);
			if (m != null) commands.Apply(m.Doc);
			callback(new Request(error));
		}
	}
}
