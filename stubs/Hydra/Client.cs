// Stand-in for the AgoraGames Hydra SDK (namespace AgoraGames.Hydra): Client, Core, Request and Logger, talking to the in-process service in Services.Internal.
using System;
using AgoraGames.Hydra.Http;
using AgoraGames.Hydra.Models;
using AgoraGames.Hydra.Services;
using AgoraGames.Hydra.Services.Internal;
using UnityEngine;

namespace AgoraGames.Hydra
{
	public class Client
	{
		public class StartupData
		{
			public static readonly StartupData DEFAULT = new StartupData(), All = new StartupData();
		}

		static Client instance;
		public static Client Instance { get { return instance ?? (instance = new Client()); } }

		public readonly AccountService Account = new AccountService();
		public readonly MatchService Match = new MatchService();
		public readonly MatchMakingService MatchMaking = new MatchMakingService();
		public readonly Logger Logger = new Logger();
		public readonly BroadcastNotifications BroadcastNotifications = new BroadcastNotifications();
		public bool RealtimeEnabled { get; set; }
		// The token of the last sign-in, null when signed out.
		public Auth AuthToken { get; private set; }
		public Account MyAccount { get; private set; }
		public bool IsInitialized { get { return MyAccount != null; } }

		/// <summary>
		/// The callback runs before Startup returns; the Hydra SDK calls it once the server has
		/// answered.
		/// </summary>
		public void Startup(Auth auth, StartupData data, Action<Request> callback)
		{
			string error = "Not signed in";
			StoredAccount a = auth == null ? null : auth.SignIn(out error);
			Logout();
			if (a != null) SignIn(a);
			callback(new Request(error));
		}

		internal void SignIn(StoredAccount a)
		{
			string token = HydraService.NewId();
			HydraService.Tokens[token] = a.Id;
			AuthToken = new TokenAuth(token);
			MyAccount = new Account(a);
		}

		public void Logout()
		{
			TokenAuth t = AuthToken as TokenAuth;
			if (t != null) HydraService.Tokens.Remove(t.Token);
			AuthToken = null;
			MyAccount = null;
		}
	}

	public class Logger
	{
		public void Error(string message) { Debug.LogError(message); }
		public void Info(string message) { Debug.Log(message); }
	}

	// The result of every SDK call.
	public class Request
	{
		public string ErrorMessage { get; private set; }
		internal Request(string error) { ErrorMessage = error; }
		public bool HasError() { return ErrorMessage != null; }
	}

	// The SDK's component: starts the SDK (sign-in with the saved token) when the object starts.
	public class Core : MonoBehaviour
	{
		protected void Start()
		{
			SdkStartup();
		}

		protected virtual void SdkStartup()
		{
			Client.Instance.Startup(Client.Instance.AuthToken, Client.StartupData.DEFAULT, HandleStartupResponse);
		}

		protected void HandleStartupResponse(Request request)
		{
			if (request.HasError()) Client.Instance.Logger.Info("Hydra startup: " + request.ErrorMessage);
		}
	}
}

namespace AgoraGames.Hydra.Http
{
	// Credentials for Client.Startup.
	public abstract class Auth
	{
		internal abstract StoredAccount SignIn(out string error);
	}

	public class HydraAuth : Auth
	{
		readonly string user, pass;
		public HydraAuth(string username, string password) { user = username; pass = password; }

		internal override StoredAccount SignIn(out string error)
		{
			StoredAccount a = HydraService.FindByName(user);
			error = a == null ? "Unknown username" : a.Password != pass ? "Wrong password" : null;
			return error == null ? a : null;
		}
	}

	// Signs in with the one-time code that AccountService.RecoverAccount issued for the e-mail address.
	public class RecoveryAuth : Auth
	{
		readonly string email, code;
		public RecoveryAuth(string email, string code) { this.email = email; this.code = code; }

		internal override StoredAccount SignIn(out string error)
		{
			string issued;
			StoredAccount a = HydraService.FindByEmail(email);
			error = a == null || !HydraService.RecoveryCodes.TryGetValue(email, out issued) || issued != code ? "Invalid recovery code" : null;
			if (error != null) return null;
			HydraService.RecoveryCodes.Remove(email);
			return a;
		}
	}

	public class TokenAuth : Auth
	{
		internal readonly string Token;
		internal TokenAuth(string token) { Token = token; }

		internal override StoredAccount SignIn(out string error)
		{
			string id;
			error = HydraService.Tokens.TryGetValue(Token, out id) ? null : "Sign-in expired";
			return error == null ? HydraService.Accounts[id] : null;
		}
	}
}
