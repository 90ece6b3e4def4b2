// Stand-in of the play-by-e-mail game server (the PBEM2 PHP server, its "last change" ping and the
// ServerMessages list) on 127.0.0.1: keeps challenges, games, turns and messages in memory. Every serial
// check (auth, register, serial information) is refused; sessions are only seeded through AddSession.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

/// <summary>
/// Serves a turn-based multiplayer protocol over HTTP on the loopback address. Start binds the
/// listener, and a background thread passes each request to the thread pool, where Handle reads the
/// body and builds the reply under one lock guarding the sessions, lists, id counter and stamps.
/// Replies are a numeric code line followed by JSON, or a GameData form for downloads, and an
/// exception while handling a request becomes the BadRequest reply. Apart from the info, sign-in,
/// message and last-change ping paths, a request needs a Cookie value registered through
/// AddSession. Accepting a challenge removes it and creates a game, a successful upload hands the
/// turn to the named next player, and Touch gives both players a new last-change stamp that the
/// ping reports.
/// </summary>
public sealed class PbemServer
{
	public const string Host = "127.0.0.1";
	public const int DefaultPort = 8080;
	public const string ClientVersion = "1.00";
	// Reply codes (line 0); their texts ship in src/Resources/ScriptableObjects/MultiplayerErrors.asset.
	public const int NoError = 0, NotLoggedIn = 2, SerialRefused = 3, NoChallenge = 4, WrongPassword = 5,
		NoGame = 6, BadRequest = 7, NotYourTurn = 9, OwnChallenge = 10;

	class Player { public string Name; public int Side; public bool Active = true, Viewed; public int TimeLeft; }
	class Challenge { public int Id, Side, ProductId, PlayersNum, SidesNum; public string GameName, Challenger, Password, MiscData, IssueDate; public bool Paired; }
	class Game
	{
		public int ChallengeId, Id, TurnNum, TurnSide, LastTurnSide, WinningSide;
		public string GameName, Status = "Active", TurnPlayer, LastMovePlayer = "", LastChangeDate, GameOverDate = "", CreatedBy, MiscData, Data = "{}";
		public bool GameOver, Resigned;
		public DateTime TurnStart = DateTime.Now;
		public List<Player> Players = new List<Player>();
	}
	record Message(string MessageID, string PlayerFrom, string PlayerTo, string IssueDate, string Subject, string Text);

	static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	readonly HttpListener listener = new HttpListener();
	readonly object gate = new object();
	readonly Dictionary<string, (string Name, int Id)> sessions = new Dictionary<string, (string, int)>();
	readonly Dictionary<string, string> lastChange = new Dictionary<string, string>();
	readonly List<Challenge> challenges = new List<Challenge>();
	readonly List<Game> games = new List<Game>();
	readonly List<Message> messages = new List<Message>();
	int nextId;
	DateTime lastStamp;

	public int Port { get; private set; }

	public static void Main(string[] args)
	{
		PbemServer server = Start(args.Length > 0 ? int.Parse(args[0]) : DefaultPort);
		Console.WriteLine("PBEM stand-in server on http://" + Host + ":" + server.Port + "/");
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>Starts listening on Host:port; port 0 picks a free one (see Port).</summary>
	public static PbemServer Start(int port)
	{
		if (port == 0) {
			TcpListener probe = new TcpListener(IPAddress.Parse(Host), 0);
			probe.Start();
			port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
		}
		PbemServer server = new PbemServer { Port = port };
		server.listener.Prefixes.Add("http://" + Host + ":" + port + "/");
		server.listener.Start();
		new Thread(server.Loop) { IsBackground = true }.Start();
		return server;
	}

	public void Stop()
	{
		listener.Close();
	}

	/// <summary>A login session the real server would have given: requests whose Cookie header holds this value act as the user.</summary>
	public void AddSession(string cookieValue, string userName, int userId)
	{
		lock (gate) {
			sessions[cookieValue] = (userName, userId);
			if (!lastChange.ContainsKey(userName)) lastChange[userName] = Stamp();
		}
	}

	public int AddChallenge(string challenger, int side, string mapName, string password = "")
	{
		lock (gate) {
			Challenge c = new Challenge { Id = ++nextId, Side = side, ProductId = 0, PlayersNum = 2, SidesNum = 2, GameName = "PBEM",
				Challenger = challenger, Password = password, MiscData = MiscData(mapName), IssueDate = Stamp() };
			challenges.Add(c);
			return c.Id;
		}
	}

	/// <summary>A game between player1 (side 1, to move) and player2 (side 2); a Tournament game gives each player secondsLeft.</summary>
	public int AddGame(string player1, string player2, string mapName, string createdBy = "Challenge", int secondsLeft = 0)
	{
		lock (gate) {
			Game g = NewGame(0, "PBEM", MiscData(mapName), createdBy, player1, 1, player2, 2, player1);
			g.Players.ForEach(p => p.TimeLeft = secondsLeft);
			return g.Id;
		}
	}

	/// <summary>Whether the last turn uploaded to the game said that its player resigned.</summary>
	public bool Resigned(int gameId)
	{
		lock (gate) return games.Find(g => g.Id == gameId).Resigned;
	}

	/// <summary>A message of the day; to "" is to every user.</summary>
	public void AddMessage(string from, string to, string subject, string text)
	{
		lock (gate) messages.Add(new Message((++nextId).ToString(), from, to, Stamp(), subject, text));
	}

	void Loop()
	{
		while (listener.IsListening) {
			HttpListenerContext ctx;
			try { ctx = listener.GetContext(); } catch (Exception) { return; }
			ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
		}
	}

	void Handle(HttpListenerContext ctx)
	{
		string reply;
		try {
			string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
			lock (gate) reply = Reply(ctx.Request, body);
		} catch (Exception) {
			reply = Fail(BadRequest);
		}
		byte[] bytes = Encoding.UTF8.GetBytes(reply);
		ctx.Response.ContentType = "text/plain; charset=utf-8";
		ctx.Response.ContentLength64 = bytes.Length;
		ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
		ctx.Response.Close();
	}

	string Reply(HttpListenerRequest req, string body)
	{
		string path = req.Url.AbsolutePath;
		var q = HttpUtility.ParseQueryString(req.Url.Query);
		Match ping = Regex.Match(path, @"/lastchangedate/gameurl/[^/]+/userid/(\d+)/?$");
		if (ping.Success) {
			string who = sessions.Values.FirstOrDefault(s => s.Id.ToString() == ping.Groups[1].Value).Name;
			return Json(new { ErrorCode = who == null ? NotLoggedIn : NoError, LastChangeDate = who == null ? "" : lastChange[who] });
		}
		string endpoint = path.Substring(path.LastIndexOf('/') + 1);
		switch (endpoint) {
			case "info.php":
				return "0\n" + Json(new { clientVersion = ClientVersion });
			case "auth.php": case "auth_steam.php": case "register.php": case "register_steam.php": case "serial_information.php":
				return Fail(SerialRefused);
			case "messages_list_main.php":
				return "0" + string.Concat(messages.Where(m => m.PlayerTo == "" || m.PlayerTo == q["login"]).Select(m => "\n" + Json(m)));
		}
		string user = User(req.Headers["Cookie"]);
		if (user == null) return Fail(NotLoggedIn);
		Game game = games.Find(g => g.Id.ToString() == q["InstanceID"] && g.Players.Any(p => p.Name == user));
		Player me = game?.Players.Find(p => p.Name == user);
		switch (endpoint) {
			case "issue_challenge.php":
				if (Int(q["ChallengerSide"]) < 1 || q["MiscData"] == null) return Fail(BadRequest);
				challenges.Add(new Challenge { Id = ++nextId, Side = Int(q["ChallengerSide"]), ProductId = Int(q["ProductID"]), PlayersNum = Int(q["PlayersNum"]),
					SidesNum = Int(q["SidesNum"]), GameName = q["GameName"] ?? "", Challenger = user, Password = q["ChallengePassword"] ?? "",
					MiscData = q["MiscData"], IssueDate = Stamp(), Paired = q["Paired"] == "1" });
				return Ok();
			case "list_challenges.php":
				return "0\n" + Json(challenges.Where(c => q["ChallengerName"] == null || c.Challenger == q["ChallengerName"]).Select(c => new {
					ChallengeID = c.Id.ToString(), ChallengerName = c.Challenger, ProductID = c.ProductId.ToString(), PlayersNum = c.PlayersNum.ToString(),
					SidesNum = c.SidesNum.ToString(), PlayerNext = "", c.GameName, Private = c.Password != "", c.Paired, c.IssueDate, c.MiscData,
					Players = new[] { new { Name = c.Challenger, Side = c.Side.ToString(), Awards = "0" } } }));
			case "accept_challenge.php": {
				Challenge c = challenges.Find(x => x.Id.ToString() == q["ChallengeID"]);
				if (c == null) return Fail(NoChallenge);
				if (c.Challenger == user) return Fail(OwnChallenge);
				if (c.Password != "" && q["ChallengePassword"] != c.Password) return Fail(WrongPassword);
				int side = Int(q["PlayerSide"]);
				string next = q["PlayerNext"] ?? user;
				if (side < 1 || side == c.Side || (next != user && next != c.Challenger)) return Fail(BadRequest);
				challenges.Remove(c);
				NewGame(c.Id, c.GameName, q["MiscData"] ?? c.MiscData, "Challenge", c.Challenger, c.Side, user, side, next);
				return Ok();
			}
			case "cancel_challenge.php":
				return challenges.RemoveAll(c => c.Id.ToString() == q["ChallengeID"] && c.Challenger == user) > 0 ? Ok() : Fail(NoChallenge);
			case "games_list.php":
				return "0\n" + Json(games.Where(g => g.Players.Any(p => p.Name == user)).Select(g => new {
					ChallengeID = g.ChallengeId, InstanceID = g.Id, g.Status, g.GameName, g.TurnNum, g.TurnSide, g.TurnPlayer, g.LastTurnSide,
					g.LastMovePlayer, g.LastChangeDate, g.GameOver, g.CreatedBy, g.GameOverDate, g.WinningSide, g.MiscData,
					Players = g.Players.Select(p => new { p.Name, p.Side, p.Active, p.Viewed, Awards = 0, TournamentTimeLeft = TimeLeft(g, p) }) }));
			case "download_instance.php":
				return game == null ? Fail(NoGame) : "GameData=" + Uri.EscapeDataString(game.Data);
			case "upload_instance.php": {
				if (game == null) return Fail(NoGame);
				if (game.TurnPlayer != user || game.GameOver) return Fail(NotYourTurn);
				string data = HttpUtility.ParseQueryString(body)["GameData"];
				Player next = game.Players.Find(p => p.Name == q["PlayerNext"]);
				if (data == null || next == null) return Fail(BadRequest);
				me.TimeLeft = TimeLeft(game, me);
				game.Data = data;
				game.TurnPlayer = next.Name;
				game.TurnSide = Int(q["SideNext"]);
				game.TurnNum = Int(q["TurnNum"]);
				game.LastMovePlayer = user;
				game.LastTurnSide = me.Side;
				game.TurnStart = DateTime.Now;
				game.Resigned = q["Resigned"] == "1";
				if (q["GameOver"] == "1") {
					game.GameOver = true;
					game.WinningSide = Int(q["WinningSide"]);
					game.GameOverDate = Stamp();
				}
				Touch(game);
				return Ok();
			}
			case "mark_game_viewed.php":
				if (game == null) return Fail(NoGame);
				me.Viewed = q["Viewed"] != "0";
				return Ok();
		}
		return Fail(BadRequest);
	}

	Game NewGame(int challengeId, string gameName, string miscData, string createdBy, string name1, int side1, string name2, int side2, string next)
	{
		Game g = new Game { ChallengeId = challengeId, Id = ++nextId, GameName = gameName, MiscData = miscData, CreatedBy = createdBy, TurnPlayer = next };
		g.Players.Add(new Player { Name = name1, Side = side1 });
		g.Players.Add(new Player { Name = name2, Side = side2 });
		g.TurnSide = g.Players.Find(p => p.Name == next).Side;
		games.Add(g);
		Touch(g);
		return g;
	}

	// Seconds left on a Tournament player's clock: it runs while that player is to move.
	int TimeLeft(Game g, Player p)
	{
		if (g.CreatedBy != "Tournament" || g.GameOver || g.TurnPlayer != p.Name) return p.TimeLeft;
		return Math.Max(0, p.TimeLeft - (int) (DateTime.Now - g.TurnStart).TotalSeconds);
	}

	// A change of a game is seen by both players' pings.
	void Touch(Game g)
	{
		g.LastChangeDate = Stamp();
		g.Players.ForEach(p => lastChange[p.Name] = g.LastChangeDate);
	}

	string User(string cookieHeader)
	{
		foreach (string pair in (cookieHeader ?? "").Split(';')) {
			int eq = pair.IndexOf('=');
			if (eq >= 0 && sessions.TryGetValue(pair.Substring(eq + 1).Trim(), out var s)) return s.Name;
		}
		return null;
	}

	// Strictly increasing time stamps, sortable as strings.
	string Stamp()
	{
		DateTime now = DateTime.Now;
		lastStamp = now > lastStamp ? now : lastStamp.AddTicks(1);
		return lastStamp.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
	}

	static string MiscData(string mapName) { return "{\"MapName\": \"" + mapName + "\"}"; }
	static int Int(string s) { return int.TryParse(s, out int v) ? v : 0; }
	static string Json(object o) { return JsonSerializer.Serialize(o, Opts); }
	static string Ok() { return "0\n[]"; }
	static string Fail(int code) { return code + "\n[]"; }
}
