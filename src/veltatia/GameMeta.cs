/*
 * Holds the descriptive data of one saved game: the battle, the scenario, both players, the match
 * and the save file name. Its private fields are marked for FullSerializer, and the class is also
 * [Serializable] so BinaryFormatter can copy it. The constructor stamps the creation time and
 * builds a default save name. SaveName prefers a name built from MatchName whenever one is set.
 */
using System;

namespace veltatia {
	[Serializable]
	public class GameMeta {

		[FullSerializer.fsProperty]
		private string battleName;
		[FullSerializer.fsProperty]
		private string battleFile;
		[FullSerializer.fsProperty]
		private string scenarioFile;
		[FullSerializer.fsProperty]
		private string scenarioName;
		[FullSerializer.fsProperty]
		private string scenarioDescription;
		[FullSerializer.fsProperty]
		internal DateTime scenarioReleaseDate = DateTime.MaxValue;
		[FullSerializer.fsProperty]
		private string alphaPlayerType;
		[FullSerializer.fsProperty]
		private string alphaPlayerID;
		[FullSerializer.fsProperty]
		private string betaPlayerType;
		[FullSerializer.fsProperty]
		private string betaPlayerID;
		[FullSerializer.fsProperty]
		private DateTime lastUpdated;
		[FullSerializer.fsProperty]
		private string saveName;
		[FullSerializer.fsProperty]
		private string matchID;
		[FullSerializer.fsProperty]
		private string matchName;
		

		public GameMeta() {
        	// lastUpdated is stored in UTC, while the default save name below uses local time.
        	lastUpdated = DateTime.UtcNow;
	        // The "yyyyMMddHHmmss" format gives a fourteen-digit local timestamp, followed by a
	        // dot and Game.FileExtension.
	        saveName = DateTime.Now.ToString("yyyyMMddHHmmss") + "." + Game.FileExtension;
        }

		public string BattleName{
			get { return battleName; }
			set { battleName = value; }
		}
		public string BattleFile {
			get { return battleFile; }
			set { battleFile = value; }
		}
		public string ScenarioFile {
			get { return scenarioFile; }
			set { scenarioFile = value; }
		}
		public string ScenarioName {
			get { return scenarioName; }
			set { scenarioName = value; }
		}
		public string ScenarioDescription {
			get { return scenarioDescription; }
			set { scenarioDescription = value; }
		}
		public DateTime ScenarioReleaseDate {
			get { return scenarioReleaseDate; }
			set { scenarioReleaseDate = value; }
		}
		public string AlphaPlayerType {
			get { return alphaPlayerType; }
			set { alphaPlayerType = value; }
		}
		public string AlphaPlayerID {
			get { return alphaPlayerID; }
			set { alphaPlayerID = value; }
		}
		public string BetaPlayerType {
			get { return betaPlayerType; }
			set { betaPlayerType = value; }
		}
		public string BetaPlayerID {
			get { return betaPlayerID; }
			set { betaPlayerID = value; }
		}
		public DateTime LastUpdated {
			get { return lastUpdated; }
			set { lastUpdated = value; }
		}
		public string SaveName {
			// Whenever MatchName is non-empty it wins over the stored saveName. For example,
			// MatchName "Duel" yields "Duel." plus the extension, whatever SaveName was set to.
			get {
				if (!string.IsNullOrEmpty(MatchName)) {
					return MatchName + "." + Game.FileExtension;
				} else {
					return saveName; 
				}
			}
			set { 
				// The setter rejects null or empty names, but a stored name is only returned while
				// MatchName is empty.
				if (string.IsNullOrEmpty(value)) {
					throw new ArgumentException ("SaveName cannot be null or empty");
				}
				saveName = value; 
			}
		}
		public string MatchID {
			get { return matchID; }
			set { matchID = value; }
		}
		public string MatchName {
			get { return matchName; }
			set { matchName = value; }
		}

	}
} // veltatia
