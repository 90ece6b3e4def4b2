/*
 * Builds a playable scenario from one XML scenario document and keeps what it describes: the turn
 * range and minutes per turn, night and no-bombard turns, exit hexes, map and rules file paths,
 * objectives and their groups, per-turn combat initiative, entry labels, victory checks, and
 * divisions with their brigades. The internal constructor creates every collection and then calls
 * Load, which fills them in document order. Load also wraps each division in a Formation and
 * appends each of its brigades as a Unit to the caller's list. After loading, the object is read
 * through its properties and lookup methods, and DeepCopy clones it with a serialize-and-parse
 * round trip through GameStateXML.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using FullSerializer;
using WBAB;

namespace veltatia
{
    [Serializable]
    public class Scenario 
    {
        /// <summary>
        /// Backing fields carry FullSerializer's fsProperty mark so private state is written too,
        /// while most wrapper properties below are marked fsIgnore so the same data is not written
        /// a second time under the property name.
        /// </summary>
        [fsProperty]
        string name;
        [fsProperty]
        public int StartingTurn;
        [fsProperty]
        public int EndingTurn;
        [fsProperty]
        DateTime startingDateTime;
        [fsProperty]
        public string MapFile;
        [fsProperty]
        public string RulesFile;
        [fsProperty]
        List<Formation> formations;
        /// <summary>
        /// Keyed by corps commander name; each value is a two-item list holding the start turn and
        /// then the end turn, in the order Load adds them.
        /// </summary>
        [fsProperty]
        SerializableDictionari<string, List<int>> longstreetRule;
        [fsProperty]
        List<int> csaNoBombardTurns;
        [fsProperty]
        List<Map.Objective> objectives;
        [fsProperty]
        List<VictoryCheck> victoryChecks;
        [fsProperty]
        List<string> objectiveGroups;
        /// <summary>
        /// Keyed by turn number; filled by Load from consecutive turns, beginning at StartingTurn.
        /// </summary>
        [fsProperty]
        SerializableDictionari<int, int> minutesPerTurn;
        [fsProperty]
        SerializableDictionari<string,int> groupCounts;
        /// <summary>
        /// Keyed by turn number; only turns listed in the document have an entry.
        /// </summary>
        [fsProperty]
        SerializableDictionari<int, Formation.FactionType> combatInitiatives;
        [fsProperty]
        SerializableDictionari<int, string> entryLabels;
        [fsProperty]
        List<int> csaExitHexes;
        [fsProperty]
        List<int> usaExitHexes;
        [fsProperty]
        List<int> nightTurns;
        /// <summary>
        /// Counts scenarios built through the loading constructor in this process; it is static and
        /// shared by every instance.
        /// </summary>
        [fsIgnore]
        static private int TotalInstances = 0;

        /// <summary>
        /// One-based sequence number taken from TotalInstances when this scenario was loaded; it
        /// stays 0 for objects made by the other constructors.
        /// </summary>
        [fsIgnore]
        int InstanceNo;
        /// <summary>
        /// Default constructor
        /// </summary>
        public Scenario()
        {
        }

        /// <summary>
        /// Ignores both arguments and does no loading, so the result is as empty as the default
        /// constructor's.
        /// </summary>
        public Scenario(string filename, List<int> context)
        {
        }

        /// <summary>
        /// The scenario constructor constructs a series of units given the unit specifications in the XML file
        /// </summary>
        internal Scenario(string filename, List<Unit> aUnitList) 
        {
            // Every collection is created before Load runs, because Load only appends to or adds
            // keys into them and never allocates them itself.
            formations = new List<Formation>();
            objectives = new List<Map.Objective>();
            victoryChecks = new List<VictoryCheck>();
            objectiveGroups = new List<string>();
            groupCounts = new SerializableDictionari<string, int>();
            minutesPerTurn = new SerializableDictionari<int, int>() ;
            longstreetRule = new SerializableDictionari<string, List<int>>();
            csaNoBombardTurns = new List<int>();
            csaExitHexes = new List<int>();
            usaExitHexes = new List<int>();
            combatInitiatives = new SerializableDictionari<int, Formation.FactionType>();
            nightTurns = new List<int>();
            entryLabels = new SerializableDictionari<int, string>();

            // With no list supplied, the units are gathered into a local list that the caller
            // never sees, so only the formations remain reachable afterwards.
            if (aUnitList == null) {
                aUnitList = new List<Unit>();
            }

            // Numbering happens before Load, so a scenario whose load throws has still used up a
            // number.
            TotalInstances++;
            InstanceNo = TotalInstances;

            Load(filename, aUnitList);
        }

        [fsIgnore]
        internal string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Stays at the default DateTime when the document has no StartingDateTime or leaves it
        /// empty.
        /// </summary>
        public DateTime StartingDateTime
        {
            get { return startingDateTime; }
        }

        [fsIgnore]
        public List<Formation> Formations
        {
            get { return formations; }
            set { formations = value; }
        }

        [fsIgnore]
        public SerializableDictionari<string, List<int>> LongstreetRule
        {
            get { return longstreetRule; }
            set { longstreetRule = value; }
        }

        [fsIgnore]
        public List<int> CsaNoBombardTurns
        {
            get { return csaNoBombardTurns; }
            set { csaNoBombardTurns = value; }
        }

        [fsIgnore]
        internal List<Map.Objective> Objectives
        {
            get { return objectives; }
            set { objectives = value; }
        }

        [fsIgnore]
        public List<VictoryCheck> VictoryChecks
        {
            get { return victoryChecks; }
            set { victoryChecks = value; }
        }

        [fsIgnore]
        public List<string> ObjectiveGroups
        {
            get { return objectiveGroups; }
            set { objectiveGroups = value; }
        }

        [fsProperty]
        public SerializableDictionari<int, int> MinutesPerTurn
        {
            get { return minutesPerTurn; }
            set { minutesPerTurn = value; }
        }

        /// <summary>
        /// Read-only; entries come only from the EntryValues section during Load.
        /// </summary>
        public SerializableDictionari<int, string> EntryLabels {
            get { return entryLabels; }
        }

        [fsIgnore]
        public List<int> CSAExitHexes
        {
            get { return csaExitHexes; }
            set { csaExitHexes = value; }
        }

        [fsIgnore]
        public List<int> USAExitHexes
        {
            get { return usaExitHexes; }
            set { usaExitHexes = value; }
        }

        [fsIgnore]
        public List<int> NightTurns
        {
            get { return nightTurns; }
            set { nightTurns = value; }
        }

        /// <summary>
        /// Produces an independent copy by serializing this object to text and parsing it back, so
        /// only what the serializer writes survives into the copy.
        /// </summary>
        internal Scenario DeepCopy()
        {
            string s = GameStateXML.SerializeObject(this, "veltatia.Scenario");
            return (Scenario)GameStateXML.DeserializeObject(s, "veltatia.Scenario");
        }

        /// <summary>
        /// Reads the scenario document and appends its contents to this object's collections and to
        /// aUnitList. Calling it twice on the same object would add duplicate entries to the lists.
        /// </summary>
        internal void Load(string filename, List<Unit> aUnitList)
        {
            string scenarioFile = null;
            string scenarioDir = null;

            // A directory must hold exactly one .scn file; zero or several raise ArgumentException
            // before anything is read.
            if (Directory.Exists(filename)) {
                // If its a directory, take it is the name of the scenario and allow finding the scn file there
                scenarioDir = Path.GetFullPath(filename);
                foreach (var file in Directory.GetFiles(scenarioDir, "*.scn")) {
                    if (scenarioFile == null) {
                        scenarioFile = file;
                    } else {
                        throw new ArgumentException("Directory " + scenarioDir + " had multiple scn files");
                    }
                }

                if (scenarioFile == null) {
                    throw new ArgumentException("Directory " + scenarioDir + " had no scn files");
                }
            } else if (File.Exists(filename)) {
                scenarioFile = Path.GetFullPath(filename);
                scenarioDir = Path.GetDirectoryName(scenarioFile);
            } else {
                scenarioFile = filename;
                scenarioDir = null;
            }

            // Drops every ".scn" in the full path, so "/games/first/first.scn" becomes the name
            // "/games/first/first"; the directory part stays in the name.
            name = scenarioFile.Replace(".scn", string.Empty);

            string xmlString = FileIO.Instance.ReadFile(scenarioFile);
            XDocument doc = XDocument.Parse(xmlString);
            string ns = this.GetType().Namespace;

            XElement scenarioElement = doc.Root;

            ///////////////////////////////////////////////////////
            // Starting and ending date and duration
            ///////////////////////////////////////////////////////
            StartingTurn = (int) Utilities.GetElementOrThrow(scenarioElement, "StartingTurn");
            EndingTurn = (int) Utilities.GetElementOrThrow(scenarioElement, "EndingTurn");
            string startingDateTimeString = Utilities.GetElementOrNull(scenarioElement, "StartingDateTime");
            if (!string.IsNullOrEmpty(startingDateTimeString)) {
                Console.WriteLine("StartingDateTime " + startingDateTimeString);
                // DateTime.Parse uses the current culture, so the accepted date layout depends on
                // the machine's settings.
                startingDateTime = DateTime.Parse(startingDateTimeString.ToString());
            }

            XElement minutesPerTurnElement = scenarioElement.Element("MinutesPerTurn");
            if (minutesPerTurnElement != null) {
                // Each child element supplies the minutes for the next turn, counting up from
                // StartingTurn: with StartingTurn 3 and children 20, 20, 60 the map becomes {3:20,
                // 4:20, 5:60}. The element names themselves are ignored.
                int startingTurn = StartingTurn;
                foreach (XElement value in minutesPerTurnElement.Elements()) {
                    int minutes = int.Parse((string)value);
                    minutesPerTurn[startingTurn++] = minutes;
                }
            }

            ///////////////////////////////////////////////////////
            // Night turns
            ///////////////////////////////////////////////////////
            XElement nightTurnsElement = scenarioElement.Element("NightTurns");
            if (nightTurnsElement != null) {
                foreach (XElement turn in nightTurnsElement.Elements()) {
                    nightTurns.Add((int)turn);
                }
            }

            ///////////////////////////////////////////////////////
            // CSA exit hexes
            ///////////////////////////////////////////////////////
            XElement csaExitHexesElement = scenarioElement.Element("CSAExitHexes");
            if (csaExitHexesElement != null) {
                foreach (XElement hex in csaExitHexesElement.Elements()) {
                    csaExitHexes.Add((int) hex);
                }
            }

            ///////////////////////////////////////////////////////
            // USA exit hexes
            ///////////////////////////////////////////////////////
            XElement usaExitHexesElement = scenarioElement.Element("USAExitHexes");
            if (usaExitHexesElement != null) {
                foreach (XElement hex in usaExitHexesElement.Elements()) {
                    usaExitHexes.Add((int)hex);
                }
            }

            ///////////////////////////////////////////////////////
            // Map File or Directory
            ///////////////////////////////////////////////////////
            XElement mapData = Utilities.GetElementOrThrow(scenarioElement, "MapData");
            MapFile = (string) Utilities.GetElementOrThrow(mapData, "MapFile");
            // The name is joined to the scenario directory only when that file actually exists
            // there; otherwise it is kept as given so it can be resolved elsewhere.
            if (scenarioDir != null && File.Exists(Path.Combine(scenarioDir, MapFile))) {
                MapFile = Path.Combine(scenarioDir, MapFile);
            } else {
                // Leave alone, so that Map.cs can find the real file.
            }

            ///////////////////////////////////////////////////////
            // Rules File or Directory
            ///////////////////////////////////////////////////////
            XElement rulesData = Utilities.GetElementOrThrow(scenarioElement, "RulesData");
            RulesFile = (string) Utilities.GetElementOrThrow(rulesData, "RulesFile");
            // Same resolution as the map file: prefer a copy beside the scenario file when one
            // exists.
            if (scenarioDir != null && File.Exists(Path.Combine(scenarioDir, RulesFile))) {
                RulesFile = Path.Combine(scenarioDir, RulesFile);
            } else {
                // Leave alone, so that the real file can be found later.
            }
            
            ///////////////////////////////////////////////////////
            // Objectives
            ///////////////////////////////////////////////////////
            IEnumerable<XElement> objectiveElements =
                from objective in doc.Root.Descendants("Objective")
                select objective;
            // Objectives are found with Descendants, so they are picked up at any depth under the
            // root, not only as direct children.
            foreach (XElement objective in objectiveElements)
            {
                int space = (int) Utilities.GetElementOrThrow(objective, "Space");

                string aspirantString = (string) Utilities.GetElementOrThrow(objective, "Aspirant");
                string ownerString = (string)Utilities.GetElementOrThrow(objective, "Owner");
                Formation.FactionType aspirant = Utilities.ConvertToEnum<Formation.FactionType>(aspirantString);
                Formation.FactionType owner = Utilities.ConvertToEnum<Formation.FactionType>(ownerString);

                int activeTurn = (int) Utilities.GetElementOrThrow(objective, "ActiveTurn");

                string group = (string) Utilities.GetElementOrThrow(objective, "GroupName");
                // Collects each distinct non-empty group name once, in the order first seen;
                // objectives with an empty group are still added but create no group.
                bool foundit = false;
                if (!string.IsNullOrEmpty(group)) {
                    foreach (string existingGroup in ObjectiveGroups) {
                        if (existingGroup.Equals(group)) {
                            foundit = true;
                        }
                    }
                    if (!foundit) {
                        objectiveGroups.Add(group);
                    }
                }

                objectives.Add(new Map.Objective(space, aspirant, owner, activeTurn, group));
            }

            ///////////////////////////////////////////////////////
            // Initiatives each turn
            ///////////////////////////////////////////////////////
            XElement initiativesElement = scenarioElement.Element("Initiatives");
            if (initiativesElement != null) {
                // The child element's name is the faction itself, converted to the enum, and its
                // Turn child gives the key, so "<CSA><Turn>4</Turn></CSA>" means CSA has
                // initiative on turn 4.
                foreach (XElement elementElement in initiativesElement.Elements()) {
                    int turn = (int) Utilities.GetElementOrThrow(elementElement, "Turn");
                    string initiativeStr = elementElement.Name.ToString();
                    Formation.FactionType initiative = Utilities.ConvertToEnum<Formation.FactionType>(initiativeStr);
                    combatInitiatives.Add(turn, initiative);
                }
            }

            ///////////////////////////////////////////////////////
            // Non-Standard Firing Entry Values
            ///////////////////////////////////////////////////////
            XElement entryValuesElement = scenarioElement.Element("EntryValues");
            if (entryValuesElement != null) {
                // As with initiatives, the element name is the label to store and its HexNumber
                // child is the key.
                foreach (XElement elementElement in entryValuesElement.Elements()) {
                    int hexnum = (int) Utilities.GetElementOrThrow(elementElement, "HexNumber");
                    string label = elementElement.Name.ToString();
                    entryLabels.Add(hexnum, label);
                }
            }

            ///////////////////////////////////////////////////////
            // Group counts (needed even in the absence of victory checks)
            ///////////////////////////////////////////////////////
            XElement groupCountsElement = Utilities.GetElementOrThrow(scenarioElement, "GroupCounts");
            foreach (XElement groupElement in groupCountsElement.Elements()) {
                string groupName = groupElement.Name.ToString();
                int nObjs = (int) Utilities.GetElementOrThrow(groupElement, "Objectives");
                groupCounts.Add(groupName, nObjs);
            }

            ///////////////////////////////////////////////////////
            // Victory checks
            ///////////////////////////////////////////////////////
            XElement victoryChecksElement = scenarioElement.Element("VictoryChecks");
            if (victoryChecksElement != null) {
                foreach (XElement victoryCheckElement in victoryChecksElement.Elements()) {
                    int turn = (int) Utilities.GetElementOrThrow(victoryCheckElement, "Turn");
                    // Objective values default to 0 when a victory check leaves them out.
                    int USAObjectiveValue = 0;
                    int CSAObjectiveValue = 0;
                    // Objective value check for each turn
                    XElement usaobjectivevalue = victoryCheckElement.Element("USAObjectiveValue");
                    if (usaobjectivevalue != null) {
                        USAObjectiveValue = (int)usaobjectivevalue;
                    }

                    XElement csaobjvalue = victoryCheckElement.Element("CSAObjectiveValue");
                    if (csaobjvalue != null) {
                        CSAObjectiveValue = (int)csaobjvalue;
                    }

                    VictoryCheck victoryCheck = new VictoryCheck(turn, CSAObjectiveValue, USAObjectiveValue);
                    // Each victory check must contain a Conditions element, though it may have no
                    // children, which gives a check with no conditions.
                    XElement victoryConditions = Utilities.GetElementOrThrow(victoryCheckElement, "Conditions");
                    foreach (XElement victoryConditionElement in victoryConditions.Elements()) {
                        XElement victoryTypeElement = Utilities.GetElementOrThrow(victoryConditionElement, "Victory");
                        VictoryType victoryType = Utilities.ConvertToEnum<VictoryType>((string)victoryTypeElement);

                        XElement factionElement = Utilities.GetElementOrThrow(victoryConditionElement, "Faction");
                        Formation.FactionType faction = Utilities.ConvertToEnum<Formation.FactionType>((string)factionElement);

                        XElement objRequiredElement = victoryConditionElement.Element("ObjectivesRequired");
                        int numObjectivesRequired = 0;
                        if (objRequiredElement != null) {
                            numObjectivesRequired = (int)objRequiredElement;
                        }

                        XElement enemyObjRequiredElement = victoryConditionElement.Element("EnemyObjectivesRequired");
                        // int.MaxValue stands for no limit on enemy objectives when the condition
                        // does not set one.
                        int maxEnemyObjectivesAllowed = int.MaxValue;
                        if (enemyObjRequiredElement != null) {
                            maxEnemyObjectivesAllowed = (int)enemyObjRequiredElement;
                        }

                        XElement groupElement = victoryConditionElement.Element("GroupRequired");
                        // Optional parts of a condition fall back to neutral values: no group
                        // (empty string) and a required VP ratio of 0.
                        string groupName = string.Empty;
                        if (groupElement != null) {
                            groupName = (string)groupElement;
                        }

                        XElement vpRatioRequiredEl = victoryConditionElement.Element("VPRatioRequired");
                        float vpRatioRequired = 0;
                        if (vpRatioRequiredEl != null) {
                            vpRatioRequired = (float)vpRatioRequiredEl;
                        }
                        
                        victoryCheck.AddCondition(faction, victoryType, numObjectivesRequired, maxEnemyObjectivesAllowed, groupName, vpRatioRequired);
                    }
                    victoryChecks.Add(victoryCheck);
                }
            }

            ///////////////////////////////////////////////////////
            // Longstreet Rule
            ///////////////////////////////////////////////////////
            XElement longstreetElement = scenarioElement.Element("LongstreetRule");
            if (longstreetElement != null) {
                foreach (XElement ruleApplicationElement in longstreetElement.Elements()) {
                    List<int> startEndTurns = new List<int>();
                    // The start turn goes in before the end turn, so index 0 is the start and
                    // index 1 the end for readers of LongstreetRule.
                    startEndTurns.Add((int) Utilities.GetElementOrThrow(ruleApplicationElement, "StartTurn"));
                    startEndTurns.Add((int) Utilities.GetElementOrThrow(ruleApplicationElement, "EndTurn"));
                    string corpsCmdr = (string) Utilities.GetElementOrThrow(ruleApplicationElement, "CorpsCommander");
                    longstreetRule.Add(corpsCmdr, startEndTurns);
                }
            }

            ///////////////////////////////////////////////////////
            // CSA Forts can't bombard these turns
            ///////////////////////////////////////////////////////
            XElement csaNoBombardTurnsElement = scenarioElement.Element("CSANoBombardTurns");
            if (csaNoBombardTurnsElement != null) {
                foreach (XElement turn in csaNoBombardTurnsElement.Elements()) {
                    csaNoBombardTurns.Add((int) turn);
                }
            }

            ///////////////////////////////////////////////////////
            // Divisions
            ///////////////////////////////////////////////////////
            IEnumerable<XElement> divisionElements =
                from division in doc.Root.Descendants("Division")
                select division;

            // Like objectives, divisions are found at any depth under the root; the position of
            // each in formations becomes its index.
            foreach (XElement division in divisionElements)
            {
                string commanderString = (string) Utilities.GetElementOrThrow(division, "Commander");
                string corpsCmdrString = Utilities.GetElementOrNull(division, "CorpsCommander");
                string factionString = (string) Utilities.GetElementOrThrow(division, "Faction");
                Formation.FactionType factionType = Utilities.ConvertToEnum<Formation.FactionType>(factionString);

                string badge = Utilities.GetElementOrNull(division, "Badge");
                if (badge == null || badge.Length == 0) {
                    // The fixed seed makes the first Next() the same on every call, so every
                    // badgeless division of one faction gets the same one of its two badges.
                    System.Random rand = new Random(42);
                    if (factionType == Formation.FactionType.USA) {
                        if ((rand.Next() % 2) == 0) {
                            badge = "Circle";
                        } 
                        else {
                            badge = "Bear";
                        }
                    } else {
                        if ((rand.Next() % 2) == 0) {
                            badge = "IV";
                        }
                        else {
                            badge = "IX";
                        }
                    }
                }

                string color = Utilities.GetElementOrNull(division, "Color");
                // A missing or empty color gets a fixed default for each faction; any faction
                // other than CSA takes the second value.
                if (color == null || color.Length == 0) {
                    if (factionType == Formation.FactionType.CSA) {
                        color = "D2673D";
                    } else {
                        color = "9ED4C2";
                    }
                }
                // The color text is read as bare hexadecimal digits; a value with a "#" or "0x"
                // prefix is not accepted by NumberStyles.HexNumber and throws.
                uint fcolor = uint.Parse(color, System.Globalization.NumberStyles.HexNumber);


                int startingTurn = (int) Utilities.GetElementOrThrow(division, "StartingTurn");
                // The formation's index is its zero-based position in formations, because the
                // formation is appended only after all of its brigades are read.
                int index = formations.Count;
                Formation formation = 
                    new Formation(commanderString, startingTurn, factionType, corpsCmdrString, index);
                formation.Color = fcolor;
                formation.Badge = badge;

                IEnumerable<XElement> brigadeElements =
                    from brigade in division.Elements("Brigade")
                    select brigade;

                foreach (XElement brigade in brigadeElements)
                {
                    // The brigade's Type attribute picks the unit class by name, so
                    // Type="Infantry" builds "veltatia.InfantryUnit". If no such type is found,
                    // Type.GetType returns null and CreateInstance throws.
                    string typeClassName = ns + "." + 
                        (string) Utilities.GetAttributeOrThrow(brigade, "Type") + "Unit";
                    Unit unit = (Unit) System.Activator.CreateInstance(Type.GetType(typeClassName));
                    string commander = (string) Utilities.GetElementOrThrow(brigade, "Commander");
                    int startingTurn2 = (int) Utilities.GetElementOrThrow(brigade, "StartingTurn");
                    int strength = (int) Utilities.GetElementOrThrow(brigade, "Strength");
                    int morale = (int) Utilities.GetElementOrThrow(brigade, "Morale");
                    int movement = (int) Utilities.GetElementOrThrow(brigade, "Movement");
                    // Loss and demoralization default to 0 when absent, and then the shorter Init
                    // overload is used.
                    int strengthLoss = Utilities.GetElementOrZero(brigade, "StrengthLoss");
                    int demoralizations = Utilities.GetElementOrZero(brigade, "Demoralizations");

                    XElement entrySpacesElement = Utilities.GetElementOrThrow(brigade, "EntrySpaces");
                    List<int> entrySpaces =
                        entrySpacesElement.Elements("EntrySpace").Select(space => (int) space).ToList();

                    // The unit's index is its position in aUnitList, which counts any units the
                    // caller placed there before this load.
                    int index2 = aUnitList.Count;
                    if (strengthLoss != 0 || demoralizations != 0) {
                        unit.Init(index2, commander, formation, startingTurn2, entrySpaces, 
                            strength, morale, movement, strengthLoss, demoralizations);
                    } else {
                        unit.Init(index2, commander, formation, startingTurn2, entrySpaces, 
                            strength, morale, movement);
                    }

                    // A unit whose starting turn is before the scenario's StartingTurn is already
                    // on the map, so it must have exactly one entry space; zero or two or more
                    // both throw.
                    if (unit.StartingTurn < StartingTurn && entrySpaces.Count != 1) {
                        throw new InvalidOperationException("A unit that begins the scenario on the map cannot have more than one starting location");
                    }

                    XElement specialRulesElement = brigade.Element("SpecialRules");
                    if (specialRulesElement != null) {
                        foreach (XElement rule in specialRulesElement.Elements()) {
                            // FearsArtillery is the only special rule recognised; any other rule
                            // text stops the load with ArgumentException.
                            if (((string) rule).Equals("FearsArtillery")) {
                                unit.fearsArtillery = true;
                            } else {
                                throw new ArgumentException("Unhandled special rule: " + rule + " for unit " + unit);
                            }
                        }
                    }

                    // Units are added one at a time, so an exception in a later brigade leaves the
                    // earlier units in aUnitList and their formation missing from formations.
                    aUnitList.Add(unit);
                }
                formations.Add(formation);
            }
        }
 
        /// <summary>
        /// Returns the total read from the GroupCounts section for the group named by its element
        /// name.
        /// </summary>
        internal int GetGroupTotal(string groupName) {
            return groupCounts[groupName];
        }

        /// <summary>
        /// Linear search that returns the first check for the turn, or null when no check is set
        /// for it.
        /// </summary>
        public VictoryCheck VictoryCheckOnTurn(int turn) {
            foreach (VictoryCheck victoryCheck in victoryChecks) {
                if (victoryCheck.Turn == turn) {
                    return victoryCheck;
                }
            }
            return null;
        }

        internal SerializableDictionari<int, Formation.FactionType> GetCombatInitiatives()
        {
            return combatInitiatives;
        }

        internal SerializableDictionari<int, string> GetEntryLabels()
        {
            return entryLabels;
        }

        /// <summary>
        /// Looks the turn up among the initiatives read from the Initiatives section.
        /// </summary>
        public Formation.FactionType CombatInitiativeOnTurn(int turn)
        {
            Formation.FactionType initiative = Formation.FactionType.Neutral;
            combatInitiatives.TryGetValue(turn, out initiative);
            return initiative;
        }

        /// <summary>
        /// Shows only the last path segment of the map and rules files, splitting on both slash
        /// kinds: "maps\\first.map" shows as "first.map". Name is printed whole, directory
        /// included.
        /// </summary>
        public override string ToString()
        {
            char[] sep = { '/', '\\' };
            string[] mapelements = MapFile.Split(sep);
            string[] ruleselements = RulesFile.Split(sep);
            return "scn=" + Name + " map=" + mapelements[mapelements.Length-1] + " rls=" + ruleselements.Last() + string.Empty;
        }
    }
}
