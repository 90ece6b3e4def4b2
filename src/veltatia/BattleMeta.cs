/*
 * Reads one battle's description from an XML file and exposes its name, description, video file,
 * release date, scenarios and purchase flag. The constructor creates four parallel scenario lists
 * and then calls Load, which fills the scalar fields and appends one entry to each list for every
 * child of the Scenarios element. Scenarios rebuilds fresh GameMeta objects from those lists by
 * index on every read. BattleStatus derives a display state from the purchase flag and the release
 * date compared with the current clock.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace veltatia
{
	[Serializable]
	public class BattleMeta
	{
		public enum BattleStatusType
		{
			Playable,
			Waiting,
			Locked,
			NewLocked,
			ComingSoon
		}

		string name;
		string filename;
		string description;
		string videoFile;
		/// <summary>
		/// The four scenario lists are parallel: index i in each one describes the same scenario,
		/// and Load always appends to all four together, so they keep equal lengths.
		/// </summary>
		List<string> scenarioNames;
		List<string> scenarioFiles;
		List<string> scenarioDescriptions;
		List<DateTime> scenarioReleaseDates;
		bool purchased;
		/// <summary>
		/// Stays DateTime.MaxValue unless the file supplies a ReleaseDate element.
		/// </summary>
		DateTime releaseDate = DateTime.MaxValue;
		//Define what makes a battle new, how long does it stay new, when does it become locked
		internal float DaysUntilNotNew = 28;

		public BattleMeta (string filename)
		{
			// The lists must exist before Load runs, because Load only appends to them.
			scenarioNames = new List<string> ();
			scenarioFiles = new List<string> ();
			scenarioDescriptions = new List<string> ();
			scenarioReleaseDates = new List<DateTime> ();
			Load (filename);
		}

		public string Name { 
			get { 
				return name;
			} 
		}

		public string Filename { 
			get {
				return filename;
			} 
		}

		public string Description { 
			get {
				return description;
			} 
		}

		public DateTime ReleaseDate { 
			get {
				return releaseDate;
			} 
		}

		public string VideoFile { 
			get { 
				return videoFile;
			} 
		}

		public List<GameMeta> Scenarios { 
			get { 
				List<GameMeta> list = new List<GameMeta> ();
				// Counts by scenarioFiles and indexes the other three lists with the same i, which
				// relies on the parallel-list rule; a new list is returned on each access.
				for (int i = 0; i < scenarioFiles.Count; i++) {
					GameMeta meta = new GameMeta ();
					meta.ScenarioFile = scenarioFiles [i];
					meta.BattleName = Name;
					meta.ScenarioReleaseDate = scenarioReleaseDates [i];
					meta.ScenarioDescription = scenarioDescriptions [i];
					meta.ScenarioName = scenarioNames [i];
					meta.BattleFile = Filename;
					list.Add (meta);
				}
				return list;
			}
		}

		public bool Purchased { 
			get { 
				return purchased;
			} 
			internal set {
				purchased = value;
			}
		}
		//for user display, used for screen, battlename, and manual
		public BattleStatusType BattleStatus {
			get {
				// Checks run in order and the first match wins: a purchased battle is always
				// Playable. Otherwise, with the default 28 days, a battle released 30 days ago is
				// Locked (30 > 28), one released 10 days ago is NewLocked, and one whose release
				// date is still ahead is ComingSoon. This getter never returns Waiting.
				if (purchased) {
					return BattleStatusType.Playable;
				} 
				if (DateTime.Now > releaseDate.AddDays (DaysUntilNotNew)) {
					return BattleStatusType.Locked;
				} 
				if (DateTime.Now > releaseDate) {
					return BattleStatusType.NewLocked;
				}
				return BattleStatusType.ComingSoon;
			}
		}
	
		internal void Load (string filename)
		{
			//if File.Exists may throw an exception.  Need the full path.
			string uri = null;
			this.filename = filename;
			// An existing local file is expanded to its full path; any other name goes to
			// FileIO.ReadFile unchanged.
			if (System.IO.File.Exists (filename)) {
				uri = System.IO.Path.GetFullPath (filename);
			} else {
				uri = filename;
			}
			string dataAsJson = FileIO.Instance.ReadFile (uri);
			
			// The file text is parsed as an XML document.
			XDocument xdoc = XDocument.Parse (dataAsJson);
			
			String wbtsns = this.GetType ().Namespace;

			XElement root = xdoc.Root;
			
			// Title
			name = (string)Utilities.GetElementOrThrow (root, "Name");
			
			// Description
			description = (string)Utilities.GetElementOrThrow (root, "Description");

			// Video File
			videoFile = (string)Utilities.GetElementOrThrow (root, "VideoFile");
				
			// ReleaseDate
			string date = Utilities.GetElementOrNull (root, "ReleaseDate");
			// ReleaseDate is optional; when present it is parsed with DateTime.Parse under the
			// current culture.
			if (date != null) {
				releaseDate = DateTime.Parse (date.ToString ());
			}

			XElement scenarios = root.Element ("Scenarios");
			// Every child element of Scenarios is treated as a scenario whatever its tag, and each
			// must have Name, Filename, ReleaseDate and Description, since GetElementOrThrow is
			// used for all four.
			foreach (var scenario in scenarios.Elements()) {
				string name = (string)Utilities.GetElementOrThrow (scenario, "Name");
				// Map
				string file = (string)Utilities.GetElementOrThrow (scenario, "Filename");
				DateTime _releaseDate = DateTime.Parse ((string)Utilities.GetElementOrThrow (scenario, "ReleaseDate"));
				string _description = (string)Utilities.GetElementOrThrow (scenario, "Description");
				scenarioNames.Add (name);
				scenarioFiles.Add (file);
				scenarioReleaseDates.Add (_releaseDate);
				scenarioDescriptions.Add (_description);
			}
			// Purchased is optional; bool.Parse accepts "true" or "false" in any letter case and
			// throws FormatException on anything else, and an absent element leaves the flag
			// false.
			XElement purchasedXML = root.Element ("Purchased");
			if (purchasedXML != null) {
				purchased = bool.Parse ((string)purchasedXML);
			}
		}
	}
}
